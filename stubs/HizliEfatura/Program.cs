// Stand-in for the Hızlı e-Fatura web service (REST), which cannot be reached here.
// Usage: dotnet run --project stubs/HizliEfatura -- [--port 5090] [--data file.json]
using HizliEfatura;

var port = 5090;
string? data = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") data = File.ReadAllText(args[i + 1]);
}
var standIn = new HizliStandIn();
Console.WriteLine("listening on " + standIn.Start(port, data));
await standIn.WaitForShutdownAsync();
