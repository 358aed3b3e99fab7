// Stand-in LLM server, a tool for tests and local runs, not part of the program. On loopback it
// plays the hosted polishing gateway (POST /polish, with a per-fingerprint quota) and an
// OpenAI-compatible chat API (POST /chat/completions, Bearer key, streaming as the client asks).
// There is no language model: each reply is the input text with its whitespace tidied and
// sentence-final punctuation added when missing.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LlmServer;

public sealed class LlmStandInServer : IDisposable
{
    /// <summary>The only key /chat/completions accepts.</summary>
    public const string ApiKey = "sk-stand-in";

    private readonly HttpListener _listener = new();
    private readonly int _quota;
    private readonly Dictionary<string, int> _used = new();
    private readonly List<string> _fingerprints = new();

    /// <param name="quota">Gateway requests allowed per fingerprint.</param>
    /// <param name="prefix">Listening prefix such as "http://127.0.0.1:5055/"; a free loopback port when null.</param>
    public LlmStandInServer(int quota, string? prefix = null)
    {
        _quota = quota;
        _listener.Prefixes.Add(prefix ?? $"http://127.0.0.1:{FreePort()}/");
    }

    /// <summary>Base URL without trailing slash, for GatewayEndpoint or the BYOK endpoint.</summary>
    public string BaseUrl => _listener.Prefixes.First().TrimEnd('/');

    public int RequestCount { get; private set; }
    public IReadOnlyList<string> Fingerprints => _fingerprints;
    public string LastRequestBody { get; private set; } = "";

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return; // stopped
            }

            try
            {
                await HandleAsync(context);
            }
            catch (Exception)
            {
                context.Response.Abort(); // request without the expected fields, or client gone
            }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            LastRequestBody = await reader.ReadToEndAsync();
        RequestCount++;

        JsonElement body;
        try
        {
            body = JsonDocument.Parse(LastRequestBody).RootElement;
        }
        catch (JsonException)
        {
            await ReplyAsync(context.Response, 400, new { error = "malformed JSON" });
            return;
        }

        var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/polish"))
            await PolishAsync(context.Response, body);
        else if (path.EndsWith("/chat/completions"))
            await ChatAsync(context, body);
        else
            await ReplyAsync(context.Response, 404, new { error = "not found" });
    }

    private Task PolishAsync(HttpListenerResponse response, JsonElement body)
    {
        var text = body.TryGetProperty("text", out var t) ? t.GetString() : null;
        var fingerprint = body.TryGetProperty("fingerprint", out var f) ? f.GetString() ?? "" : "";
        _fingerprints.Add(fingerprint);

        if (string.IsNullOrWhiteSpace(text))
            return ReplyAsync(response, 400, new { error = "text is empty" });
        var used = _used.GetValueOrDefault(fingerprint);
        if (used >= _quota)
            return ReplyAsync(response, 429, new { error = "quota exhausted" });
        _used[fingerprint] = ++used;
        return ReplyAsync(response, 200, new { result = Tidy(text), remaining = _quota - used });
    }

    private async Task ChatAsync(HttpListenerContext context, JsonElement body)
    {
        var response = context.Response;
        if (context.Request.Headers["Authorization"] != "Bearer " + ApiKey)
        {
            await ReplyAsync(response, 401, new { error = new { message = "invalid api key" } });
            return;
        }

        var user = body.GetProperty("messages").EnumerateArray()
            .Last(m => m.GetProperty("role").GetString() == "user").GetProperty("content").GetString() ?? "";
        var reply = Tidy(user);

        if (!(body.TryGetProperty("stream", out var stream) && stream.ValueKind == JsonValueKind.True))
        {
            await ReplyAsync(response, 200, new
            {
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } }
            });
            return;
        }

        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        foreach (var piece in reply.Chunk(4))
        {
            var chunk = new { choices = new[] { new { index = 0, delta = new { content = new string(piece) } } } };
            await WriteAsync(response, "data: " + JsonSerializer.Serialize(chunk) + "\n\n");
        }
        await WriteAsync(response, "data: [DONE]\n\n");
        response.Close();
    }

    /// <summary>Whitespace runs become one space; "." (or "。" after CJK text) is added when no sentence-final mark ends it.</summary>
    private static string Tidy(string text)
    {
        var tidy = Regex.Replace(text.Trim(), @"\s+", " ");
        if (tidy.Length == 0 || ".!?。！？…".Contains(tidy[^1]))
            return tidy;
        return tidy + (tidy[^1] >= '\u2E80' ? "。" : ".");
    }

    private static async Task ReplyAsync(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private static async Task WriteAsync(HttpListenerResponse response, string text)
    {
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
        await response.OutputStream.FlushAsync();
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
