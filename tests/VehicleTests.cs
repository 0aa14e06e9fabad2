/*
 * Runs the provider against a Drone.Vehicle over TCP. Each command must come back with its own
 * ack, and a two-item mission must be taken item by item and acknowledged. Notifications must
 * reflect arming and takeoff, and DISCONNECT must close the link. Vehicle.StartTcp(0) listens on a
 * port the OS picks, which is read back through Vehicle.Port.
 */
using Drone;
using System;
using Xunit;

namespace CaoProv.Tests
{
    /// <summary>
    /// 代替の機体を相手にした各コマンドと通知
    /// </summary>
    public class VehicleTests
    {
        [Fact]
        public void Commands_ReturnTheAckOfTheirOwnCommand()
        {
            using var vehicle = Vehicle.StartTcp(0);
            using var session = new Session(Session.Tcp(vehicle.Port));

            // Only the second field of each ack changes, which shows that each reply belongs to
            // the command just sent.
            Assert.Equal("77,400,0,0,0,255,190", session.Execute("MAV_CMD_COMPONENT_ARM_DISARM", "1", "0"));
            Assert.Equal("77,22,0,0,0,255,190", session.Execute("MAV_CMD_NAV_TAKEOFF", "0", "0", "", "", "10"));
            Assert.Equal("77,176,0,0,0,255,190", session.Execute("SET_MODE", "1", "4"));
            // SendStop は通知スレッドと受信を取り合うため 5 秒後の再送で応答を得ることがある
            Assert.Equal("77,192,0,0,0,255,190", session.Execute("MAV_CMD_DO_REPOSITION", "-1", "1", "", "35.6", "139.3", "15"));
            Assert.Equal("77,178,0,0,0,255,190", session.Execute("MAV_CMD_DO_CHANGE_SPEED", "1", "5", "-1", "0"));
            Assert.Equal("77,21,0,0,0,255,190", session.Execute("MAV_CMD_NAV_LAND", "0", "0", "0", "", "", "0"));
        }

        [Fact]
        public void Mission_RequestsEachItem_AcksTheLast_AndReportsProgress()
        {
            using var vehicle = Vehicle.StartTcp(0);
            using var session = new Session(Session.Tcp(vehicle.Port));

            // A reply starting 51 asks for an item by its index in the fourth field. The count of
            // 2 gets a request for item 0, item 0 gets a request for item 1, and the last item
            // gets the ack starting 47.
            Assert.Equal("51,255,190,0,0", session.Execute("MISSION_COUNT", "2", "0"));
            Assert.Equal("51,255,190,1,0", session.Execute("MISSION_ITEM_INT", "0", "6", "16", "0", "1", "0", "0", "0", "0", "0", "355000000", "1392500000", "20"));
            Assert.Equal("47,255,190,0,0", session.Execute("MISSION_ITEM_INT", "1", "6", "178", "0", "1", "0", "1", "3", "-1", "0"));
            // Once the mission runs, the vehicle reports reaching item 1 and making it the current
            // item.
            Assert.True(session.Received("MISSION_ITEM_REACHED", value => Session.Text(value) == "1"));
            Assert.True(session.Received("MISSION_CURRENT", value => Session.Text(value) == "1"));

            // A count of 0 is acknowledged at once, with no items asked for.
            Assert.Equal("47,255,190,0,0", session.Execute("MISSION_COUNT", "0", "0"));
        }

        [Fact]
        public void Notifications_CarryTheVehiclesState()
        {
            using var vehicle = Vehicle.StartTcp(0);
            using var session = new Session(Session.Tcp(vehicle.Port));
            session.Execute("MAV_CMD_COMPONENT_ARM_DISARM", "1", "0");
            // A takeoff at 35.5, 139.25 to 10 shows up below as 355000000, 1392500000 and 10000:
            // degrees times 10^7 and the altitude times 1000.
            session.Execute("MAV_CMD_NAV_TAKEOFF", "0", "0", "35.5", "139.25", "10");

            Assert.True(session.Received("HEARTBEAT", value => (Convert.ToInt32(value[3]) & 128) != 0));
            Assert.True(session.Received("GLOBAL_POSITION_INT", value => $"{value[1]},{value[2]},{value[3]}" == "355000000,1392500000,10000"));
            Assert.True(session.Received("GPS_RAW_INT", value => $"{value[1]},{value[2]},{value[3]}" == "355000000,1392500000,10000"));
            Assert.True(session.Received("EXTENDED_SYS_STATUS", value => Session.Text(value) == "0,2"));
            Assert.True(session.Received("BATTERY_STATUS", value => Convert.ToInt32(value[8]) > 0));
        }

        [Fact]
        public void Disconnect_ClosesTheConnection()
        {
            using var vehicle = Vehicle.StartTcp(0);
            using var session = new Session(Session.Tcp(vehicle.Port));

            Assert.Equal("DISCONNECT", session.Execute("DISCONNECT"));
            // Closed must complete within 5 seconds of the DISCONNECT reply.
            Assert.True(vehicle.Closed.Wait(5000));
        }
    }
}
