// MAVLink C# ライブラリの代替(どのレジストリにもないため): 受信した MAVLink 2 フレームの解析。
// 公開の MAVLink 2 プロトコルによる。
using System;
using System.Runtime.InteropServices;

namespace MAVLink
{
    /// <summary>
    /// 受信フレーム(STX から)の解析結果
    /// </summary>
    public class MAVLinkMessage
    {
        /// <summary>メッセージ ID</summary>
        public uint msgid;

        /// <summary>ペイロード長</summary>
        public byte payloadlength;

        /// <summary>解析したメッセージ構造体(未知の ID は null)</summary>
        public object data;

        /// <summary>
        /// コンストラクタ: 省かれたペイロード末尾は 0 で補い、知らない後続バイトは無視する
        /// </summary>
        /// <param name="buffer">STX から始まるフレーム</param>
        public MAVLinkMessage(byte[] buffer)
        {
            payloadlength = buffer[1];
            msgid = (uint)(buffer[7] | buffer[8] << 8 | buffer[9] << 16);
            if (!MavlinkParse.Messages.TryGetValue(msgid, out var info))
            {
                return;
            }

            int size = Marshal.SizeOf(info.Type);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(new byte[size], 0, ptr, size);
                Marshal.Copy(buffer, 10, ptr, Math.Min(size, (int)payloadlength));
                data = Marshal.PtrToStructure(ptr, info.Type);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
