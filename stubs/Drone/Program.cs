// 代替の機体のコンソールプログラム: dotnet run --project stubs/Drone -- tcp|udp PORT
using Drone;
using System;
using System.Threading;

if (args.Length != 2 || (args[0] != "tcp" && args[0] != "udp"))
{
    Console.WriteLine("usage: tcp PORT | udp PORT");
    return 1;
}
int port = int.Parse(args[1]);
Vehicle vehicle = args[0] == "tcp" ? Vehicle.StartTcp(port) : Vehicle.StartUdp(port);
vehicle.Received += Console.WriteLine;
Console.WriteLine($"vehicle ({args[0]} {port}) started");
vehicle.Closed.Wait();
Console.WriteLine("connection closed");
return 0;
