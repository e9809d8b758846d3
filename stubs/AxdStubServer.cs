// STAND-IN: the AXD web server (a node program of the AX suite, AXD/node/node.exe) is not part of this repository.
// This small HttpListener server answers the calls AxdServer makes — the page with its pd-token, /api/health,
// /api/drain and /api/quit (POST, X-PD-Token) — so they can be run on 127.0.0.1. The tests start it on a port they pick.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AX.Stubs;

public sealed class AxdStubServer : IDisposable
{
    readonly HttpListener _listener = new();

    public AxdStubServer(int port)
    {
        Port = port;
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    public string Token { get; }

    /// <summary>Jobs under way — what /api/health reports.</summary>
    public int Busy { get; set; }

    /// <summary>Set by /api/drain: no new jobs are taken.</summary>
    public bool Draining { get; private set; }

    /// <summary>Set by /api/quit, after which the server stops.</summary>
    public bool Quit { get; private set; }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var (status, body, type) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
            if (Quit) { _listener.Stop(); return; }
        }
    }

    (int, string, string) Answer(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET" && path == "/")
            return (200, $"<!doctype html><html><head><meta name=\"pd-token\" content=\"{Token}\"><title>AXD</title></head><body></body></html>", "text/html");
        if (request.HttpMethod == "GET" && path == "/api/health")
            return (200, $"{{\"busy\":{Busy},\"draining\":{(Draining ? "true" : "false")}}}", "application/json");
        if (request.HttpMethod == "POST" && path is "/api/drain" or "/api/quit")
        {
            if (request.Headers["X-PD-Token"] != Token) return (403, "{\"error\":\"token\"}", "application/json");
            if (path == "/api/drain") Draining = true;
            else Quit = true;
            return (200, "{\"ok\":true}", "application/json");
        }
        return (404, "{\"error\":\"not found\"}", "application/json");
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
