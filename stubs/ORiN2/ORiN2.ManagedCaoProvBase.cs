// ORiN2 SDK のプロバイダ基底ライブラリ (ORiN2.ManagedCaoProvBase) と CAO エンジンの代替スタブ。
// 本物は Windows と COM が前提で、ここでは入手できない。ホストの呼び出しを派生クラスへ渡すだけで、
// レジストリの代わりに ProgId と型の対応をメモリに持つ。
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ORiN2.ManagedCaoProvBase
{
    /// <summary>
    /// ホストへ通知するメッセージ
    /// </summary>
    public class CaoManagedProvMessage : IDisposable
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CaoManagedProvMessage(int number, object value, DateTime dateTime, string description)
        {
            Number = number;
            Value = value;
            DateTime = dateTime;
            Description = description;
        }

        /// <summary>メッセージ番号</summary>
        public int Number { get; }

        /// <summary>値</summary>
        public object Value { get; }

        /// <summary>日時</summary>
        public DateTime DateTime { get; }

        /// <summary>説明</summary>
        public string Description { get; }

        /// <summary>
        /// 破棄(保持する資源なし)
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>ロボット基底</summary>
    public abstract class CaoManagedProvRobotBase
    {
    }

    /// <summary>ファイル基底</summary>
    public abstract class CaoManagedProvFileBase
    {
    }

    /// <summary>タスク基底</summary>
    public abstract class CaoManagedProvTaskBase
    {
    }

    /// <summary>コマンド基底</summary>
    public abstract class CaoManagedProvCommandBase
    {
    }

    /// <summary>エクステンション基底</summary>
    public abstract class CaoManagedProvExtensionBase
    {
    }

    /// <summary>
    /// 変数基底
    /// </summary>
    public abstract class CaoManagedProvVariableBase
    {
        /// <summary>変数名</summary>
        public string Name { get; internal set; }

        /// <summary>変数を持つコントローラ</summary>
        public CaoManagedProvControllerBase Controller { get; internal set; }

        /// <summary>値(派生クラスが答える)</summary>
        public abstract object Value { get; }
    }

    /// <summary>
    /// コントローラ基底
    /// </summary>
    public abstract class CaoManagedProvControllerBase
    {
        //登録済み ProgId と型(レジストリの代わり)
        private static readonly Dictionary<string, Type> s_ProgIds = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// メッセージ通知イベント
        /// </summary>
        public event Action<CaoManagedProvMessage> OnMessage;

        /// <summary>
        /// regasm の登録処理: ProgId と型を対応づける
        /// </summary>
        public static void RegasmRegisterLocalServer(Type type, string progId, string description)
        {
            lock (s_ProgIds)
            {
                s_ProgIds[progId] = type;
            }
        }

        /// <summary>
        /// regasm の登録削除処理: 型の ProgId を削除する
        /// </summary>
        public static void RegasmUnregisterLocalServer(Type type)
        {
            lock (s_ProgIds)
            {
                foreach (var pair in new List<KeyValuePair<string, Type>>(s_ProgIds))
                {
                    if (pair.Value == type)
                    {
                        s_ProgIds.Remove(pair.Key);
                    }
                }
            }
        }

        /// <summary>
        /// CAO エンジンの処理: ProgId に登録されたコントローラを生成する
        /// </summary>
        public static CaoManagedProvControllerBase CreateInstance(string progId)
        {
            Type type;
            lock (s_ProgIds)
            {
                if (!s_ProgIds.TryGetValue(progId, out type))
                {
                    throw new COMException("ProgId が登録されていません: " + progId, unchecked((int)0x800401F3));
                }
            }
            return (CaoManagedProvControllerBase)Activator.CreateInstance(type);
        }

        /// <summary>接続</summary>
        public void Connect(string name, string option)
        {
            FinalConnect(name, option);
        }

        /// <summary>切断</summary>
        public void Disconnect()
        {
            FinalDisconnect();
        }

        /// <summary>コマンド実行</summary>
        public object Execute(string command, object param)
        {
            return FinalExecute(command, param);
        }

        /// <summary>変数の追加</summary>
        public CaoManagedProvVariableBase AddVariable(string name, string option)
        {
            CaoManagedProvVariableBase variable = CreateVariable(name, option);
            variable.Name = name;
            variable.Controller = this;
            return variable;
        }

        /// <summary>ロボットの追加</summary>
        public CaoManagedProvRobotBase AddRobot(string name, string option)
        {
            return CreateRobot(name, option);
        }

        /// <summary>ファイルの追加</summary>
        public CaoManagedProvFileBase AddFile(string name, string option)
        {
            return CreateFile(name, option);
        }

        /// <summary>タスクの追加</summary>
        public CaoManagedProvTaskBase AddTask(string name, string option)
        {
            return CreateTask(name, option);
        }

        /// <summary>コマンドの追加</summary>
        public CaoManagedProvCommandBase AddCommand(string name, string option)
        {
            return CreateCommand(name, option);
        }

        /// <summary>エクステンションの追加</summary>
        public CaoManagedProvExtensionBase AddExtension(string name, string option)
        {
            return CreateExtension(name, option);
        }

        /// <summary>
        /// OnMessage を発生させる(ハンドラ未登録時は例外)
        /// </summary>
        protected void FireOnMessage(CaoManagedProvMessage message, int flag)
        {
            Action<CaoManagedProvMessage> handler = OnMessage;
            if (handler == null)
            {
                throw new COMException("OnMessage のハンドラが登録されていません");
            }
            handler(message);
        }

        /// <summary>属性</summary>
        public abstract int Attribute { get; }

        /// <summary>ヘルプ</summary>
        public abstract string Help { get; }

        public abstract object get_CommandNames(string bstrOption);
        public abstract object get_ExtensionNames(string bstrOption);
        public abstract object get_FileNames(string bstrOption);
        public abstract object get_RobotNames(string bstrOption);
        public abstract object get_TaskNames(string bstrOption);
        public abstract object get_VariableNames(string bstrOption);

        protected abstract void FinalConnect(string bstrName, string bstrOption);
        protected abstract void FinalDisconnect();
        protected abstract object FinalExecute(string command, object data);
        protected abstract void DisposeManagedObjects();
        protected abstract void DisposeUnmanagedObjects();
        protected abstract CaoManagedProvRobotBase CreateRobot(string name, string option);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
        protected abstract CaoManagedProvTaskBase CreateTask(string name, string option);
        protected abstract CaoManagedProvCommandBase CreateCommand(string name, string option);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
        protected abstract CaoManagedProvExtensionBase CreateExtension(string name, string option);
    }
}
