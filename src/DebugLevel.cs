/*
 * Log severities numbered 0 (DEBUG) to 4 (FATAL), higher meaning more severe.
 */
namespace CaoProv.DorvaLin.MAVLink_CLIENT
{
    /// <summary>
    /// デバッグログのレベル(指定レベル以上を出力する)
    /// </summary>
    public enum DebugLevel
    {
        DEBUG = 0,
        INFO = 1,
        WARN = 2,
        ERROR = 3,
        FATAL = 4,
    }
}
