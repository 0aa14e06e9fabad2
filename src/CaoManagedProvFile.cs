using ORiN2.ManagedCaoProvBase;

namespace CaoProv.DorvaLin.MAVLink_CLIENT
{
    /// <summary>
    /// DorvaLin MAVLink_CLIENT CAO プロバイダ ファイル
    /// </summary>
    public class CaoManagedProvFile : CaoManagedProvFileBase
    {
    }
}
