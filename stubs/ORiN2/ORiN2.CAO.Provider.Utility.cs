// ORiN2 SDK のプロバイダユーティリティ (ORiN2.CAO.Provider.Utility) の代替スタブ。
// 本物は Windows と COM が前提で、ここでは入手できない。
using System;
using System.Collections.Generic;

namespace ORiN2.CAO.Provider.Utility
{
    /// <summary>
    /// 親オブジェクトの種類
    /// </summary>
    public enum ParentObjectType
    {
        Controller,
    }

    /// <summary>
    /// システム変数情報(親オブジェクトと名前が同じなら等しい)
    /// </summary>
    public record SystemVariableInfo(ParentObjectType ParentObject, string Name);

    /// <summary>
    /// ユーザ変数情報(親オブジェクトと名前が同じなら等しい)
    /// </summary>
    public record UserVariableInfo(ParentObjectType ParentObject, string Name);

    /// <summary>
    /// "Key=Value" をカンマで区切ったオプション文字列の解析
    /// </summary>
    public class OptionStringParser
    {
        //元のオプション文字列
        private readonly string m_Option;
        //キー(大文字小文字を区別しない)と値
        private readonly Dictionary<string, string> m_Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="option">オプション文字列</param>
        public OptionStringParser(string option)
        {
            m_Option = option;
            foreach (string pair in (option ?? "").Split(','))
            {
                int pos = pair.IndexOf('=');
                if (pos > 0)
                {
                    m_Options[pair.Substring(0, pos).Trim()] = pair.Substring(pos + 1).Trim();
                }
            }
        }

        /// <summary>
        /// キーの有無
        /// </summary>
        public bool ContainsKey(string key)
        {
            return m_Options.ContainsKey(key);
        }

        /// <summary>
        /// キーの値
        /// </summary>
        public string GetOption(string key)
        {
            return m_Options[key];
        }

        /// <summary>
        /// 元のオプション文字列
        /// </summary>
        public override string ToString()
        {
            return m_Option;
        }
    }
}
