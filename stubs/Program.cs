// Stand-in for the weather service and the update server, which can't be reached here.
// Usage: dotnet run --project stubs -- [port] [release folder]
using DutyIsland.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new StubServer(port, args.Length > 1 ? Path.GetFullPath(args[1]) : null);
server.Start();
Console.WriteLine($"天气：DUTYISLAND_WEATHER_URL={server.BaseUrl}weather/");
Console.WriteLine($"更新：DUTYISLAND_UPDATE_URL={server.BaseUrl}update/latest.json");
await Task.Delay(Timeout.Infinite);
