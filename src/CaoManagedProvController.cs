/*
 * Implements a COM-registered CAO provider controller that talks MAVLink 2 to one vehicle over a
 * UDP or TCP socket. FinalConnect parses the option string, opens the socket through Connection,
 * and starts three kinds of worker thread: a reader that cuts the byte stream into frames and
 * queues them, a notice thread that turns unsolicited frames into OnMessage events, and, for TCP
 * only, a heartbeat sender. FinalExecute maps a command name to a builder that fills a packet and
 * hands it to Send or SendStop. Those transmit with retries, then drain the same queue until the
 * matching reply arrives, forwarding every other frame as a notification. Send, the heartbeat and
 * the notice thread serialise on m_ProcLock and socket calls on m_SockLock, while m_IsRequesting
 * keeps the notice thread away from a pending reply. Shutdown sets m_IsStopRequest, waits for each
 * thread to add its share to m_StopFlags, joins them and closes the socket.
 */
using CAOPROVLib;
using MAVLink;
using ORiN2.CAO.Provider.Utility;
using ORiN2.ManagedCaoProvBase;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace CaoProv.DorvaLin.MAVLink_CLIENT
{
    /// <summary>
    /// DorvaLin MAVLink_CLIENT CAO プロバイダ コントローラ
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    // The GuidAttribute sets the CLSID for this class.
    [Guid("68d5e0f7-f4e4-4bad-b2d3-eca47bbe6d68")]
    // ClassInterfaceType.None を指定しているので既定のインターフェイスは生成されない
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("CaoProv.DorvaLin.MAVLink_CLIENT")]
    // Event interfaces.
    [ComSourceInterfaces(typeof(_ICaoProvControllerEvents))]
    public class CaoManagedProvController : CaoManagedProvControllerBase
    {
        //-----------static

        /// <summary>
        /// システム変数情報辞書
        /// </summary>
        public static Dictionary<SystemVariableInfo, SystemVariableInfo> systemVariableMap;

        /// <summary>
        /// ユーザ変数情報辞書
        /// </summary>
        public static Dictionary<UserVariableInfo, UserVariableInfo> userVariableMap;

        //-----------local

        //リモート端末IPアドレス
        private string m_RemoteIP;
        //リモート端末ポート
        private ushort m_RemotePort;
        //サーバ自機ポート
        private ushort m_LocalPort = 14550;
        //接続方式
        private int m_ConnMode;
        //スレッド終了待ちタイムアウト(ms)
        private readonly ushort m_Timeout = 5000;
        //接続タイムアウト(ms)
        private readonly ushort m_ConnTimeout = 10000;
        //受信電文なし時受信タイムアウト(ms)
        private readonly ushort m_ReceiveTimeout = 30000;
        //受信ACKなし時タイムアウト(ms)
        private readonly ushort m_AckTimeout = 5000;

        //送信排他制御用
        private readonly object m_ProcLock = new object();
        //ソケットリソース排他制御用
        private readonly object m_SockLock = new object();
        //読み込み排他制御用
        private readonly object m_ReadLock = new object();
        //デバッグログファイル用lockオブジェクト
        private readonly object m_FileLock = new object();
        //メッセージ処理排他制御
        private readonly object m_SmsgLock = new object();
        //リモートエンドポイント
        private EndPoint m_Remote;
        //コントロールソケット
        private Socket m_Socket;
        //ハートビートスレッド
        private Thread m_HeartBeatThread;
        //ドローンからの通知受信スレッド
        private Thread m_NoticeReceiveThread;
        //通信(受信)スレッド
        private Thread m_ReadDroneThread;
        //確認コード
        private byte m_Confirmation;
        //COMMAND_LONG送信パラメータ
        private readonly float[] m_Param = new float[7];
        //送信対象の機体システムID
        private readonly byte m_TargetSystem = 1;
        //送信対象の機体コンポーネントID
        private readonly byte  m_TargetComponent = 1;
        //送信リトライ回数
        private readonly int m_SendRetryExecCount = 3;
        //送信リトライ待ち時間(ms)
        private readonly int m_SendRetryExecInterval = 8000;
        //HEARTBEAT送信間隔(ms)
        private readonly int m_SendHeartBeatInterval = 2000;
        //受信データなし時の待ち時間(ms)
        private readonly int m_NoReceiveWaitTime = 10;
        //停止要求状態
        private bool m_IsStopRequest;
        //受信要求中
        private bool m_IsRequesting;
        //送信コマンド
        private int m_SendCommand;
        //送信メッセージ
        private MAVLINK_MSG_ID m_SendMessage;
        //ACK受信フラグ
        private bool m_AckReceiveFlag;
        //送信ミッション数
        private ushort m_MissionCount;
        //デバッグファイル出力
        private bool m_DebugOutputFile;
        //デバッグレベル
        private int m_DebugLevel = 10;  //デフォルトではすべてOFF
        //受信バッファ長
        private const int READBUFF_LENGTH = 1024;
        //STX検出済み
        private bool m_FirstSTX;
        //停止フラグ
        private int m_StopFlags;
        //致命的異常
        private bool m_Fatal = false;
        //受信メッセージリスト
        private readonly List<MAVLINK_MSG_ID> m_MsgIdList = new List<MAVLINK_MSG_ID>();

        //電文受信バッファ
        public readonly ConcurrentQueue<byte[]> m_TelegramQueue = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public CaoManagedProvController()
        {
            // Subscribed per instance and removed again in FinalDisconnect. The handler only
            // writes the exception to the debug log, so it records nothing unless file logging was
            // enabled by the Debug option.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // The variable maps are static, so they are created once per process and shared by
            // every controller instance. The Initialize methods run only on that first creation.
            if (systemVariableMap == null)
            {
                systemVariableMap = new Dictionary<SystemVariableInfo, SystemVariableInfo>();
                InitializeSystemVariableMap();
            }
            if (userVariableMap == null)
            {
                userVariableMap = new Dictionary<UserVariableInfo, UserVariableInfo>();
                InitializeUserVariableMap();
            }

            // システム変数の追加
            AddSystemVariable(ParentObjectType.Controller, "@MAKER");
            // These registrations are what get_VariableNames later reports. Both Add methods use
            // indexer assignment, so registering again from a second instance does not throw.
            AddSystemVariable(ParentObjectType.Controller, "@VERSION");

            // ユーザ変数の追加
            AddUserVariable(ParentObjectType.Controller, "QUEUECNT");
        }

        /// <summary>
        /// 未捕捉例外用関数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed object and need not derive from Exception, so ToString is
            // used rather than a cast.
            this.DebugLog("UnhandledException", e.ExceptionObject.ToString(), DebugLevel.FATAL);
        }

        /// <summary>
        /// システム変数の追加
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        private void AddSystemVariable(ParentObjectType type, string name)
        {
            // Dictionary indexer assignment replaces an entry whose key compares equal instead of
            // throwing, unlike Add. The info object is stored as both key and value, so a lookup
            // with any equal key returns the stored instance.
            SystemVariableInfo info = new SystemVariableInfo(type, name);
            systemVariableMap[info] = info;
        }

        /// <summary>
        /// システム変数情報辞書の作成
        /// </summary>
        private void InitializeSystemVariableMap()
        {
        }

        /// <summary>
        /// ユーザ変数の追加
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        private void AddUserVariable(ParentObjectType type, string name)
        {
            // Same key-equals-value scheme as AddSystemVariable, applied to the user variable map.
            UserVariableInfo info = new UserVariableInfo(type, name);
            userVariableMap[info] = info;
        }

        /// <summary>
        /// ユーザ変数情報辞書の作成
        /// </summary>
        private void InitializeUserVariableMap()
        {
        }

        //-----------CaoManagedProvController members

        /// <summary>
        /// レジストリ登録サートを行います。
        /// </summary>
        /// <param name="type">登録する型</param>
        [ComRegisterFunction]
        internal static void RegisterFunction(Type type)
        {
            // Registers the class as a COM local server under the ProgId with a description text.
            // regasm invokes this through the ComRegisterFunction attribute; provider code does
            // not call it.
            CaoManagedProvControllerBase.RegasmRegisterLocalServer(type, "CaoProv.DorvaLin.MAVLink_CLIENT", "DorvaLin MAVLink_CLIENT CAO Provider");
        }

        /// <summary>
        /// レジストリ登録削除を行います。
        /// </summary>
        /// <param name="type">登録を削除する型</param>
        [ComUnregisterFunction]
        internal static void UnregisterFunction(Type type)
        {
            // Reverses RegisterFunction when regasm unregisters the assembly.
            CaoManagedProvControllerBase.RegasmUnregisterLocalServer(type);
        }

        //-----------CaoManagedProvControllerBase members

        /// <summary>
        /// ロボットコントローラへの接続処理をします。
        /// </summary>
        /// <param name="bstrName">接続するロボットコントローラの名前</param>
        /// <param name="bstrOption">接続オプション</param>
        protected override void FinalConnect(string bstrName, string bstrOption)
        {
            // Option keys are looked up through OptionStringParser. ConnMode and Port are required
            // for every mode and IP only for TCP_CLIENT. Any missing one aborts the connect with a
            // COMException before a socket is created.
            OptionStringParser option = new OptionStringParser(bstrOption);
            try
            {
                //オプション取得
                //接続方式
                if (!option.ContainsKey("ConnMode"))
                {
                    throw new COMException("ConnModeが設定されていません", unchecked((int)0x80000907));
                }
                // int.Parse throws FormatException on a non-numeric value; the catch below logs it
                // and rethrows it. Connection rejects any value other than UDP_CLIENT or
                // TCP_CLIENT.
                m_ConnMode = int.Parse(option.GetOption("ConnMode"));

                // Only TCP needs the peer address up front. For UDP the remote address and port
                // are learned from the first datagram received in Connection.
                if (m_ConnMode == (int)ConnectMode.TCP_CLIENT)
                {
                    //接続先IPアドレス
                    if (!option.ContainsKey("IP"))
                    {
                        throw new COMException("IPが設定されていません", unchecked((int)0x80000907));
                    }
                    m_RemoteIP = option.GetOption("IP");
                }

                //ポート番号
                if (!option.ContainsKey("Port"))
                {
                    throw new COMException("Portが設定されていません", unchecked((int)0x80000907));
                }
                // This value plays two roles. For UDP it is the local port the socket binds to;
                // for TCP it is the remote port passed to BeginConnect. ushort.Parse throws on
                // anything outside 0 to 65535.
                m_LocalPort = ushort.Parse(option.GetOption("Port"));

                //ログレベル(オプション)
                if (option.ContainsKey("Debug"))
                {
                    // An out-of-range Debug value leaves logging off entirely rather than clamping
                    // it. An in-range value both enables the log file and sets the minimum level
                    // that DebugLog writes.
                    int debugLevel = int.Parse(option.GetOption("Debug"));
                    if (debugLevel >= (int)DebugLevel.DEBUG && debugLevel <= (int)DebugLevel.FATAL)
                    {
                        m_DebugOutputFile = true;
                        m_DebugLevel = debugLevel;
                    }
                }

                // m_MsgIdList is the list CheckSendMsgId uses to accept frames. It holds every
                // value of the MAVLINK_MSG_ID enum, so the reader thread drops frames whose ID
                // lies outside the enum.
                foreach (MAVLINK_MSG_ID val in Enum.GetValues(typeof(MAVLINK_MSG_ID)))
                {
                    m_MsgIdList.Add(val);
                }

                // Logged before Connection, so the options reach the log even when the connect
                // then fails.
                this.DebugLog(nameof(FinalConnect), $"Add Controller Option : {option}", DebugLevel.DEBUG);

                //ドローン通信処理
                this.Connection();

                // The heartbeat thread starts only when the mode is not UDP_CLIENT, which after
                // Connection means TCP. DisposeManagedObjects bases its expected m_StopFlags total
                // on whether m_HeartBeatThread exists: 7 with it, 6 without.
                if (m_ConnMode != (int)ConnectMode.UDP_CLIENT)
                {
                    //ハートビート送信スレッド
                    m_HeartBeatThread = new Thread(new ThreadStart(this.SendHeartbeat));
                    // Background threads do not keep the process alive if shutdown does not manage
                    // to join them.
                    m_HeartBeatThread.IsBackground = true;
                    m_HeartBeatThread.Start();
                    DebugLog(nameof(FinalConnect), $"Start HEARTBEAT Send Thread.", DebugLevel.INFO);
                }

                //通知受信スレッド
                m_NoticeReceiveThread = new Thread(new ThreadStart(this.NoticeMsgReceive));
                // The notice thread drains queued frames whenever no request is waiting for a
                // reply, and turns recognised ones into OnMessage events.
                m_NoticeReceiveThread.IsBackground = true;
                m_NoticeReceiveThread.Start();
                DebugLog(nameof(FinalConnect), $"Start Notice Message Send Thread.", DebugLevel.INFO);

                // 受信スレッド
                m_ReadDroneThread = new Thread(new ThreadStart(this.ReadDroneTelegram));
                // The reader thread is the only code that enqueues on m_TelegramQueue. It starts
                // last, after both consumers are already running.
                m_ReadDroneThread.IsBackground = true;
                m_ReadDroneThread.Start();
                DebugLog(nameof(FinalConnect), $"Start Receive Telegram Thread.", DebugLevel.INFO);
            }
            catch (Exception exception)
            {
                // Any failure is logged at FATAL and rethrown to the caller, including the
                // COMExceptions thrown for missing options.
                DebugLog(nameof(FinalConnect), $"ERROR {exception.ToString()}", DebugLevel.FATAL);
                throw exception;
            }
        }

        /// <summary>
        /// ロボットコントローラへの切断処理をします。
        /// </summary>
        protected override void FinalDisconnect()
        {
            // Shutdown order: first stop and join the worker threads and close the socket, then
            // detach the unhandled-exception handler added in the constructor.
            DebugLog(nameof(FinalDisconnect), $"Start", DebugLevel.INFO);

            //通信関連の終了
            DisposeManagedObjects();

            // Removing the handler releases the AppDomain's reference to this instance.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            DebugLog(nameof(FinalDisconnect), $"End", DebugLevel.INFO);
        }

        /// <summary>
        /// 管理している全オブジェクトを破棄する
        /// </summary>
        protected override void DisposeManagedObjects()
        {
            // Set before anything else, so every worker loop, ParseTelegram's wait and the
            // heartbeat sleep see the request and wind down. The DISCONNECT command in
            // FinalExecute takes this same path.
            m_IsStopRequest = true;
            DebugLog(nameof(DisposeManagedObjects), $"DisposeManagedObjects Start", DebugLevel.INFO);

            // A null socket means Connection never succeeded or the socket was already released,
            // so there is nothing to join or close. The stop flag is still left set.
            if (m_Socket == null)
            {
                return;
            }

            // thread を安全に終了
            int count = 0;
            // Each worker adds its own value to m_StopFlags as it leaves: heartbeat 1, notice 2,
            // reader 4. With a heartbeat thread the three sum to 7; without one the target is 6.
            // The loop polls every 100 ms and stops after 300 polls, about 30 seconds, then moves
            // on to the joins.
            while (m_StopFlags != (m_HeartBeatThread == null ? 6 : 7))
            {
                Thread.Sleep(100);
                count++;
                // The cap bounds the wait, so shutdown always reaches the joins and the socket
                // close even if the sum never matches.
                if (count > 300)  // スレッドの終了待機が想定時間超過の際は待機を打ち切る
                {
                    break;
                }
            }

            //受信スレッド終了
            if (m_ReadDroneThread != null && m_ReadDroneThread.IsAlive)
            {
                // Each join waits at most m_Timeout, 5 s. A thread still alive afterwards keeps
                // running as a background thread while teardown continues.
                DebugLog(nameof(DisposeManagedObjects), $"ReadDroneThread Stopping...", DebugLevel.INFO);
                try
                {
                    m_ReadDroneThread.Join(m_Timeout);
                }
                catch (Exception e)
                {
                    DebugLog(nameof(DisposeManagedObjects), e.ToString(), DebugLevel.FATAL);
                }
            }
            DebugLog(nameof(DisposeManagedObjects), $"ReadDroneThread Stopped.", DebugLevel.INFO);

            //ハートビートスレッド終了
            if (m_HeartBeatThread != null && m_HeartBeatThread.IsAlive)
            {
                // Same bounded join for the heartbeat thread. It may be inside its 8 s retry sleep
                // when the stop arrives, and that sleep does not check the stop flag.
                DebugLog(nameof(DisposeManagedObjects), $"HeartBeatThread Stopping...", DebugLevel.INFO);
                try
                {
                    m_HeartBeatThread.Join(m_Timeout);
                }
                catch (Exception e)
                {
                    DebugLog(nameof(DisposeManagedObjects), e.ToString(), DebugLevel.FATAL);
                }
            }
            DebugLog(nameof(DisposeManagedObjects), $"HeartBeatThread Stopped.", DebugLevel.INFO);

            //通知受信スレッド終了
            if (m_NoticeReceiveThread != null && m_NoticeReceiveThread.IsAlive)
            {
                // The notice thread may be parked in ParseTelegram. That wait checks
                // m_IsStopRequest every 10 ms, so it normally exits well inside the join timeout.
                DebugLog(nameof(DisposeManagedObjects), $"NoticeReceiveThread Stopping...", DebugLevel.INFO);
                try
                {
                    m_NoticeReceiveThread.Join(m_Timeout);
                }
                catch (Exception e)
                {
                    DebugLog(nameof(DisposeManagedObjects), e.ToString(), DebugLevel.FATAL);
                }
            }
            DebugLog(nameof(DisposeManagedObjects), $"NoticeReceiveThread Stopped.", DebugLevel.INFO);

            // Discards, one TryDequeue at a time, any frames the reader produced that no consumer
            // took.
            while (!m_TelegramQueue.IsEmpty)
            {
                m_TelegramQueue.TryDequeue(out _);
            }

            // 切断処理
            try
            {
                // The socket is released last, after the threads that use m_Socket have had their
                // chance to exit. Errors are logged rather than rethrown, so the disconnect path
                // always completes.
                Disconnection();
            }
            catch (Exception e)
            {
                DebugLog(nameof(DisposeManagedObjects), e.ToString(), DebugLevel.FATAL);
            }
            DebugLog(nameof(DisposeManagedObjects), $"DisposeManagedObjects End", DebugLevel.INFO);
        }

        /// <summary>
        /// Nothing unmanaged is held directly here; the socket is released in DisposeManagedObjects
        /// through Disconnection.
        /// </summary>
        protected override void DisposeUnmanagedObjects()
        {

        }

        /// <summary>
        /// 属性を取得します
        /// </summary>
        public override Int32 Attribute
        {
            // The controller reports no attribute bits.
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// ロボットコントローラに処理を命令をします。
        /// </summary>
        /// <param name="command">処理を指定する文字列</param>
        /// <param name="data">passes to the controller</param>
        protected override object FinalExecute(string command, object data)
        {
            // Returns whatever the selected sender returns. That is the reply array built from the
            // matching acknowledgement or mission request, null if the wait ended on a stop
            // request or a fatal error, or the string DISCONNECT.
            object returnValue = null;
            try
            {
                // 処理の開始
                this.DebugLog(nameof(FinalExecute), $"Start", DebugLevel.INFO);

                // dataをobject配列へ
                object[] param;
                // data must be an array of a reference type. The cast to object[] throws
                // InvalidCastException for arrays such as int[], and a null data throws on
                // GetType. Both end in the catch below.
                if (data.GetType().IsArray)
                {
                    param = (object[])data;
                }
                else
                {
                    throw new COMException("入力されたパラメータの書式が不正です");
                }

                // 送信メッセージの確認
                if (MAV_CMD.MAV_CMD_NAV_TAKEOFF.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // COMMAND_LONG メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.COMMAND_LONG;
                    // m_SendMessage and m_SendCommand are set before the builder runs, because
                    // Send reads them to choose which reply ends the wait and whether to resend.
                    // Names are compared with the enum names case-insensitively, so
                    // mav_cmd_nav_takeoff also matches.
                    m_SendCommand = (int)MAV_CMD.MAV_CMD_NAV_TAKEOFF;
                    returnValue = SendTakeoff(param);
                }
                else if (MAV_CMD.MAV_CMD_NAV_LAND.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // COMMAND_LONG メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.COMMAND_LONG;
                    m_SendCommand = (int)MAV_CMD.MAV_CMD_NAV_LAND;
                    returnValue = SendLand(param);
                }
                else if (MAVLINK_MSG_ID.MISSION_COUNT.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // MISSION_COUNT メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.MISSION_COUNT;
                    // MISSION_COUNT leaves m_SendCommand untouched. Send recognises its reply by
                    // message ID: MISSION_REQUEST_INT, MISSION_REQUEST, or MISSION_ACK when the
                    // count is 0.
                    returnValue = SendMissionCount(param);
                }
                else if (MAVLINK_MSG_ID.MISSION_ITEM_INT.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // MISSION_ITEM_INT メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.MISSION_ITEM_INT;
                    // SendMissionItemInt sets m_SendCommand itself, from the item's command field.
                    returnValue = SendMissionItemInt(param);
                }
                else if (MAVLINK_MSG_ID.SET_MODE.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // SET_MODE メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.SET_MODE;
                    // SET_MODE is not a COMMAND_LONG, so Send never resends it. m_SendCommand is
                    // still set, so that a COMMAND_ACK carrying MAV_CMD_DO_SET_MODE completes the
                    // wait.
                    m_SendCommand = (int)MAV_CMD.MAV_CMD_DO_SET_MODE;
                    returnValue = SendSetMode(param);
                }
                else if (MAV_CMD.MAV_CMD_DO_REPOSITION.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // COMMAND_LONG メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.COMMAND_LONG;
                    m_SendCommand = (int)MAV_CMD.MAV_CMD_DO_REPOSITION;
                    // Unlike the other branches, this one goes through SendStop, which waits only
                    // for the COMMAND_ACK.
                    returnValue = SendDoReposition(param);
                }
                else if (MAV_CMD.MAV_CMD_DO_CHANGE_SPEED.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // COMMAND_LONG メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.COMMAND_LONG;
                    m_SendCommand = (int)MAV_CMD.MAV_CMD_DO_CHANGE_SPEED;
                    returnValue = SendChangeSpeed(param);
                }
                else if (MAV_CMD.MAV_CMD_COMPONENT_ARM_DISARM.ToString().Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // COMMAND_LONG メッセージ
                    m_SendMessage = MAVLINK_MSG_ID.COMMAND_LONG;
                    m_SendCommand = (int)MAV_CMD.MAV_CMD_COMPONENT_ARM_DISARM;
                    returnValue = SendComponentArmDisarm(param);
                }
                else if ("DISCONNECT".Equals(command, StringComparison.OrdinalIgnoreCase))
                {
                    // Runs the full shutdown from inside an Execute call. m_IsStopRequest stays
                    // set afterwards, so the worker loops do not resume on this instance.
                    DisposeManagedObjects();
                    returnValue = "DISCONNECT";
                }
                else
                {
                    // The catch below rebuilds every exception, this one included, as a
                    // COMException made from the message text alone.
                    this.DebugLog(nameof(FinalExecute), $"Unknown Message", DebugLevel.DEBUG);
                    throw new COMException("Unknown Message", unchecked((int)0x80000904));
                }
            }
            catch (Exception e)
            {
                // Every failure reaches the caller as a COMException carrying only the message
                // text, whether it came from parsing, the send retry limit or a receive timeout.
                this.DebugLog(nameof(FinalExecute), e.ToString(), DebugLevel.FATAL);
                throw new COMException(e.Message);
            }
            // Reached only when no exception was thrown.
            this.DebugLog(nameof(FinalExecute), $"End", DebugLevel.INFO);
            return returnValue;
        }

        /// <summary>
        /// COMMAND_LONG(MAV_CMD_NAV_TAKEOFF)メッセージ送信
        /// </summary>
        /// <returns>送信に対する応答</returns>
        private object SendTakeoff(object[] param)
        {
            // param must hold at least five entries: [0] param1, [1] param4, [2] latitude, [3]
            // longitude, [4] altitude. Fewer entries throw IndexOutOfRangeException, which
            // FinalExecute rewraps.
            var constZero = 0.0f;
            // 確認コード
            m_Confirmation = 0;

            // パラメータ設定
            //param1(Minimum pitch)
            if (!float.TryParse(param[0].ToString(), out m_Param[0]))
            {
                // param1 and param4 are required. A value that float.TryParse cannot read under
                // the current culture aborts the command before anything is sent.
                throw new COMException("パラメータが不正です");
            }
            //param2(Empty)
            m_Param[1] = constZero;

            //param3(Empty)
            m_Param[2] = constZero;

            //param4(離陸地点との相対的な離陸後の最終角度[度])
            if (!float.TryParse(param[1].ToString(), out m_Param[3]))
            {
                throw new COMException("パラメータが不正です");
            }

            //param5(Latitude)
            if (!float.TryParse(param[2].ToString(), out m_Param[4]))
            {
                // Position fields are optional; any unparsable text becomes NaN in the packet.
                m_Param[4] = float.NaN;
            }

            //param6(Longitude)
            if (!float.TryParse(param[3]?.ToString(), out m_Param[5]))
            {
                // Only this index is read with ?., so a null longitude becomes NaN because
                // TryParse(null) returns false. A null at any other index throws on ToString.
                m_Param[5] = float.NaN;
            }

            //param7(altitude)
            if (!float.TryParse(param[4].ToString(), out m_Param[6]))
            {
                m_Param[6] = float.NaN;
            }

            // The parsed values stay in m_Param rather than in locals because CreateResendPacket
            // rebuilds the same COMMAND_LONG from them when no ACK arrives in time. Only the
            // confirmation byte changes on a resend.
            object returnValue;
            try
            {
                // COMMAND_LONG メッセージ作成
                var commandLong = new mavlink_command_long_t(m_Param[0], m_Param[1], m_Param[2],
                    m_Param[3], m_Param[4], m_Param[5], m_Param[6],
                    (ushort)m_SendCommand, m_TargetSystem, m_TargetComponent, m_Confirmation);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                // Builds a MAVLink 2 frame from the struct. That is the only framing the reader
                // thread reassembles.
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.COMMAND_LONG, commandLong, false);

                this.DebugLog(nameof(SendTakeoff), $"送信 : メッセージ→{MAVLINK_MSG_ID.COMMAND_LONG.ToString()} パラメータ→param1:{m_Param[0].ToString()}, param2:{m_Param[1].ToString()}, param3:{m_Param[2].ToString()}, param4:{m_Param[3].ToString()}, param5:{m_Param[4].ToString()}, param6:{m_Param[5].ToString()}, param7:{m_Param[6].ToString()}, command:{((ushort)m_SendCommand).ToString()}, target_system:{m_TargetSystem.ToString()}, target_component:{m_TargetComponent.ToString()}, confirmation:{m_Confirmation.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信
                returnValue = Send(sendMsg, false);
            }
            catch (Exception exception)
            {
                // Passes the error on to FinalExecute, which logs it and wraps it as a
                // COMException.
                throw exception;
            }
            // Holds Send's result: the COMMAND_ACK fields once the vehicle acknowledges
            // MAV_CMD_NAV_TAKEOFF.
            return returnValue;
        }

        /// <summary>
        /// COMMAND_LONG(MAV_CMD_NAV_LAND)メッセージ送信
        /// </summary>
        /// <returns>送信に対する応答</returns>
        private object SendLand(object[] param)
        {
            // param needs six entries: [0] param1, [1] param2 and [2] param4 are required; [3] to
            // [5] are latitude, longitude and altitude, which fall back to NaN.
            var constZero = 0.0f;
            // 確認コード
            m_Confirmation = 0;

            // パラメータ設定
            //param1(Abort Alt)
            if (!float.TryParse(param[0].ToString(), out m_Param[0]))
            {
                throw new COMException("パラメータが不正です");
            }
            //param2(Precision Land Mode)
            if (!float.TryParse(param[1].ToString(), out m_Param[1]))
            {
                throw new COMException("パラメータが不正です");
            }
            //param3(Empty)
            m_Param[2] = constZero;

            //param4(Desired Yaw Angle)
            if (!float.TryParse(param[2].ToString(), out m_Param[3]))
            {
                throw new COMException("パラメータが不正です");
            }

            //param5(Latitude)
            if (!float.TryParse(param[3].ToString(), out m_Param[4]))
            {
                m_Param[4] = float.NaN;
            }

            //param6(Longitude)
            if (!float.TryParse(param[4].ToString(), out m_Param[5]))
            {
                m_Param[5] = float.NaN;
            }

            //param7(altitude)
            if (!float.TryParse(param[5].ToString(), out m_Param[6]))
            {
                m_Param[6] = float.NaN;
            }

            // Same build-and-send path as SendTakeoff. m_Param is kept for CreateResendPacket, and
            // the reply is the COMMAND_ACK array for MAV_CMD_NAV_LAND.
            object returnValue;
            try
            {
                // COMMAND_LONG メッセージ作成
                var commandLong = new mavlink_command_long_t(m_Param[0], m_Param[1], m_Param[2],
                    m_Param[3], m_Param[4], m_Param[5], m_Param[6],
                    (ushort)m_SendCommand, m_TargetSystem, m_TargetComponent, m_Confirmation);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.COMMAND_LONG, commandLong, false);

                this.DebugLog(nameof(SendLand), $"送信 : メッセージ→{MAVLINK_MSG_ID.COMMAND_LONG.ToString()} パラメータ→param1:{m_Param[0].ToString()}, param2:{m_Param[1].ToString()}, param3:{m_Param[2].ToString()}, param4:{m_Param[3].ToString()}, param5:{m_Param[4].ToString()}, param6:{m_Param[5].ToString()}, param7:{m_Param[6].ToString()}, command:{((ushort)m_SendCommand).ToString()}, target_system:{m_TargetSystem.ToString()}, target_component:{m_TargetComponent.ToString()}, confirmation:{m_Confirmation.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信
                returnValue = Send(sendMsg, false);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// MISSION_COUNT
        /// </summary>
        /// <returns></returns>
        private object SendMissionCount(object[] param)
        {
            // 送信ミッション数
            if (!ushort.TryParse(param[0].ToString(), out m_MissionCount))
            {
                // The count goes into m_MissionCount rather than a local, because Send accepts a
                // MISSION_ACK as the reply only when this count is 0. With a non-zero count it
                // waits for an item request instead.
                throw new COMException("パラメータが不正です");
            }

            // mission_type
            if (!byte.TryParse(param[1].ToString(), out byte missionTypeValue))
            {
                // mission_type must fit a byte, 0 to 255. It is passed through without being
                // checked against any list of mission types.
                throw new COMException("パラメータが不正です");
            }

            object returnValue;
            try
            {
                // メッセージ作成
                var missionCount = new mavlink_mission_count_t(m_MissionCount, m_TargetSystem, m_TargetComponent, missionTypeValue);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                // No resend applies here, because m_SendMessage is MISSION_COUNT. If no request or
                // ack arrives, the 30 s receive timeout in Send ends the call.
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.MISSION_COUNT, missionCount, false);

                this.DebugLog(nameof(SendMissionCount), $"送信 : メッセージ→{MAVLINK_MSG_ID.MISSION_COUNT.ToString()} パラメータ→mission_count:{m_MissionCount.ToString()}, target_system:{m_TargetSystem.ToString()}, target_component:{m_TargetComponent.ToString()}, mission_type:{missionTypeValue.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信
                returnValue = Send(sendMsg, false);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// MISSION_ITEM_INT メッセージ送信
        /// </summary>
        /// <returns></returns>
        private object SendMissionItemInt(object[] param)
        {
            // Parameter layout: [0] seq, [1] frame, [2] command, [3] current, [4] autocontinue,
            // [5] mission_type, [6] to [9] param1 to param4, and for a waypoint [10] x, [11] y,
            // [12] z. That is at least 10 entries, or 13 for a waypoint.
            const int constIntZero = 0;

            //seq
            if (!ushort.TryParse(param[0].ToString(), out var seqValue))
            {
                throw new COMException("パラメータが不正です");
            }

            //frame
            if (!byte.TryParse(param[1].ToString(), out var frameValue))
            {
                throw new COMException("パラメータが不正です");
            }

            //command
            if (!ushort.TryParse(param[2].ToString(), out var commandValue))
            {
                throw new COMException("パラメータが不正です");
            }

            //current
            if (!byte.TryParse(param[3].ToString(), out var currentValue))
            {
                throw new COMException("パラメータが不正です");
            }

            //autocontinue
            if (!byte.TryParse(param[4].ToString(), out var autocontinueValue))
            {
                throw new COMException("パラメータが不正です");
            }

            //mission_type
            if (!byte.TryParse(param[5].ToString(), out var missionTypeValue))
            {
                throw new COMException("パラメータが不正です");
            }

            //param1
            if (!float.TryParse(param[6].ToString(), out var param1Value))
            {
                // param1 to param4 are optional and become NaN when unreadable, while the integer
                // header fields above are mandatory.
                param1Value = float.NaN;
            }

            //param2
            if (!float.TryParse(param[7].ToString(), out var param2Value))
            {
                param2Value = float.NaN;
            }

            //param3
            if (!float.TryParse(param[8].ToString(), out var param3Value))
            {
                param3Value = float.NaN;
            }

            //param4
            if (!float.TryParse(param[9].ToString(), out var param4Value))
            {
                param4Value = float.NaN;
            }

            // Defaults for an item that carries no position. x and y are ints taken as given, with
            // no scaling applied here.
            int xValue = 0;
            int yValue = 0;
            float zValue = constIntZero;

            // Only two item commands are accepted. commandValue must equal MAV_CMD_NAV_WAYPOINT or
            // MAV_CMD_DO_CHANGE_SPEED numerically; any other value throws before a packet is
            // built.
            if (commandValue == ((int)MAV_CMD.MAV_CMD_NAV_WAYPOINT))
            {
                // m_SendCommand is updated here, so a COMMAND_ACK for this command would also end
                // Send's wait. Normally the wait ends on a mission reply matched by message ID.
                m_SendCommand = ((int)MAV_CMD.MAV_CMD_NAV_WAYPOINT);

                // x
                if (!int.TryParse(param[10].ToString(), out xValue))
                {
                    throw new COMException("パラメータが不正です");
                }

                // y
                if (!int.TryParse(param[11].ToString(), out yValue))
                {
                    throw new COMException("パラメータが不正です");
                }

                // z
                if (!float.TryParse(param[12].ToString(), out zValue))
                {
                    throw new COMException("パラメータが不正です");
                }
            }
            else if (commandValue == ((int)MAV_CMD.MAV_CMD_DO_CHANGE_SPEED))
            {
                // A speed-change item carries no position, so x, y and z go out as 0 and entries
                // [10] to [12] are never read.
                m_SendCommand = ((int)MAV_CMD.MAV_CMD_DO_CHANGE_SPEED);

                // x
                xValue = constIntZero;
                // y
                yValue = constIntZero;
                // z
                zValue = constIntZero;
            } 
            else {
                throw new COMException("パラメータが不正です");
            }

            object returnValue = null;
            try
            {
                // メッセージ作成
                var missionItemIntValue = new mavlink_mission_item_int_t(param1Value, param2Value, param3Value, param4Value,
                                                                    xValue, yValue, zValue,
                                                                    seqValue, commandValue, m_TargetSystem, m_TargetComponent, frameValue, currentValue, autocontinueValue, missionTypeValue);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                // The reply is whichever arrives first: MISSION_ACK, MISSION_REQUEST_INT or
                // MISSION_REQUEST. Each gives a five-element array, and the caller tells them
                // apart by element [0], the message ID.
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.MISSION_ITEM_INT, missionItemIntValue, false);

                this.DebugLog(nameof(SendMissionItemInt), $"送信 : メッセージ→{MAVLINK_MSG_ID.MISSION_ITEM_INT.ToString()} " +
                    $"パラメータ→param1:{param1Value.ToString()}, param2:{param2Value.ToString()}, param3:{param3Value.ToString()}, param4:{param4Value.ToString()}, x:{xValue.ToString()}, y:{yValue.ToString()}, z:{zValue.ToString()}, " +
                    $"seq:{seqValue.ToString()}, command:{commandValue.ToString()}, target_system:{m_TargetSystem.ToString()}, " +
                    $"target_component{m_TargetComponent.ToString()}, frame:{frameValue.ToString()}, current:{currentValue.ToString()}, " +
                    $"autocontinue:{autocontinueValue.ToString()}, mission_type{missionTypeValue.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信
                returnValue = Send(sendMsg, false);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// SetMode メッセージ送信
        /// </summary>
        /// <returns></returns>
        private object SendSetMode(object[] param)
        {
            // Base Mode
            if (!byte.TryParse(param[0].ToString(), out byte baseModeValue))
            {
                // param[0] is base_mode as a byte and param[1] is custom_mode as a uint; both are
                // required.
                throw new COMException("パラメータが不正です");
            }

            // Custom Mode
            if (!uint.TryParse(param[1].ToString(), out uint customModeValue))
            {
                throw new COMException("パラメータが不正です");
            }

            // mavlink_set_mode_t carries only m_TargetSystem, no target component.
            object returnValue;
            try {
                // メッセージ作成
                var setModeValue = new mavlink_set_mode_t(customModeValue, m_TargetSystem, baseModeValue);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                // Because m_SendMessage is SET_MODE, Send neither resends nor matches mission
                // replies. Only a COMMAND_ACK whose command equals the MAV_CMD_DO_SET_MODE set in
                // FinalExecute ends the wait.
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.SET_MODE, setModeValue, false);

                this.DebugLog(nameof(SendSetMode), $"送信 : メッセージ→{MAVLINK_MSG_ID.SET_MODE.ToString()} パラメータ→custom_mode:{customModeValue.ToString()}, target_system:{m_TargetSystem.ToString()}, base_mode:{baseModeValue.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信
                returnValue = Send(sendMsg, false);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// COMMAND_LONG(MAV_CMD_DO_REPOSITION)メッセージ送信
        /// </summary>
        /// <param name="param">送信パラメータ。order:param1, param2, param3, param4, param5, param6, param7</param>
        /// <returns>送信に対する応答</returns>
        private object SendDoReposition(object[] param)
        {
            // param needs six entries. [0] speed and [1] bitmask are required. [2] yaw and [3] to
            // [5] latitude, longitude and altitude become NaN when unreadable.
            var constZero = 0.0f;
            // 確認コード
            m_Confirmation = 0;

            // パラメータ設定
            // param1(Speed)
            if (!float.TryParse(param[0].ToString(), out m_Param[0]))
            {
                throw new COMException("パラメータが不正です");
            }
            // param2(Bitmask)
            if (!float.TryParse(param[1].ToString(), out m_Param[1]))
            {
                throw new COMException("パラメータが不正です");
            }
            // param3(Empty)
            m_Param[2] = constZero;

            // param4(Yaw)
            if (!float.TryParse(param[2].ToString(), out m_Param[3]))
            {
                // Yaw is optional here, unlike the mandatory param4 of takeoff and land.
                m_Param[3] = float.NaN;
            }
            // param5(Latitude)
            if (!float.TryParse(param[3].ToString(), out m_Param[4]))
            {
                m_Param[4] = float.NaN;
            }
            // param6(Longitude)
            if (!float.TryParse(param[4].ToString(), out m_Param[5]))
            {
                m_Param[5] = float.NaN;
            }
            // param7(altitude)
            if (!float.TryParse(param[5].ToString(), out m_Param[6]))
            {
                m_Param[6] = float.NaN;
            }

            object returnValue;
            try
            {
                // COMMAND_LONG メッセージ作成
                var commandLong = new mavlink_command_long_t(m_Param[0], m_Param[1],m_Param[2],m_Param[3],m_Param[4], m_Param[5], m_Param[6],
                    (ushort)m_SendCommand, m_TargetSystem, m_TargetComponent, m_Confirmation);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.COMMAND_LONG, commandLong, false);

                this.DebugLog(nameof(SendDoReposition), $"送信 : メッセージ→{MAVLINK_MSG_ID.COMMAND_LONG.ToString()} パラメータ→param1:{m_Param[0].ToString()}, param2:{m_Param[1].ToString()}, param3:{m_Param[2].ToString()}, param4:{m_Param[3].ToString()}, param5:{m_Param[4].ToString()}, param6:{m_Param[5].ToString()}, param7:{m_Param[6].ToString()}, command:{((ushort)m_SendCommand).ToString()}, target_system:{m_TargetSystem.ToString()}, target_component:{m_TargetComponent.ToString()}, confirmation:{m_Confirmation.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信(通知受信スレッドと排他)
                lock (m_ProcLock)
                {
                    // SendStop does not take m_ProcLock itself, so the lock is taken here. Holding
                    // it keeps the heartbeat and notice threads off m_ProcLock while this command
                    // waits up to 30 s for its COMMAND_ACK.
                    returnValue = SendStop(sendMsg, false);
                }
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// COMMAND_LONG(MAV_CMD_DO_CHANGE_SPEED)メッセージ送信
        /// </summary>
        /// <param name="param">送信パラメータ。order:param1, param2, param3, param4, param5, param6, param7</param>
        /// <returns>送信に対する応答</returns>
        private object SendChangeSpeed(object[] param)
        {
            // All four leading parameters are required: [0] speed type, [1] speed, [2] throttle,
            // [3] relative or absolute. param5 to param7 always go out as 0.
            var constZero = 0.0f;
            // 確認コード
            m_Confirmation = 0;

            // パラメータ設定
            // param1(Speed Type)
            if (!float.TryParse(param[0].ToString(), out m_Param[0]))
            {
                throw new COMException("パラメータが不正です");
            }
            // param2(Speed)
            if (!float.TryParse(param[1].ToString(), out m_Param[1]))
            {
                throw new COMException("パラメータが不正です");
            }
            // param3(Throttle)
            if (!float.TryParse(param[2].ToString(), out m_Param[2]))
            {
                throw new COMException("パラメータが不正です");
            }
            // param4(Relative / Absolute)
            if (!float.TryParse(param[3].ToString(), out m_Param[3]))
            {
                throw new COMException("パラメータが不正です");
            }

            // param5(Empty)
            m_Param[4] = constZero;
            // param6(Empty)
            m_Param[5] = constZero;
            // param7(Empty)
            m_Param[6] = constZero;

            object returnValue;
            try
            {
                // COMMAND_LONG メッセージ作成
                var commandLong = new mavlink_command_long_t(m_Param[0], m_Param[1], m_Param[2], m_Param[3], m_Param[4], m_Param[5], m_Param[6],
                    (ushort)m_SendCommand, m_TargetSystem, m_TargetComponent, m_Confirmation);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                // The reply is the COMMAND_ACK for MAV_CMD_DO_CHANGE_SPEED. While frames keep
                // arriving without it, Send resends every 5 s with a raised confirmation.
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.COMMAND_LONG, commandLong, false);

                this.DebugLog(nameof(SendChangeSpeed), $"送信 : メッセージ→{MAVLINK_MSG_ID.COMMAND_LONG.ToString()} パラメータ→param1:{m_Param[0].ToString()}, param2:{m_Param[1].ToString()}, param3:{m_Param[2].ToString()}, param4:{m_Param[3].ToString()}, param5:{m_Param[4].ToString()}, param6:{m_Param[5].ToString()}, param7:{m_Param[6].ToString()}, command:{((ushort)m_SendCommand).ToString()}, target_system:{m_TargetSystem.ToString()}, target_component:{m_TargetComponent.ToString()}, confirmation:{m_Confirmation.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信
                returnValue = Send(sendMsg, false);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// COMMAND_LONG(MAV_CMD_COMPONENT_ARM_DISARM)メッセージ送信
        /// </summary>
        /// <param name="param">送信パラメータ。order:param1, param2, param3, param4, param5, param6, param7</param>
        /// <returns>送信に対する応答</returns>
        private object SendComponentArmDisarm(object[] param)
        {
            // param[0] and param[1] become param1 and param2 and are required; param3 to param7
            // are always 0. The values are forwarded unchanged, with no check of their meaning.
            var constZero = 0.0f;
            // 確認コード
            m_Confirmation = 0;

            // パラメータ設定
            // param1(0 disarm)
            if (!float.TryParse(param[0].ToString(), out m_Param[0]))
            {
                throw new COMException("パラメータが不正です");
            }
            // param2(21196)
            if (!float.TryParse(param[1].ToString(), out m_Param[1]))
            {
                throw new COMException("パラメータが不正です");
            }
            // param3(Empty)
            m_Param[2] = constZero;
            // param4(Empty)
            m_Param[3] = constZero;
            // param5(Empty)
            m_Param[4] = constZero;
            // param6(Empty)
            m_Param[5] = constZero;
            // param7(Empty)
            m_Param[6] = constZero;

            object returnValue;
            try
            {
                // COMMAND_LONG メッセージ作成
                var commandLong = new mavlink_command_long_t(m_Param[0], m_Param[1], m_Param[2], m_Param[3], m_Param[4], m_Param[5], m_Param[6],
                    (ushort)m_SendCommand, m_TargetSystem, m_TargetComponent, m_Confirmation);

                // バイトデータへ変換
                var parser = new MavlinkParse();
                var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.COMMAND_LONG, commandLong, false);

                this.DebugLog(nameof(SendComponentArmDisarm), $"送信 : メッセージ→{MAVLINK_MSG_ID.COMMAND_LONG.ToString()} パラメータ→param1:{m_Param[0].ToString()}, param2:{m_Param[1].ToString()}, param3:{m_Param[2].ToString()}, param4:{m_Param[3].ToString()}, param5:{m_Param[4].ToString()}, param6:{m_Param[5].ToString()}, param7:{m_Param[6].ToString()}, command:{((ushort)m_SendCommand).ToString()}, target_system:{m_TargetSystem.ToString()}, target_component:{m_TargetComponent.ToString()}, confirmation:{m_Confirmation.ToString()}", DebugLevel.DEBUG);

                // メッセージ送信
                returnValue = Send(sendMsg, false);
            }
            catch (Exception exception)
            {
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// ハートビート送信
        /// </summary>
        private void SendHeartbeat()
        {
            // メッセージ作成
            byte baseMode = (byte)(MAV_MODE_FLAG.MAV_MODE_FLAG_SAFETY_ARMED | MAV_MODE_FLAG.MAV_MODE_FLAG_MANUAL_INPUT_ENABLED);
            // The heartbeat identifies this side to the vehicle. It sends type
            // MAV_TYPE_ANTENNA_TRACKER, autopilot MAV_AUTOPILOT_INVALID, state MAV_STATE_ACTIVE
            // and MAVLink version 2, with the armed and manual-input flags set in base_mode.
            byte autopilot = (byte)MAV_AUTOPILOT.MAV_AUTOPILOT_INVALID;
            byte type = (byte)MAV_TYPE.MAV_TYPE_ANTENNA_TRACKER;
            uint customMode = 0;
            byte systemStatus = (byte)MAV_STATE.MAV_STATE_ACTIVE;
            byte mavlinkVersion = 2;
            var heartBeat = new mavlink_heartbeat_t(customMode,type,autopilot,baseMode,systemStatus,mavlinkVersion);

            // バイトデータへ変換
            var parser = new MavlinkParse();
            // The packet is built once, and the same bytes are sent on every cycle.
            var sendMsg = parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.HEARTBEAT, heartBeat, false);

            this.DebugLog(nameof(SendHeartbeat), $"Start", DebugLevel.INFO);

            // Runs until the stop request. Each cycle sends once, then sleeps about
            // m_SendHeartBeatInterval, 2000 ms.
            while (!m_IsStopRequest)
            {
                try
                {
                    // Because this takes m_ProcLock, a heartbeat waits while Send holds the lock
                    // for its reply, which can take up to the 30 s receive timeout, or while the
                    // notice thread is inside ParseTelegram.
                    lock (m_ProcLock)
                    {
                        // Up to 3 attempts, 8 s apart. Only a SocketException causes a retry; any
                        // other exception goes straight to the outer catch and ends the thread.
                        for (int retryCount = 0; retryCount < m_SendRetryExecCount; retryCount++)
                        {
                            try
                            {
                                lock (m_SockLock)
                                {
                                    // The send happens under m_SockLock, so the reader thread's
                                    // Receive and this send never use m_Socket at the same time.
                                    if (m_ConnMode == (int)ConnectMode.UDP_CLIENT)
                                    {
                                        //UDP送信
                                        m_Socket.SendTo(sendMsg, m_Remote);
                                    }
                                    else if (m_ConnMode == (int)ConnectMode.TCP_CLIENT)
                                    {
                                        //TCP送信
                                        m_Socket.Send(sendMsg);
                                    }
                                }
                                break;
                            }
                            catch (SocketException exception)
                            {
                                // On the third failed attempt (retryCount 2), m_Fatal is raised so
                                // that Send, SendStop and the notice thread break out after their
                                // next ParseTelegram. The COMException then ends this thread
                                // through the outer catch.
                                if (retryCount == (m_SendRetryExecCount - 1))
                                {
                                    //送信リトライ上限超過の場合、回復不能エラーを送り、プロバイダ停止
                                    m_Fatal = true;
                                    throw new COMException("HEARTBEATの送信に失敗しました。 " + exception.ToString());
                                }
                                Thread.Sleep(m_SendRetryExecInterval);
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    // Adds this thread's 1 to m_StopFlags on the error exit too, so
                    // DisposeManagedObjects can still reach its total. The finally block below
                    // runs its sleep before the method actually returns.
                    Interlocked.Add(ref m_StopFlags, 1);
                    m_Fatal = true;
                    DebugLog("SendHeartBeat", $"ERROR {e.ToString()}", DebugLevel.FATAL);
                    return;
                }
                finally
                {
                    // 送信間隔分スリープ(停止要求時は途中で抜ける)
                    for (int i = 0; i < 10 && !m_IsStopRequest; i++)
                    {
                        // Sleeping in ten slices of m_SendHeartBeatInterval / 10, i.e. 200 ms
                        // each, lets a stop request end the wait within about 200 ms instead of
                        // the full 2 s.
                        Thread.Sleep(m_SendHeartBeatInterval / 10);
                    }
                }
            }
            // Normal exit after a stop request; this contributes 1 to the m_StopFlags sum that
            // DisposeManagedObjects waits for.
            DebugLog(nameof(SendHeartbeat), $"End", DebugLevel.INFO);
            Interlocked.Add(ref m_StopFlags, 1);
        }

        /// <summary>
        /// ヘルプの文字列情報を取得するための識別子。
        /// </summary>
        public override string Help
        {
            // Reports no help identifier.
            get
            {
                return "";
            }
        }

        /// <summary>
        /// コマンドの一覧名を含んだ配列を返します。
        /// </summary>
        /// <param name="bstrOption">ENUM[コマンドのオプション --> 今は未使用]</param>
        public override object get_CommandNames(string bstrOption)
        {
            // Throws NotImplementedException for any option. The extension, file, robot and task
            // name lists below do the same; get_VariableNames returns real names.
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// エクステンションの一覧名を含んだ配列を返します。
        /// </summary>
        /// <param name="bstrOption">ENUM[エクステンションのオプション --> 今は未使用]</param>
        public override object get_ExtensionNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// ファイルの一覧名を含んだ配列を返します。
        /// </summary>
        /// <param name="bstrOption">ENUM[ファイルのオプション --> 今は未使用]</param>
        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// ロボットの一覧名を含んだ配列を返します。
        /// </summary>
        /// <param name="bstrOption">ENUM[ロボットのオプション --> 今は未使用]</param>
        public override object get_RobotNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// タスクの一覧名を含んだ配列を返します。
        /// </summary>
        /// <param name="bstrOption">ENUM[ファイルのオプション --> 今は未使用]</param>
        public override object get_TaskNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// 変数の一覧名を含んだ配列を返します。
        /// </summary>
        /// <param name="bstrOption">ENUM[変数のオプション --> 今は未使用]</param>
        public override object get_VariableNames(string bstrOption)
        {
            // Names come from the two static maps, so every controller instance reports the same
            // set. Only entries whose parent is the controller are listed; with the constructor's
            // registrations these are @MAKER, @VERSION and QUEUECNT.
            List<string> list = new List<string>();

            // システム変数
            foreach (var info in systemVariableMap.Keys)
            {
                if (info.ParentObject == ParentObjectType.Controller)
                {
                    list.Add(info.Name);
                }
            }

            // ユーザ変数
            foreach (var info in userVariableMap.Keys)
            {
                if (info.ParentObject == ParentObjectType.Controller)
                {
                    list.Add(info.Name);
                }
            }

            // Empty maps yield an empty array, not null.
            return list.ToArray();
        }

        /// <summary>
        /// ロボットのインスタンスを生成します。
        /// </summary>
        /// <param name="name">ロボットの名前</param>
        /// <param name="option">オプション</param>
        /// <returns>Returns CaoManagedProvRobotBase object</returns>
        protected override CaoManagedProvRobotBase CreateRobot(string name, string option)
        {
            // The name and option arguments are ignored and each call returns a fresh instance.
            // The file, task, command, variable and extension factories below behave the same way.
            return new CaoManagedProvRobot();
        }

        /// <summary>
        /// ファイルのインスタンスを生成します
        /// </summary>
        /// <param name="name">ファイルの名前</param>
        /// <param name="option">オプション</param>
        /// <returns>Returns CaoManagedProvFileBase object</returns>
        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            return new CaoManagedProvFile();
        }

        /// <summary>
        /// タスクのインスタンスを生成します
        /// </summary>
        /// <param name="name">タスクの名前</param>
        /// <param name="option">オプション</param>
        /// <returns>Returns CaoManagedProvTaskBase object</returns>
        protected override CaoManagedProvTaskBase CreateTask(string name, string option)
        {
            return new CaoManagedProvTask();
        }

        /// <summary>
        /// コマンドのインスタンスを生成します。
        /// </summary>
        /// <param name="name">コマンドの名前</param>
        /// <param name="option">オプション</param>
        /// <returns>Returns CaoManagedProvCommandBase object</returns>
        protected override CaoManagedProvCommandBase CreateCommand(string name, string option)
        {
            return new CaoManagedProvCommand();
        }

        /// <summary>
        /// 変数のインスタンスを生成します。
        /// </summary>
        /// <param name="name">変数の名前</param>
        /// <param name="option">オプション</param>
        /// <returns>Returns CaoManagedProvVariableBase object</returns>
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }

        /// <summary>
        /// エクステンションのインスタンスを生成します。
        /// </summary>
        /// <param name="name">エクステンションの名前</param>
        /// <param name="option">オプション</param>
        /// <returns>Returns CaoManagedProvExtensionBase object</returns>
        protected override CaoManagedProvExtensionBase CreateExtension(string name, string option)
        {
            return new CaoManagedProvExtension();
        }

        /// <summary>
        /// ドローンとの通信接続(ソケット生成)処理
        /// </summary>
        private void Connection()
        {
            try
            {
                // m_ProcLock is held for the whole connect, so no sender can use m_Socket while it
                // is being replaced. Disconnection takes the same lock again, which Monitor allows
                // on the thread that already owns it.
                lock (m_ProcLock)
                {
                    // 切断
                    Disconnection();

                    // ソケット作成
                    Socket sock = null;

                    // UDP has no handshake. Connecting here means waiting up to m_ConnTimeout, 10
                    // s, for the first datagram and taking its sender as the peer that later
                    // SendTo calls target.
                    if (m_ConnMode == (int)ConnectMode.UDP_CLIENT)
                    {
                        // 受信バッファ
                        byte[] recvBuf = new byte[255];

                        // The socket binds to all local addresses on the Port option. m_Remote
                        // starts as an any-address endpoint and ReceiveFrom overwrites it with the
                        // sender's address.
                        sock = new Socket(SocketType.Dgram, ProtocolType.Udp);
                        var localIp = new IPEndPoint(IPAddress.Any, m_LocalPort);
                        m_Remote = new IPEndPoint(IPAddress.Any, m_RemotePort);
                        // Non-blocking mode lets the loop below check the timeout between polls.
                        // ReceiveFrom is called only after Available reports data.
                        sock.Blocking = false;
                        sock.Bind(localIp);

                        DebugLog(nameof(Connection), $"UDP Connection Start", DebugLevel.INFO);

                        DateTime timeStart = DateTime.Now;

                        while (!m_IsStopRequest)
                        {
                            // ノンブロッキングにすると受信がないと処理待たないで次に行ってしまう。
                            if (sock.Available > 0)
                            {
                                // ドローン情報受信
                                sock.ReceiveFrom(recvBuf, 0, recvBuf.Length, SocketFlags.None, ref m_Remote);

                                // 0xFE starts a MAVLink 1 frame and 0xFD a MAVLink 2 frame. A
                                // datagram containing only the first marker is refused, because
                                // the reader thread frames on 0xFD alone. Only the first 255
                                // bytes, the size of recvBuf, are examined.
                                var stxIndexV1 = Array.IndexOf(recvBuf, (byte)0xFE);
                                var stxIndexV2 = Array.IndexOf(recvBuf, (byte)0xFD);
                                if (stxIndexV1 > -1 && stxIndexV2 < 0)
                                {
                                    DebugLog(nameof(Connection), $"xxxxx受信した電文の形式はMAVLink1です。xxxxx", DebugLevel.ERROR);
                                    sock.Close();
                                    // The refusal reuses the timeout message and HRESULT. The
                                    // outer catch logs it and rethrows it wrapped once more.
                                    throw new COMException("接続がタイムアウトしました", unchecked((int)0x80000900));
                                }

                                IPEndPoint remoteEndPoint = (IPEndPoint)m_Remote;
                                IPAddress remoteIp = remoteEndPoint.Address;
                                int remotePort = remoteEndPoint.Port;
                                // A usable sender has a concrete address and a non-zero port. Once
                                // both are seen they are kept and the wait ends. The datagram
                                // itself is not queued, so its content never reaches a consumer.
                                if (!Equals(remoteIp, IPAddress.Any) && remotePort != 0)
                                {
                                    m_RemoteIP = remoteIp.ToString();
                                    m_RemotePort = (ushort)remotePort;
                                    DebugLog(nameof(Connection), $"RemoteIP : {m_RemoteIP}, RemotePort : {m_RemotePort.ToString()}", DebugLevel.DEBUG);
                                    break;
                                }
                            }

                            // 接続までの時間が接続タイムアウト以上に経過した場合
                            TimeSpan processTime = DateTime.Now - timeStart;
                            // Checked on every pass, with or without data, so the loop always ends
                            // within about 10 s of timeStart.
                            if (processTime.TotalMilliseconds >= m_ConnTimeout)
                            {
                                // エラーで抜けた場合は、ソケット資源を解放
                                if (sock.Connected)
                                {
                                    // An unconnected UDP socket reports Connected as false, so
                                    // Shutdown is skipped and only Close and Dispose run here.
                                    try
                                    {
                                        sock.Shutdown(SocketShutdown.Both);
                                    }
                                    catch (Exception e)
                                    {
                                        DebugLog(nameof(Connection), e.ToString(), DebugLevel.FATAL);
                                    }

                                }
                                try
                                {
                                    sock.Close();
                                    sock.Dispose();
                                }
                                catch (Exception e)
                                {
                                    DebugLog(nameof(Connection), e.ToString(), DebugLevel.FATAL);
                                }
                                sock = null;
                                throw new COMException("接続がタイムアウトしました", unchecked((int)0x80000900));
                            }
                        }
                    }
                    else if (m_ConnMode == (int)ConnectMode.TCP_CLIENT)
                    {
                        // TCP connects to the IP option on the Port option. WaitOne bounds the
                        // asynchronous connect by m_ConnTimeout, 10 s.
                        sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                        IAsyncResult ar = sock.BeginConnect(m_RemoteIP, m_LocalPort, null, null);
                        bool result = ar.AsyncWaitHandle.WaitOne(m_ConnTimeout);

                        DebugLog(nameof(Connection), $"TCP Connection Start", DebugLevel.INFO);

                        // WaitOneのタイムアウトによる場合
                        if (result == false)
                        {
                            // WaitOne returned false, so the attempt was still pending; closing
                            // the socket abandons it.
                            sock.Close();
                            throw new COMException("接続がタイムアウトしました", unchecked((int)0x80000900));
                        }
                        try
                        {
                            // EndConnect surfaces a refused or failed connect as a
                            // SocketException. The socket is closed and the exception rethrown to
                            // the outer catch.
                            sock.EndConnect(ar);
                        }
                        catch (SocketException)
                        {
                            // 接続失敗の場合は、ソケット資源を解放
                            sock.Close();
                            throw;
                        }
                    }
                    else
                    {
                        // Any ConnMode other than the two supported values ends here.
                        throw new COMException("ConnModeが不正です。0:UDP 1:TCP", unchecked((int)0x80000907));
                    }

                    // m_Socket is assigned only after a successful connect or a first datagram.
                    // After any failure it stays null, and DisposeManagedObjects later returns
                    // early.
                    m_Socket = sock;

                }
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown as a new COMException whose message is the
                // whole ToString of the original, stack trace included. FinalConnect then logs it
                // once more.
                Disconnect();
                DebugLog(nameof(Connection), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw new COMException(ex.ToString());
            }
        }

        /// <summary>
        /// ドローンとの通信切断(ソケット破棄)処理
        /// </summary>
        private void Disconnection()
        {
            // Can be called with or without m_ProcLock already held. A null socket means there is
            // nothing to release, so a second call returns at once.
            lock (m_ProcLock)
            {
                if (m_Socket == null)
                {
                    return;
                }

                // Shutdown is attempted only on a connected socket, as in the TCP case. Failures
                // in Shutdown or Close are logged, and the field is cleared either way.
                if (m_Socket.Connected)
                {
                    DebugLog(nameof(Disconnection), $"Disconnection Start", DebugLevel.INFO);

                    // 切断
                    try
                    {
                        m_Socket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception e)
                    {
                        DebugLog(nameof(Disconnection), e.ToString(), DebugLevel.FATAL);
                    }

                }
                try
                {
                    m_Socket.Close();
                    m_Socket.Dispose();
                }
                catch (Exception e)
                {
                    DebugLog(nameof(Disconnection), $"ERROR {e.ToString()}", DebugLevel.FATAL);
                }
                // Cleared so that DisposeManagedObjects and later calls see no socket.
                m_Socket = null;
            }
        }

        /// <summary>
        /// ドローンへのメッセージ送信処理
        /// </summary>
        /// <param name="sendMsg">送信メッセージ</param>
        /// <param name="isSendOnly">送信のみ実行可否</param>
        /// <returns>送信メッセージに対する応答値</returns>
        private object[] Send(byte[] sendMsg, bool isSendOnly)
        {
            // Sends one packet and, unless isSendOnly is set, blocks for up to 30 s until the
            // reply that completes the current request is taken from m_TelegramQueue. Every other
            // frame read meanwhile goes to NoticeDroneMessage, so telemetry still reaches
            // OnMessage.
            object[] returnValue = null;
            
            try
            {
                // Raised before waiting for m_ProcLock, so the notice thread stops taking new
                // frames as soon as it finishes its current one. Reset in the finally block.
                m_IsRequesting = true;
                DebugLog(nameof(Send), $"*** Send Start ***", DebugLevel.DEBUG);

                // Held across transmission and the whole wait, so only one request is in flight at
                // a time and the heartbeat thread waits until it completes.
                lock (m_ProcLock)
                {
                    // Up to 3 transmission attempts, 8 s apart, retried only on SocketException.
                    // The third failure is rethrown.
                    for (int retryCount = 0; retryCount < m_SendRetryExecCount; retryCount++)
                    {
                        try
                        {
                            lock (m_SockLock)
                            {
                                if (m_ConnMode == (int)ConnectMode.UDP_CLIENT)
                                {
                                    DebugLog(nameof(Send), $"* UDP Send. retryCount→{retryCount}", DebugLevel.DEBUG);
                                    //UDP送信
                                    m_Socket.SendTo(sendMsg, m_Remote);
                                }
                                else if (m_ConnMode == (int)ConnectMode.TCP_CLIENT)
                                {
                                    DebugLog(nameof(Send), $"* TCP Send. retryCount→{retryCount}", DebugLevel.DEBUG);
                                    //TCP送信
                                    m_Socket.Send(sendMsg);
                                }
                            }

                            break;
                        }
                        catch (SocketException exception)
                        {
                            if (retryCount == (m_SendRetryExecCount - 1))
                            {
                                // 送信リトライ上限超過の場合、エラーを返却
                                throw exception;
                            }
                            Thread.Sleep(m_SendRetryExecInterval);
                        }
                    }
                    // Sendのみ指示がある場合は、ここで処理終了
                    if (isSendOnly)
                    {
                        DebugLog(nameof(Send), $"-- Send Only --", DebugLevel.DEBUG);
                        return returnValue;
                    }
                    // ドローンからの応答受信後に解析
                    DateTime start = DateTime.Now;
                    // 再送クロック
                    DateTime resendStart = DateTime.Now;
                    byte[] receiveMsg = new byte[0];
                    // 再送カウント
                    var resendCount = 1;
                    // ACKフラグ初期化
                    m_AckReceiveFlag = false;

                    // The loop ends on a matching reply, on a stop request (returning null), on
                    // m_Fatal after a read, or with a COMException when the 30 s timeout measured
                    // from start runs out.
                    while (!m_IsStopRequest)
                    {
                        // With nothing queued, only the overall timeout is checked, and the loop
                        // spins here without sleeping until a frame arrives.
                        if (m_TelegramQueue.IsEmpty)
                        {
                            var execTime = (DateTime.Now - start);
                            if (execTime.TotalMilliseconds >= m_ReceiveTimeout)
                            {
                                // 応答受信タイムアウト
                                throw new COMException("受信タイムアウト:受信データなし", unchecked((int)0x80000900));
                            }
                        }
                        else
                        {
                            // 直前に送信した確認応答がなく かつ、確認要求を送信した場合
                            if (m_AckReceiveFlag == false && m_SendMessage == MAVLINK_MSG_ID.COMMAND_LONG)
                            {
                                // 再送クロック発動時 && 最後の送信リトライでない場合
                                if ((DateTime.Now - resendStart).TotalMilliseconds >= m_AckTimeout)
                                {
                                    // 再送パケットの作成
                                    var resendMsg = CreateResendPacket();
                                    // Only COMMAND_LONG requests are resent. When no ACK has
                                    // matched and m_AckTimeout, 5 s, has passed since the last
                                    // transmission, CreateResendPacket rebuilds the packet from
                                    // m_Param with the confirmation raised by one. This check sits
                                    // in the branch that runs only when a frame is queued.
                                    try
                                    {
                                        lock (m_SockLock)
                                        {
                                            // 再送回数<=送信回数
                                            if (resendCount < (m_SendRetryExecCount + 1))
                                            {
                                                // resendCount starts at 1 and must stay below 4,
                                                // which allows 3 resends. With steady traffic they
                                                // go out about 5, 10 and 15 s after the first send,
                                                // carrying confirmation 1, 2 and 3, well before the
                                                // 30 s timeout.
                                                if (m_ConnMode == (int)ConnectMode.UDP_CLIENT)
                                                {
                                                    //UDP送信
                                                    m_Socket.SendTo(resendMsg, m_Remote);
                                                }
                                                else if (m_ConnMode == (int)ConnectMode.TCP_CLIENT)
                                                {
                                                    //TCP送信
                                                    m_Socket.Send(resendMsg);
                                                }
                                                DebugLog(nameof(Send), $"COMMAND_LONG 再送. retryCount→{resendCount}", DebugLevel.DEBUG);

                                                ++resendCount;
                                                resendStart = DateTime.Now;
                                            }
                                        }
                                    }
                                    catch (SocketException ex)
                                    {
                                        if (resendCount == m_SendRetryExecCount - 1)
                                        {
                                            // 送信リトライ上限超過の場合、エラーを返却
                                            throw ex;
                                        }
                                    }
                                }
                            }
                            // The overall timeout is checked on this branch as well, so a steady
                            // stream of unrelated frames cannot stretch the wait past 30 s.
                            TimeSpan processTime = DateTime.Now - start;
                            if (processTime.TotalMilliseconds >= m_ReceiveTimeout)
                            {
                                // 応答受信タイムアウト
                                throw new COMException("受信タイムアウト:受信データあり", unchecked((int)0x80000900));
                            }

                            // ドローンからの電文受信
                            receiveMsg = ParseTelegram();
                            // ParseTelegram blocks until a frame is dequeued. m_Fatal, raised by a
                            // heartbeat send failure or a ParseTelegram error, ends the wait with
                            // a null result.
                            if (m_Fatal == true)
                            {
                                break;
                            }

                            // パースしたメッセージを扱いやすい形式に変換
                            var mavMessage = new MAVLinkMessage(receiveMsg);
                            // Frames whose parsed payload length is 0 or less are skipped and not
                            // reported.
                            if (mavMessage.payloadlength <= 0)
                            {
                                DebugLog(nameof(Send), $"受信データ欠落あり。 メッセージID:{mavMessage.msgid}", DebugLevel.DEBUG);
                                continue;
                            }
                            else
                            {
                                // 応答送信の確認
                                if ((uint)MAVLINK_MSG_ID.COMMAND_ACK == mavMessage.msgid)
                                {
                                    // COMMAND_ACKメッセージの場合
                                    mavlink_command_ack_t commandAck = (mavlink_command_ack_t)mavMessage.data;
                                    // A COMMAND_ACK ends the wait only when its command matches
                                    // m_SendCommand. An ACK for any other command falls through
                                    // and is passed on as a notification.
                                    if (m_SendCommand == commandAck.command)
                                    {
                                        // 受信成功
                                        returnValue = CreateMessageCommandAck((int)mavMessage.msgid, mavMessage.data);
                                        m_AckReceiveFlag = true;
                                        break;
                                    }
                                }
                                else if (m_SendMessage == MAVLINK_MSG_ID.MISSION_COUNT)
                                {
                                    // MISSION_COUNTメッセージの応答確認
                                    if ((uint)MAVLINK_MSG_ID.MISSION_REQUEST_INT == mavMessage.msgid)
                                    {
                                        // For MISSION_COUNT, either form of item request counts as
                                        // the reply. The caller reads the requested sequence
                                        // number from element [3].
                                        returnValue = CreateMessageMissionRequestInt((int)mavMessage.msgid, mavMessage.data);
                                        break;
                                    }
                                    else if ((uint)MAVLINK_MSG_ID.MISSION_REQUEST == mavMessage.msgid)
                                    {
                                        returnValue = CreateMessageMissionRequest((int)mavMessage.msgid, mavMessage.data);
                                        break;
                                    }
                                    else if (m_MissionCount == 0 && (uint)MAVLINK_MSG_ID.MISSION_ACK == mavMessage.msgid)
                                    {
                                        // A MISSION_ACK answers MISSION_COUNT only when the count
                                        // sent was 0. With a non-zero count, an ACK is treated as
                                        // a notification and the wait continues.
                                        returnValue = CreateMessageMissionAck((int)mavMessage.msgid, mavMessage.data);
                                        break;
                                    }
                                }
                                else if (m_SendMessage == MAVLINK_MSG_ID.MISSION_ITEM_INT)
                                {
                                    // MISSION_ITEM_INTメッセージの応答確認
                                    if ((uint)MAVLINK_MSG_ID.MISSION_ACK == mavMessage.msgid)
                                    {
                                        // For MISSION_ITEM_INT, a MISSION_ACK or another item
                                        // request ends the wait. The caller decides what to send
                                        // next from the returned message ID and seq.
                                        returnValue = CreateMessageMissionAck((int)mavMessage.msgid, mavMessage.data);
                                        break;
                                    }
                                    else if ((uint)MAVLINK_MSG_ID.MISSION_REQUEST_INT == mavMessage.msgid)
                                    {
                                        returnValue = CreateMessageMissionRequestInt((int)mavMessage.msgid, mavMessage.data);
                                        break;
                                    }
                                    else if ((uint)MAVLINK_MSG_ID.MISSION_REQUEST == mavMessage.msgid)
                                    {
                                        returnValue = CreateMessageMissionRequest((int)mavMessage.msgid, mavMessage.data);
                                        break;
                                    }
                                }

                                // 受信した電文で通知メッセージを扱う
                                NoticeDroneMessage((int)mavMessage.msgid, mavMessage.data);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logged here and rethrown. The finally block still clears m_IsRequesting and
                // m_AckReceiveFlag, so the notice thread resumes.
                DebugLog(nameof(Send), $"ERROR {e.ToString()}", DebugLevel.FATAL);
                throw e;
            }
            finally
            {
                // Cleared on every exit, success or error, so the notice thread resumes reading
                // frames.
                m_IsRequesting = false;
                m_AckReceiveFlag = false;
            }

            return returnValue;
        }

        /// <summary>
        /// ドローンの通知受信処理(別スレッドで実施)
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void NoticeMsgReceive()
        {
            // HandleProcessCorruptedStateExceptions allows the AccessViolationException catch
            // below to receive that exception. The loop keeps consuming frames until a stop
            // request or m_Fatal.
            DebugLog(nameof(NoticeMsgReceive), $"Start", DebugLevel.INFO);
            while (!m_IsStopRequest)
            {
                try
                {
                    // 送信処理中の場合は、データ受信しない（不正な通知メッセージ取得するため）
                    if (m_IsRequesting)
                    {
                        // While Send or SendStop waits for a reply, queued frames belong to that
                        // request. This thread backs off 10 ms at a time so it does not take the
                        // reply first.
                        Thread.Sleep(m_NoReceiveWaitTime);
                        continue;
                    }

                    // ParseTelegram blocks, while this thread holds m_ProcLock, until a frame
                    // arrives or the stop request is set. So a Send that has already raised
                    // m_IsRequesting waits here for at most one more frame.
                    lock (m_ProcLock)
                    {
                        // ドローンからの電文受信
                        byte[] receiveMsg = this.ParseTelegram();

                        if (m_Fatal == true)
                        {
                            break;
                        }

                        // ParseTelegram returns an empty array only when the stop request ended
                        // its wait; continue then lets the loop condition exit.
                        if (receiveMsg.Length == 0)
                        {
                            continue;
                        }
                        else if (receiveMsg[0] != 0xFD)
                        {
                            // Frames that do not start with 0xFD are logged and dropped before
                            // being parsed.
                            this.DebugLog(nameof(NoticeMsgReceive), $"STXで始まらないデータあり。", DebugLevel.DEBUG);
                            continue;
                        }

                        // パースしたメッセージを扱いやすい形式に変換
                        var mavMessage = new MAVLinkMessage(receiveMsg);

                        // 受信した電文で通知メッセージを扱う
                        NoticeDroneMessage((int)mavMessage.msgid, mavMessage.data);
                        // NoticeDroneMessage does not set m_Fatal itself, but a heartbeat failure
                        // on another thread may have set it meanwhile.
                        if (m_Fatal == true)
                        {
                            break;
                        }
                        mavMessage = null;
                    }
                }
                catch (AccessViolationException ex)
                {
                    // An access violation while parsing or raising the event is logged, and the
                    // loop moves on to the next frame.
                    DebugLog(nameof(NoticeMsgReceive), ex.Message, DebugLevel.FATAL);
                    continue;
                }
                catch (Exception e)
                {
                    // Any other error is logged, and the loop also continues.
                    DebugLog(nameof(NoticeMsgReceive), $"ERROR {e.ToString()}", DebugLevel.FATAL);
                }
            }
            DebugLog(nameof(NoticeMsgReceive), $"End", DebugLevel.INFO);
            // Adds 2 to m_StopFlags, the notice thread's share of the 6 or 7 total.
            Interlocked.Add(ref m_StopFlags, 2);
        }

        /// <summary>
        /// ドローンからの電文を使用可能な為に形成
        /// </summary>
        /// <returns>STX(OFFSET)から展開した応答電文</returns>
        private byte[] ParseTelegram()
        {
            // m_ReadLock makes the dequeue-or-wait loop exclusive, although every caller already
            // holds m_ProcLock. The result is one whole frame as queued by the reader thread, or
            // an empty array when the stop request ends the wait.
            lock (m_ReadLock)
            {
                byte[] returnValue = new byte[0];
                try
                {
                    // Polls every m_NoReceiveWaitTime, 10 ms, with no timeout of its own. Send and
                    // SendStop call it only after seeing a non-empty queue, so for them it
                    // normally returns at once.
                    while (!m_IsStopRequest)
                    {
                        // ドローンからの電文の対象がある場合は、指定したバイト長データを返却する
                        if (!m_TelegramQueue.IsEmpty)
                        {
                            if (m_TelegramQueue.TryDequeue(out returnValue))
                            {
                                break;
                            }
                        }
                        else
                        {
                            // 受信データがない場合は、0.01秒スリープ
                            Thread.Sleep(m_NoReceiveWaitTime);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure here marks the connection fatal, so every consumer loop stops; the
                    // exception is then rethrown.
                    m_Fatal = true;
                    throw e;
                }
                return returnValue;
            }
        }

        /// <summary>
        /// ドローンとの受信処理(別スレッドで実施)
        /// </summary>
        private void ReadDroneTelegram()
        {
            // Reads raw bytes from m_Socket, rebuilds complete MAVLink 2 frames and queues each
            // accepted one on m_TelegramQueue. A frame is 0xFD, the payload length, the incompat
            // flags, the rest of the 10-byte header, the payload and a 2-byte checksum, so its
            // size is payload + 12, plus 13 when the incompat byte is 1. Example: a 9-byte payload
            // gives 21 bytes, or 34 when signed.
            byte[] readBuff = new byte[READBUFF_LENGTH];
            // 280 bytes is the largest possible frame: 255 payload + 12 + 13. The size check below
            // therefore never rejects a frame whose length byte is valid.
            byte[] getBuff = new byte[280];
            int readBuffLen;
            int idx;
            // getBuffLen, payloadLen, headerLen, categoryLen and getBuff carry a frame split
            // across two reads from one pass to the next. getBuffLen is the number of bytes still
            // missing, or -1 when only 1 or 2 leading bytes were seen and the size is not yet
            // known; categoryLen records which of those two cases applies.
            int getBuffLen = 0;
            int payloadLen = 0;
            int headerLen = 0;
            int categoryLen = 0;
            DebugLog(nameof(ReadDroneTelegram), $"Start", DebugLevel.INFO);
            try
            {
                // Runs until the stop request. Receive is called only when Available is positive,
                // so the loop polls without blocking and without sleeping between checks.
                while (!m_IsStopRequest)
                {
                    // The buffer is cleared before each read because the 0xFD searches below scan
                    // all 1024 bytes. Otherwise bytes left over from a longer earlier read could
                    // be mistaken for a start marker.
                    if (m_Socket.Available > 0)
                    {
                        // ドローンからの電文受信
                        Array.Clear(readBuff, 0, readBuff.Length);
                        // m_SockLock keeps this Receive from overlapping a Send or SendTo from the
                        // request or heartbeat paths.
                        lock (m_SockLock)
                        {
                            readBuffLen = m_Socket.Receive(readBuff, readBuff.Length, SocketFlags.None);
                        }

                        if (readBuffLen >= 1)
                        {
                            // Until the first 0xFD is seen, everything before it is discarded.
                            // After that, m_FirstSTX stays set and each read is processed from
                            // offset 0, either continuing a split frame or starting a new one.
                            if (!m_FirstSTX)
                            {
                                // 0xFDを検索
                                idx = Array.IndexOf(readBuff, (byte)0xFD);
                                // 0xFDが見つかった場合は以降の電文形成を開始する
                                if (idx >= 0)
                                {
                                    m_FirstSTX = true;
                                }
                            }
                            else
                            {
                                idx = 0;
                            }

                            if (m_FirstSTX)
                            {
                                // ドローンからの電文形成
                                var nextIdx = idx;
                                // ループの開始位置はSTX発見位置から
                                for (int i = idx; i < readBuffLen; i = nextIdx)
                                {
                                    // A non-zero getBuffLen means the previous read ended inside a
                                    // frame, so the start of this read supplies its remainder.
                                    // Example: if the last read ended with 15 bytes of a 21-byte
                                    // frame, getBuffLen is 6 and readBuff[0..5] are copied to
                                    // getBuff[15..20].
                                    if (getBuffLen != 0)
                                    {
                                        // 取得したいメッセージ長が前パケットと次パケットに分割されているとき
                                        // メッセージ長＝（前パケットのペイロード長＋後パケットのヘッダ長＋後パケットのカテゴリ長＋後パケットのペイロード長）

                                        // ペイロードあり１パケット目の処理
                                        if (categoryLen != 0)
                                        {
                                            // ペイロード長とカテゴリ長からカテゴリ長が1byteか2byteかを判定して
                                            // 取得したいメッセージ長を算出する
                                            // 取得したいメッセージ長 = ペイロード長＋ヘッダ長＋カテゴリ＋ペイロード長－１パケット目に受信したバイト長 
                                            if (categoryLen == 1)
                                            {
                                                // Only the 0xFD byte arrived last time, so byte 0 of
                                                // this read is the payload length and byte 1 the
                                                // incompat flags. Example: payload 9 and flags 0
                                                // give 9 + 12 - 1 = 20 bytes still to copy.
                                                payloadLen = readBuff[0];
                                                headerLen = 12;
                                                if (readBuff[1] == 1)
                                                {
                                                    headerLen += 13;
                                                }
                                                getBuffLen = payloadLen + headerLen - 1;
                                            }
                                            else if (categoryLen == 2)
                                            {
                                                // 0xFD and the length byte arrived last time, so
                                                // payloadLen already holds the length and byte 0
                                                // here is the incompat flags. Example: payload 9 and
                                                // flags 1 give 9 + 25 - 2 = 32 bytes still to copy.
                                                headerLen = 12;
                                                if (readBuff[0] == 1)
                                                {
                                                    headerLen += 13;
                                                }
                                                getBuffLen = payloadLen + headerLen - 2;
                                            }
                                        }
                                        // ここは全ケース通過
                                        Array.Copy(readBuff, 0, getBuff, headerLen + payloadLen - getBuffLen, getBuffLen);

                                        // A completed frame is queued only if CheckSendMsgId
                                        // accepts its start marker and message ID. The copy queued
                                        // is exactly the frame size, because getBuff is reused for
                                        // the next frame.
                                        if (CheckSendMsgId(getBuff))
                                        {
                                            //取得したいメッセージ確定＝受信データ列としてキューへ追加
                                            byte[] temp = new byte[headerLen + payloadLen];
                                            Array.Copy(getBuff, temp, headerLen + payloadLen);
                                            m_TelegramQueue.Enqueue(temp);
                                        }

                                        // nextIdx starts at 0 for a continuation read, so here it
                                        // moves just past the completed frame, where the search
                                        // for the next 0xFD begins.
                                        nextIdx += getBuffLen;

                                        // パケット情報クリア
                                        getBuffLen = 0;
                                        // The split state is reset, so the next frame is handled
                                        // as a fresh start.
                                        categoryLen = 0;
                                        Array.Clear(getBuff, 0, getBuff.Length);
                                    }
                                    else
                                    {
                                        // 分割されていないパケットの場合
                                        if (idx == (readBuffLen - 1))
                                        {
                                            // １バイトだけ取得し、次のパケットがなかった場合はこの電文を破棄する
                                            payloadLen = -1;
                                            // Only the 0xFD fits in this read. payloadLen -1 and
                                            // categoryLen 1 steer the checks below into keeping
                                            // that one byte and waiting for the next read.
                                            categoryLen = 1;    //カテゴリ長１バイト
                                        }
                                        else if (idx == (readBuffLen - 2))
                                        {
                                            // 0xFD and the length byte are here but the incompat
                                            // flags are not, so headerLen cannot be fixed yet; two
                                            // bytes are kept for the next read.
                                            payloadLen = readBuff[idx + 1];
                                            categoryLen = 2;        //カテゴリ長２バイト
                                        }
                                        else if (idx < readBuffLen)
                                        {
                                            // At least three bytes are present, so the payload
                                            // length and incompat flags can be read directly and
                                            // the frame size is known.
                                            payloadLen = readBuff[idx + 1];

                                            headerLen = 12;
                                            // Only an incompat value of exactly 1 adds the 13-byte
                                            // signature; any other flag value is counted as
                                            // unsigned.
                                            if (readBuff[idx + 2] == 1)
                                            {
                                                headerLen += 13;
                                            }
                                            categoryLen = 0;    //個別対応
                                        }
                                        else
                                        {
                                            // 想定外なし
                                            categoryLen = 0;
                                            getBuffLen = 0;
                                            break;
                                        }
                                        // The frame is taken whole only if its size fits getBuff
                                        // and all its bytes are already in this read. Example:
                                        // 0xFD at idx 1000 of 1024 leaves 24 bytes. Payload 9
                                        // needs 21 and is copied; payload 30 needs 42 and is
                                        // split.
                                        if (categoryLen == 0 && payloadLen >= 0 && (payloadLen + headerLen) <= getBuff.Length
                                            && (readBuffLen - idx) >= (payloadLen + headerLen))
                                        {
                                            // 0xFD～ペイロード長分をコピー
                                            Array.Copy(readBuff, idx, getBuff, 0, payloadLen + headerLen);

                                            // A getBuffLen of 0 marks that nothing is pending
                                            // after a complete frame.
                                            getBuffLen = 0;
                                            // メッセージ確定＝受信データ列としてキューへ追加
                                            if (CheckSendMsgId(getBuff))
                                            {
                                                //取得したいメッセージ確定＝受信データ列としてキューへ追加
                                                byte[] temp = new byte[payloadLen + headerLen];
                                                Array.Copy(getBuff, temp, (payloadLen + headerLen));
                                                m_TelegramQueue.Enqueue(temp);
                                            }
                                            // nextIdx advances by the frame size; the next search
                                            // for 0xFD starts there.
                                            nextIdx += payloadLen + headerLen;
                                            Array.Clear(getBuff, 0, getBuff.Length);
                                        }
                                        else
                                        {
                                            // 受信バイト長が不足の場合、次の受信があるはずなので、取得できているバイト数だけコピーし次受信処理で引き継ぐ
                                            try
                                            { 
                                                // This is a split frame of known size. getBuffLen is
                                                // the count still missing, and the bytes up to the
                                                // end of the read are kept. Example: payload 30 at
                                                // idx 1000 of 1024 gives 42 - 24 = 18 missing and 24
                                                // bytes copied.
                                                if (categoryLen == 0)
                                                {
                                                    getBuffLen = payloadLen + headerLen - (readBuffLen - idx);
                                                    Array.Copy(readBuff, idx, getBuff, 0, payloadLen + headerLen - getBuffLen);
                                                }
                                                else if (categoryLen == 1)
                                                {
                                                    // The size is unknown here, so getBuffLen is -1;
                                                    // being non-zero, it sends the next read down the
                                                    // continuation path. One or two bytes are kept,
                                                    // according to categoryLen.
                                                    getBuffLen = -1;
                                                    Array.Copy(readBuff, idx, getBuff, 0, 1);
                                                }
                                                else
                                                {
                                                    getBuffLen = -1;
                                                    Array.Copy(readBuff, idx, getBuff, 0, 2);
                                                }
                                                // A split frame always ends this read's pass, since
                                                // it runs to the end of the buffer.
                                                break;
                                            }
                                            catch (Exception ex1)
                                            {
                                                // If a copy fails, the pending frame is dropped and
                                                // the state reset, so the next read starts over.
                                                DebugLog(nameof(ReadDroneTelegram), $"Array.Copy 例外発生：{ex1.Message}", DebugLevel.ERROR);
                                                Array.Clear(getBuff, 0, getBuff.Length);
                                                getBuffLen = 0;
                                                break;
                                            }
                                        }
                                    }
                                    // A nextIdx at or past readBuffLen means every byte of this
                                    // read has been consumed.
                                    if (nextIdx >= readBuffLen)
                                    {
                                        // バッファの終端まで確認したので次の検索をスキップする
                                        idx = -1;
                                    }
                                    else
                                    {
                                        // 次のクロック用のインデックスを作成
                                        idx = Array.IndexOf(readBuff, (byte)0xFD, nextIdx);
                                        // Bytes between the end of one frame and the next 0xFD are
                                        // passed over; the gap is only logged.
                                        if (nextIdx != idx)
                                        {
                                            DebugLog(nameof(ReadDroneTelegram), $"bufIdx[{nextIdx}] != idx[{idx}]", DebugLevel.DEBUG);
                                        }
                                    }
                                    // 見つからなかった場合は
                                    if (idx < 0)
                                    {
                                        // With no further 0xFD in this read, any trailing bytes
                                        // are dropped and the outer loop waits for more data.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the thread and only its message is logged. This includes the
                // one thrown when m_Socket is null or disposed during shutdown.
                DebugLog(nameof(ReadDroneTelegram), $"例外発生：{e.Message}", DebugLevel.FATAL);
            }
            DebugLog(nameof(ReadDroneTelegram), $"End", DebugLevel.INFO);
            // Adds 4 to m_StopFlags, the reader's share of the total that DisposeManagedObjects
            // waits for.
            Interlocked.Add(ref m_StopFlags, 4);
        }

        /// <summary>
        /// Accepts a frame only if it has more than 9 bytes, starts with 0xFD and carries a message
        /// ID listed in m_MsgIdList. Shorter input returns false without logging.
        /// </summary>
        private bool CheckSendMsgId(byte[] data)
        {
            bool isValid = false;

            if (data.Length > 9)
            {
                if (data[0] != 0xFD)
                {
                    return isValid;
                }

                // MAVLink 2 stores the 24-bit message ID little-endian in bytes 7 to 9. Example:
                // bytes 0x4D, 0x01, 0x00 give 0x00014D = 333.
                var msgID = (uint)data[9] * 0x1_0000 + (uint)data[8] * 0x100 + (uint)data[7];

                // Casting an undefined number to the enum still succeeds, so membership is decided
                // by Contains on the list filled in FinalConnect.
                if (m_MsgIdList.Contains((MAVLINK_MSG_ID)msgID))
                {
                    isValid = true;
                }
                else
                {
                    DebugLog(nameof(CheckSendMsgId), $"Irregual MsgId=[{msgID}]", DebugLevel.DEBUG);
                }
            }
            return isValid;
        }

        /// <summary>
        /// ドローンから通知されたメッセージを通知する
        /// </summary>
        /// <param name="msgId">メッセージID</param>
        /// <param name="receiveData">ドローンから受信した内容</param>
        [HandleProcessCorruptedStateExceptions]
        private void NoticeDroneMessage(int msgId, object receiveData)
        {
            // Turns one received message into a CaoManagedProvMessage and raises it through
            // FireOnMessage. It is called by the notice thread, and by Send and SendStop for
            // frames that are not the reply they await.
            CaoManagedProvMessage message = null;

            // Nothing is reported once a stop has been requested.
            if (m_IsStopRequest)
                return;

            // m_SmsgLock makes building and raising a message exclusive across all callers.
            lock (m_SmsgLock)
            {
                try
                {
                    // 通知対象は TLM_MSGS
                    switch (msgId)
                    {
                        // Only these seven message IDs are reported; every other ID is logged and
                        // dropped. Each builder returns the payload fields as an object array in a
                        // fixed order, wrapped with the ID and a name label.
                        case (int)MAVLINK_MSG_ID.HEARTBEAT:
                            //機体STATUS通知
                            DebugLog(nameof(NoticeDroneMessage), $"HEARTBEAT", DebugLevel.DEBUG);
                            message = CreateMessageHeartbeat(msgId, receiveData);
                            break;
                        case (int)MAVLINK_MSG_ID.BATTERY_STATUS:
                            // BATTERY_STATUS通知
                            DebugLog(nameof(NoticeDroneMessage), $"BATTERY_STATUS", DebugLevel.DEBUG);
                            message = CreateMessageBatteryStatus(msgId, receiveData);
                            break;
                        case (int)MAVLINK_MSG_ID.GPS_RAW_INT:
                            // GPS_RAW通知
                            DebugLog(nameof(NoticeDroneMessage), $"GPS_RAW_INT", DebugLevel.DEBUG);
                            message = CreateMessageGpsRawInt(msgId, receiveData);
                            break;
                        case (int)MAVLINK_MSG_ID.GLOBAL_POSITION_INT:
                            //GPS_POS通知
                            DebugLog(nameof(NoticeDroneMessage), $"GLOBAL_POSITION_INT", DebugLevel.DEBUG);
                            message = CreateMessageGlobalPositionInt(msgId, receiveData);
                            break;
                        case (int)MAVLINK_MSG_ID.EXTENDED_SYS_STATE:
                            //機体着陸状態
                            DebugLog(nameof(NoticeDroneMessage), $"EXTENDED_SYS_STATE", DebugLevel.DEBUG);
                            message = CreateMessageExtendedSysState(msgId, receiveData);
                            break;
                        case (int)MAVLINK_MSG_ID.MISSION_ITEM_REACHED:
                            //機体到着ミッション番号
                            DebugLog(nameof(NoticeDroneMessage), $"MISSION_ITEM_REACHED", DebugLevel.DEBUG);
                            message = CreateMessageMissionItemReached(msgId, receiveData);
                            break;
                        case (int)MAVLINK_MSG_ID.MISSION_CURRENT:
                            //機体実行中ミッション番号
                            DebugLog(nameof(NoticeDroneMessage), $"MISSION_CURRENT", DebugLevel.DEBUG);
                            message = CreateMessageMissionCurrent(msgId, receiveData);
                            break;
                        default:
                            // 未実装の場合、何もしない
                            DebugLog(nameof(NoticeDroneMessage), $"NONE", DebugLevel.DEBUG);
                            break;
                    }

                    // 通知
                    if (message != null)
                    {
                        try
                        {
                            // If raising the event throws, the message is disposed here. After a
                            // successful raise, this method does not dispose it.
                            FireOnMessage(message, 0);
                        }
                        catch (Exception)
                        {
                            // OnMessage ハンドラ処理未登録時は Disposeしてスルー
                            DebugLog(nameof(NoticeDroneMessage), $"OnMessage 送信エラー msgId=[{msgId}]", DebugLevel.DEBUG);
                            message.Dispose();
                            message = null;
                        }
                    }
                }
                catch (AccessViolationException ex)
                {
                    // Access violations are only logged; no event is raised for them.
                    DebugLog(nameof(NoticeDroneMessage), ex.Message, DebugLevel.FATAL);
                }
                catch (Exception e)
                {
                    // Other failures, such as an invalid cast of receiveData inside a builder,
                    // reach the client as a message with ID 999999 that holds the error text and
                    // the raw data.
                    DebugLog(nameof(NoticeDroneMessage), $"ERROR {e.ToString()}", DebugLevel.FATAL);
                    // 例外通知
                    object[] exceptionData = { e.Message, receiveData };
                    message = new CaoManagedProvMessage(999999, exceptionData, DateTime.Now, "例外通知");
                    FireOnMessage(message, 0);
                }
            }
        }

        /// <summary>
        /// Same send-and-wait cycle as Send, but it takes no m_ProcLock and matches no mission
        /// reply. Only a COMMAND_ACK whose command equals m_SendCommand ends the wait. Its caller
        /// holds m_ProcLock, as SendDoReposition does.
        /// </summary>
        private object[] SendStop(byte[] sendMsg, bool isSendOnly)
        {
            object[] returnValue = null;

            try
            {
                // Raised first, so the notice thread stops taking frames that may be the
                // acknowledgement.
                m_IsRequesting = true;
                DebugLog(nameof(SendStop), $"*** Send Start ***", DebugLevel.INFO);

                DateTime start;
                // 再送クロック
                DateTime resendStart;
                byte[] receiveMsg;

                // Three transmission attempts, 8 s apart, retried only on SocketException.
                for (int retryCount = 0; retryCount < m_SendRetryExecCount; retryCount++)
                {
                    try
                    {
                        lock (m_SockLock)
                        {
                            if (m_ConnMode == (int)ConnectMode.UDP_CLIENT)
                            {
                                DebugLog(nameof(SendStop), $"* UDP Send. retryCount→{retryCount}", DebugLevel.DEBUG);
                                //UDP送信
                                m_Socket.SendTo(sendMsg, m_Remote);
                            }
                            else if (m_ConnMode == (int)ConnectMode.TCP_CLIENT)
                            {
                                DebugLog(nameof(SendStop), $"* TCP Send. retryCount→{retryCount}", DebugLevel.DEBUG);
                                //TCP送信
                                m_Socket.Send(sendMsg);
                            }
                        }

                        break;
                    }
                    catch (SocketException exception)
                    {
                        if (retryCount == (m_SendRetryExecCount - 1))
                        {
                            // 送信リトライ上限超過の場合、エラーを返却
                            throw exception;
                        }
                        Thread.Sleep(m_SendRetryExecInterval);
                    }
                }
                // Sendのみ指示がある場合は、ここで処理終了
                if (isSendOnly)
                {
                    DebugLog(nameof(SendStop), $"-- Send Only --", DebugLevel.DEBUG);
                    return returnValue;
                }
                start = DateTime.Now;
                resendStart = DateTime.Now;
                receiveMsg = new byte[0];
                // ACKフラグ初期化
                m_AckReceiveFlag = false;
                int resendCount = 1;

                // The loop ends on the matching ACK, a stop request, m_Fatal, or a COMException
                // after 30 s.
                while (!m_IsStopRequest)
                {
                    // With nothing queued, only the timeout is checked.
                    if (m_TelegramQueue.Count == 0)
                    {
                        var execTime = (DateTime.Now - start);
                        if (execTime.TotalMilliseconds >= m_ReceiveTimeout)
                        {
                            // 応答受信タイムアウト
                            throw new COMException("SendStop受信タイムアウト : 受信データなし", unchecked((int)0x80000900));
                        }
                    }
                    else
                    {
                        // 直前に送信した確認応答がなく かつ、確認要求を送信した場合
                        if (m_AckReceiveFlag == false && m_SendMessage == MAVLINK_MSG_ID.COMMAND_LONG)
                        {
                            // 再送クロック発動時 && 最後の送信リトライでない場合
                            if ((DateTime.Now - resendStart).TotalMilliseconds >= m_AckTimeout)
                            {
                                // 再送パケットの作成
                                var resendMsg = CreateResendPacket();
                                // Resend rules match Send's: after 5 s without the ACK, the packet
                                // is rebuilt with the confirmation raised by one, at most 3 times.
                                try
                                {
                                    // 再送回数<=送信回数
                                    if (resendCount < (m_SendRetryExecCount + 1))
                                    {
                                        lock (m_SockLock)
                                        {
                                            if (m_ConnMode == (int)ConnectMode.UDP_CLIENT)
                                            {
                                                //UDP送信
                                                m_Socket.SendTo(resendMsg, m_Remote);
                                            }
                                            else if (m_ConnMode == (int)ConnectMode.TCP_CLIENT)
                                            {
                                                //TCP送信
                                                m_Socket.Send(resendMsg);
                                            }
                                            DebugLog(nameof(SendStop), $"COMMAND_LONG 再送. retryCount→{resendCount}", DebugLevel.DEBUG);

                                            ++resendCount;
                                            resendStart = DateTime.Now;
                                        }
                                    }
                                }
                                catch (SocketException ex)
                                {
                                    if (resendCount == m_SendRetryExecCount - 1)
                                    {
                                        // 送信リトライ上限超過の場合、エラーを返却
                                        throw ex;
                                    }
                                }
                            }
                        }
                        TimeSpan processTime = DateTime.Now - start;
                        if (processTime.TotalMilliseconds >= m_ReceiveTimeout)
                        {
                            // 応答受信タイムアウト
                            throw new COMException("SendStop受信タイムアウト : 受信データあり", unchecked((int)0x80000900));
                        }

                        // ドローンからの電文受信
                        receiveMsg = ParseTelegram();
                        // m_Fatal ends the wait with a null result.
                        if (m_Fatal == true)
                        {
                            break;
                        }

                        // パースしたメッセージを扱いやすい形式に変換
                        var mavMessage = new MAVLinkMessage(receiveMsg);
                        if (mavMessage.payloadlength <= 0)
                        {
                            DebugLog(nameof(SendStop), $"受信データ欠落あり。 メッセージID:{ mavMessage.msgid}", DebugLevel.DEBUG);
                            continue;
                        }
                        else
                        {
                            // 応答送信の確認
                            if ((uint)MAVLINK_MSG_ID.COMMAND_ACK == mavMessage.msgid)
                            {
                                // COMMAND_ACKメッセージの場合
                                mavlink_command_ack_t commandAck = (mavlink_command_ack_t)mavMessage.data;
                                // Only the ACK for this command ends the wait. Every other frame,
                                // other ACKs included, goes to NoticeDroneMessage.
                                if (m_SendCommand == commandAck.command)
                                {
                                    // 受信成功
                                    returnValue = CreateMessageCommandAck((int)mavMessage.msgid, mavMessage.data);
                                    m_AckReceiveFlag = true;
                                    break;
                                }
                            }

                            // 受信した電文で通知メッセージを扱う
                            NoticeDroneMessage((int)mavMessage.msgid, mavMessage.data);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Cleared on every exit, so the notice thread resumes.
                m_IsRequesting = false;
                m_AckReceiveFlag = false;
            }
            return returnValue;
        }

        /// <summary>
        /// COMMAND_ACKデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private object[] CreateMessageCommandAck(int msgid, object receiveData)
        {
            // Reply layout for a COMMAND_ACK: [0] message ID, [1] command, [2] result, [3]
            // progress, [4] result_param2, [5] target_system, [6] target_component.
            object[] returnValue = new object[7];

            try
            {
                // 処理判定
                mavlink_command_ack_t commandAckData = (mavlink_command_ack_t)receiveData;

                // 戻り値作成
                returnValue[0] = msgid;
                returnValue[1] = commandAckData.command;
                returnValue[2] = commandAckData.result;
                returnValue[3] = commandAckData.progress;
                returnValue[4] = commandAckData.result_param2;
                returnValue[5] = commandAckData.target_system;
                returnValue[6] = commandAckData.target_component;
                DebugLog(nameof(CreateMessageCommandAck), $"受信 : [0]." + returnValue[0]?.ToString()
                                                                 + " [1]." + returnValue[1]?.ToString()
                                                                 + " [2]." + returnValue[2]?.ToString()
                                                                 + " [3]." + returnValue[3]?.ToString()
                                                                 + " [4]." + returnValue[4]?.ToString()
                                                                 + " [5]." + returnValue[5]?.ToString()
                                                                 + " [6]." + returnValue[6]?.ToString(), DebugLevel.DEBUG);

            }
            catch (Exception ex)
            {
                // A receiveData of another struct type fails the cast; the error is logged and
                // rethrown to Send or SendStop.
                DebugLog(nameof(CreateMessageCommandAck), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Reply for MISSION_REQUEST_INT: [0] message ID, [1] target_system, [2] target_component,
        /// [3] seq of the requested item, [4] mission_type.
        /// </summary>
        private object[] CreateMessageMissionRequestInt(int msgid, object receiveData)
        {
            object[] returnValue = new object[5];

            try
            {
                mavlink_mission_request_int_t missionRequestInt = (mavlink_mission_request_int_t)receiveData;

                // 戻り値作成
                returnValue[0] = msgid;
                returnValue[1] = missionRequestInt.target_system;
                returnValue[2] = missionRequestInt.target_component;
                returnValue[3] = missionRequestInt.seq;
                returnValue[4] = missionRequestInt.mission_type;
                DebugLog(nameof(CreateMessageMissionRequestInt), $"受信 : [0]." + returnValue[0]?.ToString()
                                                                 + " [1]." + returnValue[1]?.ToString()
                                                                 + " [2]." + returnValue[2]?.ToString()
                                                                 + " [3]." + returnValue[3]?.ToString()
                                                                 + " [4]." + returnValue[4]?.ToString(), DebugLevel.DEBUG);

            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageMissionRequestInt), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Same five-element layout as CreateMessageMissionRequestInt, for the MISSION_REQUEST
        /// message. Element [0] tells the caller which of the two arrived.
        /// </summary>
        private object[] CreateMessageMissionRequest(int msgid, object receiveData)
        {
            object[] returnValue = new object[5];

            try
            {
                mavlink_mission_request_t missionRequest = (mavlink_mission_request_t)receiveData;

                // 戻り値作成
                returnValue[0] = msgid;
                returnValue[1] = missionRequest.target_system;
                returnValue[2] = missionRequest.target_component;
                returnValue[3] = missionRequest.seq;
                returnValue[4] = missionRequest.mission_type;
                DebugLog(nameof(CreateMessageMissionRequest), $"受信 : [0]." + returnValue[0]?.ToString()
                                                                 + " [1]." + returnValue[1]?.ToString()
                                                                 + " [2]." + returnValue[2]?.ToString()
                                                                 + " [3]." + returnValue[3]?.ToString()
                                                                 + " [4]." + returnValue[4]?.ToString(), DebugLevel.DEBUG);

            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageMissionRequest), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Reply for MISSION_ACK: [0] message ID, [1] target_system, [2] target_component, [3]
        /// type, [4] mission_type. The element count matches the request replies, so callers can
        /// index all three the same way.
        /// </summary>
        private object[] CreateMessageMissionAck(int msgid, object receiveData)
        {
            object[] returnValue = new object[5];

            try
            {
                mavlink_mission_ack_t missionAck = (mavlink_mission_ack_t)receiveData;

                // 戻り値作成
                returnValue[0] = msgid;
                returnValue[1] = missionAck.target_system;
                returnValue[2] = missionAck.target_component;
                returnValue[3] = missionAck.type;
                returnValue[4] = missionAck.mission_type;
                DebugLog(nameof(CreateMessageMissionAck), $"受信 : [0]." + returnValue[0]?.ToString()
                                                                 + " [1]." + returnValue[1]?.ToString()
                                                                 + " [2]." + returnValue[2]?.ToString()
                                                                 + " [3]." + returnValue[3]?.ToString()
                                                                 + " [4]." + returnValue[4]?.ToString(), DebugLevel.DEBUG);

            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageMissionAck), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }

            return returnValue;
        }

        /// <summary>
        /// HEARTBEATデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private CaoManagedProvMessage CreateMessageHeartbeat(int msgid, object receiveData)
        {
            // Wraps an incoming HEARTBEAT as a six-element array (custom_mode, type, autopilot,
            // base_mode, system_status, mavlink_version), stamped with the local receive time.
            CaoManagedProvMessage message = null;

            try
            {
                // 処理判定
                mavlink_heartbeat_t heartBeatData = (mavlink_heartbeat_t)receiveData;

                // 通知メッセージ作成
                // 戻り値作成
                object[] returnMessage = new object[6];
                returnMessage[0] = heartBeatData.custom_mode;
                returnMessage[1] = heartBeatData.type;
                returnMessage[2] = heartBeatData.autopilot;
                returnMessage[3] = heartBeatData.base_mode;
                returnMessage[4] = heartBeatData.system_status;
                returnMessage[5] = heartBeatData.mavlink_version;
                message = new CaoManagedProvMessage(msgid, returnMessage, DateTime.Now, "HEARTBEAT");
            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageHeartbeat), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }
            return message;
        }

        /// <summary>
        /// BATTERY_STATUSデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private CaoManagedProvMessage CreateMessageBatteryStatus(int msgid, object receiveData)
        {
            // BATTERY_STATUS becomes twelve elements. The voltages and voltages_ext fields each go
            // in as a single element, whatever their type.
            CaoManagedProvMessage message = null;

            try
            {
                // 処理判定
                mavlink_battery_status_t batteryStatusData = (mavlink_battery_status_t)receiveData;

                // 通知メッセージ作成
                // 戻り値作成
                object[] returnMessage = new object[12];
                returnMessage[0] = batteryStatusData.current_consumed;
                returnMessage[1] = batteryStatusData.energy_consumed;
                returnMessage[2] = batteryStatusData.temperature;
                returnMessage[3] = batteryStatusData.voltages;
                returnMessage[4] = batteryStatusData.current_battery;
                returnMessage[5] = batteryStatusData.id;
                returnMessage[6] = batteryStatusData.battery_function;
                returnMessage[7] = batteryStatusData.type;
                returnMessage[8] = batteryStatusData.battery_remaining;
                returnMessage[9] = batteryStatusData.time_remaining;
                returnMessage[10] = batteryStatusData.charge_state;
                returnMessage[11] = batteryStatusData.voltages_ext;
                message = new CaoManagedProvMessage(msgid, returnMessage, DateTime.Now, "BATTERY_STATUS");
            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageBatteryStatus), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }
            return message;
        }

        /// <summary>
        /// GPS_RAW_INTデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private CaoManagedProvMessage CreateMessageGpsRawInt(int msgid, object receiveData)
        {
            // GPS_RAW_INT becomes fifteen elements in field order. lat, lon and alt are passed as
            // the struct holds them, with no unit conversion.
            CaoManagedProvMessage message = null;

            try
            {
                // 処理判定
                mavlink_gps_raw_int_t gpsRaw = (mavlink_gps_raw_int_t)receiveData;

                // 通知メッセージ作成
                // 戻り値作成
                object[] returnMessage = new object[15];
                returnMessage[0] = gpsRaw.time_usec;
                returnMessage[1] = gpsRaw.lat;
                returnMessage[2] = gpsRaw.lon;
                returnMessage[3] = gpsRaw.alt;
                returnMessage[4] = gpsRaw.eph;
                returnMessage[5] = gpsRaw.epv;
                returnMessage[6] = gpsRaw.vel;
                returnMessage[7] = gpsRaw.cog;
                returnMessage[8] = gpsRaw.fix_type;
                returnMessage[9] = gpsRaw.satellites_visible;
                returnMessage[10] = gpsRaw.alt_ellipsoid;
                returnMessage[11] = gpsRaw.h_acc;
                returnMessage[12] = gpsRaw.v_acc;
                returnMessage[13] = gpsRaw.vel_acc;
                returnMessage[14] = gpsRaw.hdg_acc;
                message = new CaoManagedProvMessage(msgid, returnMessage, DateTime.Now, "GPS_RAW_INT");
            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageGpsRawInt), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }
            return message;
        }

        /// <summary>
        /// GLOBAL_POSITION_INTデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private CaoManagedProvMessage CreateMessageGlobalPositionInt(int msgid, object receiveData)
        {
            // GLOBAL_POSITION_INT becomes nine elements (time_boot_ms, lat, lon, alt,
            // relative_alt, vx, vy, vz, hdg), none converted.
            CaoManagedProvMessage message = null;

            try
            {
                // 処理判定
                mavlink_global_position_int_t gpsPos = (mavlink_global_position_int_t)receiveData;

                // 通知メッセージ作成
                // 戻り値作成
                object[] returnMessage = new object[9];
                returnMessage[0] = gpsPos.time_boot_ms;
                returnMessage[1] = gpsPos.lat;
                returnMessage[2] = gpsPos.lon;
                returnMessage[3] = gpsPos.alt;
                returnMessage[4] = gpsPos.relative_alt;
                returnMessage[5] = gpsPos.vx;
                returnMessage[6] = gpsPos.vy;
                returnMessage[7] = gpsPos.vz;
                returnMessage[8] = gpsPos.hdg;
                message = new CaoManagedProvMessage(msgid, returnMessage, DateTime.Now, "GLOBAL_POSITION_INT");
            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageGlobalPositionInt), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }
            return message;
        }

        /// <summary>
        /// EXTENDED_SYS_STATEデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private CaoManagedProvMessage CreateMessageExtendedSysState(int msgid, object receiveData)
        {
            // EXTENDED_SYS_STATE becomes two elements, vtol_state then landed_state.
            CaoManagedProvMessage message = null;

            try
            {
                // 処理判定
                mavlink_extended_sys_state_t exSysState = (mavlink_extended_sys_state_t)receiveData;

                // 通知メッセージ作成
                // 戻り値作成
                object[] returnMessage = new object[2];
                returnMessage[0] = exSysState.vtol_state;
                returnMessage[1] = exSysState.landed_state;
                message = new CaoManagedProvMessage(msgid, returnMessage, DateTime.Now, "EXTENDED_SYS_STATUS");
            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageExtendedSysState), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }
            return message;
        }

        /// <summary>
        /// MISSION_ITEM_REACHEDデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private CaoManagedProvMessage CreateMessageMissionItemReached(int msgid, object receiveData)
        {
            // MISSION_ITEM_REACHED is reduced to the sequence number of the item reached.
            CaoManagedProvMessage message = null;

            try
            {
                // 処理判定
                mavlink_mission_item_reached_t itemReached = (mavlink_mission_item_reached_t)receiveData;

                // 通知メッセージ作成
                // 戻り値作成
                object[] returnMessage = new object[1];
                returnMessage[0] = itemReached.seq;

                message = new CaoManagedProvMessage(msgid, returnMessage, DateTime.Now, "MISSION_ITEM_REACHED");
            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageMissionItemReached), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }
            return message;
        }

        /// <summary>
        /// MISSION_CURRENTデータ作成
        /// </summary>
        /// <param name="msgid">データ受信したメッセージID</param>
        /// <param name="receiveData">受信データ</param>
        /// <returns></returns>
        private CaoManagedProvMessage CreateMessageMissionCurrent(int msgid, object receiveData)
        {
            // Only the seq field of MISSION_CURRENT is forwarded.
            CaoManagedProvMessage message = null;

            try
            {
                // 処理判定
                mavlink_mission_current_t missionCurrent = (mavlink_mission_current_t)receiveData;

                // 通知メッセージ作成
                // 戻り値作成
                object[] returnMessage = new object[1];
                returnMessage[0] = missionCurrent.seq;

                message = new CaoManagedProvMessage(msgid, returnMessage, DateTime.Now, "MISSION_CURRENT");
            }
            catch (Exception ex)
            {
                DebugLog(nameof(CreateMessageMissionCurrent), $"ERROR {ex.ToString()}", DebugLevel.FATAL);
                throw ex;
            }
            return message;
        }

        /// <summary>
        /// 再送パケット作成
        /// </summary>
        private byte[] CreateResendPacket()
        {
            // バイトデータへ変換
            var parser = new MavlinkParse();
            // Each call raises m_Confirmation by one before building, so successive resends carry
            // 1, 2 and 3 after the first send's 0. Every other field is rebuilt from m_Param and
            // m_SendCommand, which must still hold the values of the command being resent.
            m_Confirmation++;
            var commandLong = new mavlink_command_long_t(m_Param[0],m_Param[1],m_Param[2],m_Param[3],m_Param[4],m_Param[5],m_Param[6],
                (ushort)m_SendCommand, m_TargetSystem, m_TargetComponent, m_Confirmation);

            return parser.GenerateMAVLinkPacket20(MAVLINK_MSG_ID.COMMAND_LONG, commandLong, false);
        }

        /// <summary>
        /// ログレベルに基づいてログ出力
        /// </summary>
        /// <param name="func">Function Name</param>
        /// <param name="msg">Debug Message</param>
        /// <param name="level">DebugLevel</param>
        private void DebugLog(string func, string msg, DebugLevel level = DebugLevel.DEBUG)
        {
            // Nothing is written unless the Debug option enabled file output in FinalConnect.
            // Levels below m_DebugLevel are then filtered out.
            if (!m_DebugOutputFile) return;
            if (level < (DebugLevel)m_DebugLevel) return;
            // m_FileLock serialises the appends, since every thread logs through this method.
            lock (this.m_FileLock)
            {
                string threadId = Thread.CurrentThread.ManagedThreadId.ToString();
                string label;
                switch (level)
                {
                    case DebugLevel.DEBUG: label = "DEBUG"; break;
                    case DebugLevel.INFO: label = "INFO"; break;
                    case DebugLevel.WARN: label = "WARN"; break;
                    case DebugLevel.ERROR: label = "ERROR"; break;
                    case DebugLevel.FATAL: label = "FATAL"; break;
                    default: label = "DEBUG"; break;
                }
                // Each line holds a millisecond timestamp, the level label, the calling function
                // and the managed thread ID, then the message.
                string log_str = $"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff")}\t{label}:\t{func} (Thread:{threadId}) / {msg}";
                string directoryfile = "C:\\" + "\\" + "Log";
                // The log directory is created on first use. Output goes to one file per day,
                // named with the yyyyMMdd date, and each line ends with CRLF.
                if (!System.IO.Directory.Exists(directoryfile))
                {
                    System.IO.Directory.CreateDirectory(directoryfile);
                }
                string dateFilePart = DateTime.Now.ToString("yyyyMMdd");
                System.IO.File.AppendAllText(directoryfile + "\\" + "DroneProv" + dateFilePart + ".log", log_str + "\r\n");
            }
        }
    }
}
