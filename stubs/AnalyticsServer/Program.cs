// Stand-in for the analytics server: listens on the loopback address and port given on its command
// line (dotnet run -- 127.0.0.1 8106), takes the JSON batches that the analytics SDK POSTs and
// prints each record it receives.
using System.Net;
using System.Text.Json;

if (args.Length < 2 || !IPAddress.TryParse(args[0], out var address) || !IPAddress.IsLoopback(address) || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: AnalyticsServer <loopback address> <port>");
    return 2;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://{args[0]}:{port}/");
listener.Start();
Console.WriteLine($"analytics server listening on http://{args[0]}:{port}/");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        using var reader = new StreamReader(context.Request.InputStream);
        var records = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement;
        Console.WriteLine($"batch of {records.GetArrayLength()} record(s):");
        foreach (var record in records.EnumerateArray())
        {
            Console.WriteLine("  " + record.GetRawText());
        }
        context.Response.StatusCode = 200;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
        Console.WriteLine($"bad batch: {ex.Message}");
        context.Response.StatusCode = 400;
    }
    context.Response.Close();
}
