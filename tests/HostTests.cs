/*
 * Plays the host's part in three ways. Registration is driven through the controller's attributed
 * COM register and unregister methods and checked with CreateInstance. A UDP session is opened to
 * a Drone.Vehicle. The debug log is read back from disk. FreeUdpPort is also used by RuleTests.
 */
using CaoProv.DorvaLin.MAVLink_CLIENT;
using Drone;
using ORiN2.ManagedCaoProvBase;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace CaoProv.Tests
{
    /// <summary>
    /// ホストの役割: 登録, UDP 接続, デバッグログ
    /// </summary>
    public class HostTests
    {
        /// <summary>regasm と同じく、属性の付いた静的メソッドを型を引数に呼ぶ</summary>
        private static void Regasm<T>() where T : Attribute
        {
            Type type = typeof(CaoManagedProvController);
            // Single throws unless exactly one static non-public method carries T. The controller
            // type is the only argument, as regasm passes it.
            type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(m => m.GetCustomAttribute<T>() != null).Invoke(null, new object[] { type });
        }

        /// <summary>空いている UDP ポート</summary>
        internal static int FreeUdpPort()
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Port 0 lets the OS choose a port. The socket is closed on return, so the port is
            // only known to be free at that moment.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        [Fact]
        public void Registration_CreatesTheControllerFromItsProgId_UntilUnregistered()
        {
            Regasm<ComRegisterFunctionAttribute>();
            // The ProgId table is static, so this registration outlives the test until the
            // unregister step below removes it.
            Assert.IsType<CaoManagedProvController>(CaoManagedProvControllerBase.CreateInstance("CaoProv.DorvaLin.MAVLink_CLIENT"));

            Regasm<ComUnregisterFunctionAttribute>();
            Assert.Throws<COMException>(() => CaoManagedProvControllerBase.CreateInstance("CaoProv.DorvaLin.MAVLink_CLIENT"));
        }

        [Fact]
        public void Udp_ConnectsToTheVehicleThatSends_AndIsAnswered()
        {
            int port = FreeUdpPort();
            // The vehicle starts first, because a UDP connect waits for a vehicle to send and
            // gives up after about 10 seconds.
            using var vehicle = Vehicle.StartUdp(port);
            // This session is not in a using block, so that its Dispose can be timed below.
            var session = new Session($"ConnMode=0,Port={port}");

            Assert.Equal("77,400,0,0,0,255,190", session.Execute("MAV_CMD_COMPONENT_ARM_DISARM", "1", "0"));
            // HEARTBEAT スレッドのない UDP でも、切断はスレッド終了待ちを打ち切らずに戻る
            DateTime start = DateTime.Now;
            session.Dispose();
            Assert.True((DateTime.Now - start).TotalSeconds < 10);
        }

        [Fact]
        public void DebugLog_WritesLinesOfTheLevelAndAbove()
        {
            string log = "C:\\\\Log\\DroneProv" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            // Deleting the day's log first leaves only the lines written by this one session.
            File.Delete(log);
            using var vehicle = Vehicle.StartTcp(0);
            // Connecting and disposing at once with Debug=1 is enough to write the FinalConnect
            // line.
            new Session(Session.Tcp(vehicle.Port) + ",Debug=1").Dispose();

            string text = File.ReadAllText(log);
            Assert.Contains("INFO:\tFinalConnect", text);
            // The absence of any DEBUG line shows that lines below the chosen level are left out.
            Assert.DoesNotContain("DEBUG:", text);
        }
    }
}
