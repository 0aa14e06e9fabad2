/*
 * Checks the controller's rules at the edges: missing or unknown Connect options, the UDP connect
 * timeout and its refusal of a MAVLink 1 frame, and Execute errors that leave the link usable. It
 * also covers resending an unanswered COMMAND_LONG, disconnecting after a reset, and rebuilding
 * frames that arrive split or joined. TCP tests use LoopbackPeer where they must control the bytes
 * and Drone.Vehicle otherwise. UDP ports come from HostTests.FreeUdpPort.
 */
using CaoProv.DorvaLin.MAVLink_CLIENT;
using Drone;
using MAVLink;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CaoProv.Tests
{
    /// <summary>
    /// 接続オプション, Execute のエラー, 再送, 受信電文の組み立て
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Connect_WithoutARequiredOptionOrWithAnUnknownMode_Throws()
        {
            // Each option lacks something: ConnMode is missing, TCP has no IP, TCP has no Port, or
            // the mode is an unknown 2. A fresh controller must refuse each one with a
            // COMException.
            foreach (string option in new[] { "Port=5760", "ConnMode=1,Port=5760", "ConnMode=1,IP=127.0.0.1", "ConnMode=2,Port=5760" })
            {
                Assert.Throws<COMException>(() => new CaoManagedProvController().Connect("", option));
            }
        }

        [Fact]
        public void UdpConnect_WithNoVehicleSending_TimesOutAfter10Seconds()
        {
            DateTime start = DateTime.Now;
            Assert.Throws<COMException>(() => new CaoManagedProvController().Connect("", $"ConnMode=0,Port={HostTests.FreeUdpPort()}"));
            // Using 9.9 rather than 10 leaves room for clock granularity, while still showing the
            // wait was not cut short.
            Assert.True((DateTime.Now - start).TotalSeconds >= 9.9);
        }

        [Fact]
        public async Task UdpConnect_RefusesAMavlink1FirstFrame()
        {
            int port = HostTests.FreeUdpPort();
            using var sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // MAVLink 1 の HEARTBEAT(STX 0xFE)
            byte[] frame = { 0xFE, 9, 0, 1, 1, 0, 0, 0, 0, 0, 2, 0, 0x81, 4, 3, 0, 0 };
            DateTime start = DateTime.Now;
            // Connect runs on a task while this thread resends the frame every 200 ms until it
            // ends, so the frame arrives whenever the controller starts listening.
            var connect = Task.Run(() => new CaoManagedProvController().Connect("", $"ConnMode=0,Port={port}"));
            while (!connect.IsCompleted)
            {
                sender.SendTo(frame, new IPEndPoint(IPAddress.Loopback, port));
                Thread.Sleep(200);
            }

            await Assert.ThrowsAsync<COMException>(() => connect);
            // Finishing in under 5 seconds shows the connect was refused because of the frame, not
            // after the 10-second timeout.
            Assert.True((DateTime.Now - start).TotalSeconds < 5);
        }

        [Fact]
        public void Execute_Errors_ThrowTheControllersMessage_AndTheConnectionGoesOn()
        {
            using var vehicle = Vehicle.StartTcp(0);
            using var session = new Session(Session.Tcp(vehicle.Port));

            Assert.Equal("Unknown Message", Assert.Throws<COMException>(() => session.Execute("MAV_CMD_UNKNOWN")).Message);
            // Here Execute gets a single string instead of a string array, which is the format
            // error. The next two calls pass the right shape with bad values.
            Assert.Equal("入力されたパラメータの書式が不正です", Assert.Throws<COMException>(() => session.Controller.Execute("MAV_CMD_NAV_TAKEOFF", "0")).Message);
            Assert.Equal("パラメータが不正です", Assert.Throws<COMException>(() => session.Execute("MAV_CMD_NAV_TAKEOFF", "x", "0", "", "", "10")).Message);
            Assert.Equal("パラメータが不正です", Assert.Throws<COMException>(() => session.Execute("MISSION_ITEM_INT", "0", "6", "21", "0", "1", "0", "0", "0", "0", "0")).Message);
            // After these errors the same connection must still answer an ARM command.
            Assert.Equal("77,400,0,0,0,255,190", session.Execute("MAV_CMD_COMPONENT_ARM_DISARM", "1", "0"));
        }

        [Fact]
        public async Task CommandLong_WithNoAck_IsResentAfter5SecondsWithTheNextConfirmation()
        {
            using var peer = new LoopbackPeer();
            using var session = new Session(Session.Tcp(peer.Port));
            peer.Accept();
            // The expected resend is the same ARM COMMAND_LONG to 1/1 but with the confirmation
            // field at 1, built by a fresh parser with its default sender.
            byte[] resent = new MavlinkParse().GenerateMAVLinkPacket20(MAVLINK_MSG_ID.COMMAND_LONG, new mavlink_command_long_t(1, 0, 0, 0, 0, 0, 0, 400, 1, 1, 1), false);

            var execute = Task.Run(() => session.Execute("MAV_CMD_COMPONENT_ARM_DISARM", "1", "0"));
            Assert.True(peer.WaitFor(Convert.FromHexString(ControllerTests.ArmCommandLong), 10));
            DateTime first = DateTime.Now;
            Assert.True(peer.WaitFor(resent, 10));
            // The window brackets the 5-second resend, with slack for the 50 ms polling and thread
            // scheduling.
            Assert.InRange((DateTime.Now - first).TotalSeconds, 4.5, 7);
            peer.Write(Convert.FromHexString(ControllerTests.ArmCommandAck));

            Assert.Equal("77,400,0,0,0,255,190", await execute);
        }

        [Fact]
        public void Disconnect_AfterTheVehicleResetTheConnection_ReturnsOnceTheFailedHeartbeatGivesUp()
        {
            using var peer = new LoopbackPeer();
            // This session is not in a using block, because the test times Dispose itself.
            var session = new Session(Session.Tcp(peer.Port));
            peer.Accept();
            // A received HEARTBEAT shows the connection is up before the peer resets it.
            Assert.True(session.Received("HEARTBEAT", value => true));
            // LoopbackPeer closes with linger 0, so the controller sees a reset rather than a
            // normal close.
            peer.Dispose();
            Thread.Sleep(3000);

            // HEARTBEAT の送信は 8 秒おきに 3 回失敗してから諦める(プロセスは落ちない)
            DateTime start = DateTime.Now;
            // Disconnect waits for the heartbeat thread, so its duration measures how long the
            // failing sends take to give up.
            session.Dispose();
            Assert.InRange((DateTime.Now - start).TotalSeconds, 15, 25);
        }

        [Fact]
        public void Receive_RebuildsSplitAndJoinedFrames_AndDropsUnknownIds()
        {
            using var peer = new LoopbackPeer();
            using var session = new Session(Session.Tcp(peer.Port));
            peer.Accept();
            // Only custom_mode changes between these frames, so each one can be told apart in the
            // notifications.
            byte[] Heartbeat(uint customMode) => peer.Frame(MAVLINK_MSG_ID.HEARTBEAT, new mavlink_heartbeat_t(customMode, 2, 0, 81, 4, 3));

            // STX のみ / 先頭 2 バイト / ペイロードの途中 で分割
            byte[] first = Heartbeat(101), second = Heartbeat(102), third = Heartbeat(103);
            // Each Write sends its parts 0.3 s apart, so the controller receives every frame in
            // pieces.
            peer.Write(first[..1], first[1..]);
            peer.Write(second[..2], second[2..]);
            peer.Write(third[..14], third[14..]);
            // 1 回の書き込みに 3 フレーム(中央は知らない ID 1)
            byte[] unknown = Heartbeat(104);
            // In a MAVLink 2 header, byte 7 is the low byte of the message id, so the HEARTBEAT id
            // 0 becomes 1.
            unknown[7] = 1;
            peer.Write(Heartbeat(105).Concat(unknown).Concat(Heartbeat(106)).ToArray());

            // Received drops every message it passes over, so these checks also require the
            // notifications to arrive in this order. 104 is not checked, but 106, which follows
            // the unknown frame in the same write, must still come through.
            foreach (uint customMode in new uint[] { 101, 102, 103, 105, 106 })
            {
                Assert.True(session.Received("HEARTBEAT", value => Session.Text(value) == $"{customMode},2,0,81,4,3"), customMode.ToString());
            }
        }
    }
}
