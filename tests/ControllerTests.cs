/*
 * Checks the provider controller from outside. Over TCP it must write the exact ARM COMMAND_LONG
 * frame to a LoopbackPeer and turn the peer's COMMAND_ACK into its reply. Its variables and child
 * objects are checked on a controller that is never connected. The two hex constants are compared
 * byte for byte and are reused by RuleTests.
 */
using CaoProv.DorvaLin.MAVLink_CLIENT;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace CaoProv.Tests
{
    /// <summary>
    /// 接続・コマンド送信・変数・子オブジェクト
    /// </summary>
    public class ControllerTests
    {
        // 公開の MAVLink 2 実装で作った電文(255/190 の COMMAND_LONG と 1/1 の COMMAND_ACK)
        internal const string ArmCommandLong = "fd20000000ffbe4c00000000803f000000000000000000000000000000000000000000000000900101019e4e";
        internal const string ArmCommandAck = "fd0a00000501014d00009001000000000000ffbe5903";

        [Fact]
        public async Task ArmOverTcp_SendsTheCommandLongFrame_AndReturnsTheAck()
        {
            using var peer = new LoopbackPeer();
            using var session = new Session(Session.Tcp(peer.Port));
            // The session's Connect has already returned, because the listener's backlog completed
            // the TCP handshake. Only now does the peer start its HEARTBEAT and reader threads.
            peer.Accept();

            // Execute blocks until the ack arrives, so it runs on another task while this thread
            // waits for the frame and then answers it.
            var execute = Task.Run(() => session.Execute("MAV_CMD_COMPONENT_ARM_DISARM", "1", "0"));
            Assert.True(peer.WaitFor(Convert.FromHexString(ArmCommandLong), 10));
            peer.Write(Convert.FromHexString(ArmCommandAck));

            Assert.Equal("77,400,0,0,0,255,190", await execute);
        }

        [Fact]
        public void Variables_GiveTheMakerVersionAndQueueCount()
        {
            var controller = new CaoManagedProvController();

            // The names come back as a string array in exactly this order.
            Assert.Equal(new[] { "@MAKER", "@VERSION", "QUEUECNT" }, (string[])controller.get_VariableNames(""));
            Assert.Equal("DorvaLin", controller.AddVariable("@MAKER", "").Value);
            // @VERSION is the version of the provider's own assembly, as text.
            Assert.Equal(typeof(CaoManagedProvController).Assembly.GetName().Version.ToString(), controller.AddVariable("@VERSION", "").Value);
            // QUEUECNT reads the count of m_TelegramQueue, so enqueuing one empty telegram makes
            // it 1.
            controller.m_TelegramQueue.Enqueue(new byte[0]);
            Assert.Equal(1, controller.AddVariable("QUEUECNT", "").Value);
            // A name outside the list ends in a COMException, either from AddVariable or from
            // reading Value.
            Assert.Throws<COMException>(() => controller.AddVariable("UNKNOWN", "").Value);
        }

        [Fact]
        public void ChildObjects_AreTheProvidersOwnClasses()
        {
            var controller = new CaoManagedProvController();

            // Child objects are made from empty names and options without any connection, and each
            // must be the provider's own class.
            Assert.IsType<CaoManagedProvRobot>(controller.AddRobot("", ""));
            Assert.IsType<CaoManagedProvFile>(controller.AddFile("", ""));
            Assert.IsType<CaoManagedProvTask>(controller.AddTask("", ""));
            Assert.IsType<CaoManagedProvCommand>(controller.AddCommand("", ""));
            Assert.IsType<CaoManagedProvExtension>(controller.AddExtension("", ""));
        }
    }
}
