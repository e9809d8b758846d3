// STAND-IN: the problem-report receiver is a server of the AX suite's makers that cannot be had here.
// This small HttpListener server takes what ProblemReports.SendAsync posts: it keeps each report it accepts,
// answers {"id": receipt} and refuses what it cannot take (not JSON, no kind/tool/fingerprint, too large) with a 4xx
// and {"error": why}. The tests start it on 127.0.0.1 with a port they pick and point ProblemReports.Endpoint at it.
using System.Net;
using System.Text;
using System.Text.Json;

namespace AX.Stubs;

public sealed class ReportReceiverStub : IDisposable
{
    const int MaxBytes = 512 * 1024;
    static readonly string[] Kinds = ["crash", "error", "feedback"];
    readonly HttpListener _listener = new();
    readonly List<JsonElement> _received = [];
    int _next;

    public ReportReceiverStub(int port)
    {
        Address = new Uri($"http://127.0.0.1:{port}/reports");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri Address { get; }

    public IReadOnlyList<JsonElement> Received { get { lock (_received) return _received.ToList(); } }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var (status, body) = await AnswerAsync(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    async Task<(int, string)> AnswerAsync(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != Address.AbsolutePath) return (404, Error("not found"));
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes) return (413, Error("report too large"));
        JsonElement report;
        try { report = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return (400, Error("not json")); }
        if (report.ValueKind != JsonValueKind.Object
            || !report.TryGetProperty("Kind", out var kind) || !Kinds.Contains(kind.GetString())
            || !report.TryGetProperty("Tool", out var tool) || string.IsNullOrEmpty(tool.GetString())
            || !report.TryGetProperty("Fingerprint", out var fingerprint) || string.IsNullOrEmpty(fingerprint.GetString()))
            return (422, Error("not a report"));
        string id;
        lock (_received)
        {
            _received.Add(report);
            id = $"R{++_next:D6}";
        }
        return (201, JsonSerializer.Serialize(new { id }));
    }

    static string Error(string why) => JsonSerializer.Serialize(new { error = why });

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
