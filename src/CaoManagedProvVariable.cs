/*
 * Returns a controller variable's value by name: the maker string for @MAKER, the assembly version
 * for any other name in systemVariableMap, the telegram queue's count for names in
 * userVariableMap, and a COMException otherwise.
 */
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;
using System.Runtime.InteropServices;

namespace CaoProv.DorvaLin.MAVLink_CLIENT
{
    /// <summary>
    /// DorvaLin MAVLink_CLIENT CAO プロバイダ 変数
    /// </summary>
    public class CaoManagedProvVariable : CaoManagedProvVariableBase
    {
        /// <summary>
        /// 変数の値を取得します。
        /// </summary>
        public override object Value
        {
            get
            {
                // システム変数(@MAKER : メーカー名, @VERSION : プロバイダのバージョン)
                if (CaoManagedProvController.systemVariableMap.ContainsKey(new SystemVariableInfo(ParentObjectType.Controller, Name)))
                {
                    if (Name == "@MAKER")
                    {
                        return "DorvaLin";
                    }
                    return typeof(CaoManagedProvVariable).Assembly.GetName().Version.ToString();
                }

                // ユーザ変数(QUEUECNT : 受信電文キューの件数)
                if (CaoManagedProvController.userVariableMap.ContainsKey(new UserVariableInfo(ParentObjectType.Controller, Name)))
                {
                    // The system map is checked first, so a name in both maps gets the system
                    // value.
                    return ((CaoManagedProvController)Controller).m_TelegramQueue.Count;
                }

                // unchecked is needed because 0x80000904 is above int.MaxValue; the cast keeps the
                // bits as a negative HRESULT.
                throw new COMException("Unknown Variable", unchecked((int)0x80000904));
            }
        }
    }
}
