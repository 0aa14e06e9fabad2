namespace CaoProv.DorvaLin.MAVLink_CLIENT
{
    /// <summary>
    /// ドローンとの接続方式
    /// </summary>
    public enum ConnectMode
    {
        /// <summary>
        /// UDP
        /// </summary>
        UDP_CLIENT = 0,

        /// <summary>
        /// TCP クライアント
        /// </summary>
        TCP_CLIENT = 1,
    }
}
