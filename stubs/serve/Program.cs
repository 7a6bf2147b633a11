// Runs the stand-in for the AI companies' servers until Ctrl+C:
//   dotnet run --project stubs/serve -- [--port 5199] KEY [KEY ...]
// It accepts only the keys given, for every company, and prints the ZENRILIO_API_BASE value to start the app with.
using Stubs.Server;

int port = 5199;
var keys = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[++i], out var p)) port = p;
    else keys.Add(args[i]);
}
if (keys.Count == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/serve -- [--port 5199] KEY [KEY ...]");
    return 2;
}

using var server = new AiServer(keys, port);
Console.WriteLine($"ZENRILIO_API_BASE={server.BaseUrl}");
Console.WriteLine($"Serving the stand-in AI APIs with {keys.Count} key(s); Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
