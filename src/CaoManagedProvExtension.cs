using ORiN2.ManagedCaoProvBase;

namespace CaoProv.DorvaLin.MAVLink_CLIENT
{
    /// <summary>
    /// DorvaLin MAVLink_CLIENT CAO プロバイダ エクステンション
    /// </summary>
    public class CaoManagedProvExtension : CaoManagedProvExtensionBase
    {
    }
}
