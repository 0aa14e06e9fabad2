// ORiN2 SDK の CAO エンジン型ライブラリ (CAOPROVLib) の代替スタブ。
// 本物は Windows と COM が前提で、ここでは入手できない。
namespace CAOPROVLib
{
    /// <summary>
    /// コントローライベントインターフェイス(ComSourceInterfaces が指定する)
    /// </summary>
    public interface _ICaoProvControllerEvents
    {
    }
}
