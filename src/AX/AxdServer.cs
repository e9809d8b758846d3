using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AX;

/// <summary>Talks to the local AXD server and its window: closes the window on uninstall, asks the server to quit
/// or drain, and reads how busy it is.</summary>
internal static class AxdServer
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string className, string? windowName);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);
    private const int WmClose = 0x0010;

    /// <summary>
    /// PD_PORT wins, then the server.port file, then 5179; a value outside 1–65535 is ignored at
    /// each step.
    /// </summary>
    private static int Port
    {
        get
        {
            if (int.TryParse(Environment.GetEnvironmentVariable("PD_PORT"), out var env) && env is > 0 and < 65536) return env;
            try
            {
                var file = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AX", "AXD", "server.port")).Trim();
                if (int.TryParse(file, out var port) && port is > 0 and < 65536) return port;
            }
            catch (Exception) { /* missing or unreadable port file — default applies */ }
            return 5179;
        }
    }

    /// <summary>Stops the server normally, freeing its port and folder. Runs synchronously so the caller
    /// may delete the folder immediately after.</summary>
    public static void Quit()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        // Connection failures and timeouts are not caught here and reach the caller.
        var page = http.GetStringAsync($"http://127.0.0.1:{Port}/").GetAwaiter().GetResult();
        // Empty when the page has no token meta tag; the header is then left off.
        var token = Regex.Match(page, "<meta name=\"pd-token\" content=\"([0-9a-fA-F]+)\"").Groups[1].Value;
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{Port}/api/quit");
        if (token.Length > 0) request.Headers.Add("X-PD-Token", token);
        // Send is synchronous, so the request has completed when this returns.
        using var response = http.Send(request);
    }

    /// <summary>Asks the running server to drain, sending the page's token when it has one. Runs synchronously.</summary>
    public static void Drain()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var page = http.GetStringAsync($"http://127.0.0.1:{Port}/").GetAwaiter().GetResult();
        var token = Regex.Match(page, "<meta name=\"pd-token\" content=\"([0-9a-fA-F]+)\"").Groups[1].Value;
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{Port}/api/drain");
        if (token.Length > 0) request.Headers.Add("X-PD-Token", token);
        using var response = http.Send(request);
    }

    /// <summary>Busy count of the running server; 0 when none is running (an old install with no /api/health counts as idle too).</summary>
    public static async Task<int> BusyAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var doc = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{Port}/api/health"));
            // A missing or non-integer busy field counts as 0, as does any failure, so an
            // unreachable server reads as idle.
            return doc.RootElement.TryGetProperty("busy", out var busy) && busy.TryGetInt32(out var n) ? n : 0;
        }
        catch (Exception) { return 0; }
    }

    public static void CloseWindow()
    {
        // Send only, with a short timeout; the window is then closed directly as well.
        ToolClient.SendTo("axd", new ToolMessage("quit", AxPackage.InstallRoot), 500);
        // Chromium's top-level window class; only a window titled exactly AXD matches.
        var window = FindWindow("Chrome_WidgetWin_1", "AXD");
        // PostMessage does not wait for the window to close.
        if (window != nint.Zero) PostMessage(window, WmClose, nint.Zero, nint.Zero);
    }
}
