// The stand-in for the app's own server and its conversion service, on 127.0.0.1 (see
// StubServer.cs). Usage: dotnet run --project stubs/Server [-- PORT]   (default 5080)
using FormatConvert.StubServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
await using var server = await StubServer.StartAsync(port, Console.Out);
Console.WriteLine($"stand-in server on {server.BaseUrl}");
Console.WriteLine($"MainUrl {server.MainUrl}");
Console.WriteLine($"ToolUrl {server.ToolUrl}");
await server.WaitForShutdownAsync();
