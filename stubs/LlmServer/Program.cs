// Runs the stand-in LLM server (see LlmStandInServer) until Ctrl+C:
//   dotnet run --project stubs/LlmServer -- http://127.0.0.1:5055/
namespace LlmServer;

public static class Program
{
    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5055/";
        using var server = new LlmStandInServer(100, prefix.EndsWith('/') ? prefix : prefix + "/");
        server.Start();
        Console.WriteLine($"LLM stand-in on {server.BaseUrl} (gateway POST /polish, 100 requests per fingerprint; "
            + $"POST /chat/completions with key {LlmStandInServer.ApiKey}). Ctrl+C stops it.");

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
