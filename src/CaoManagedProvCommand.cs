using ORiN2.ManagedCaoProvBase;

namespace CaoProv.DorvaLin.MAVLink_CLIENT
{
    /// <summary>
    /// DorvaLin MAVLink_CLIENT CAO プロバイダ コマンド
    /// </summary>
    public class CaoManagedProvCommand : CaoManagedProvCommandBase
    {
    }
}
