/*
 * Covers how tools reach each other and what is left behind. It sends a ToolMessage round trip
 * over a named pipe, and splits chosen paths by what each tool accepts. It checks which tools
 * AxPackage and AppLeftovers clean, and how ShellNotify batches events. It also drives the
 * AxdServer client against a local stub. ShellNotify.SentForTest and the PD_PORT environment
 * variable are process-wide, so the tests that set them restore them in finally blocks.
 */
using System.IO;
using AX.Stubs;

public class ToolsTests
{
    [Fact]
    public async Task MessageSentByToolClientArrivesThroughPipeListener()
    {
        // A random suffix keeps the pipe name unique across runs.
        var pipe = "ax-test-" + Guid.NewGuid().ToString("N")[..8];
        // The callback hands the received message to the test through TrySetResult, and the wait
        // below bounds it to five seconds.
        var got = new TaskCompletionSource<ToolMessage>();
        using var listener = new PipeListener(pipe, m => got.TrySetResult(m));
        // Send joins the paths with a newline into Path; Frame is set with a with-expression to
        // show it survives the trip too.
        var sent = ToolMessage.Send(["/a/one.png", "/b/two.mp4"]) with { Frame = "1 2 300 200" };

        Assert.True(ToolClient.Send(pipe, sent, 3000));
        var message = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Record equality checks that every field arrived unchanged.
        Assert.Equal(sent, message);
        Assert.Equal("/a/one.png\n/b/two.mp4", message.Path);
        // Sending to a pipe with no listener returns false rather than throwing.
        Assert.False(ToolClient.Send(pipe + "-nobody", ToolMessage.Activate, 200));
        // Text that is not JSON, and an object carrying only a path, are both rejected.
        Assert.False(ToolMessage.TryParse("not json", out _));
        Assert.False(ToolMessage.TryParse("""{"path":"x"}""", out _));
    }

    [Fact]
    public void SplitKeepsWhatTheToolTakesAndCountsTheRest()
    {
        using var temp = new TempFolder();
        var folder = Directory.CreateDirectory(temp.File("shots")).FullName;
        // Mixed-case extensions, a real folder and unknown types exercise each bucket.
        string[] chosen = ["a.png", "b.MP4", "c.jpg", folder, "d.wav", "e.mkv", "f.txt"];

        // axi takes images only; the rest is counted by kind, here listed in the order each kind
        // first appears.
        var toImage = ToolSend.Split("axi", chosen);
        Assert.Equal(["a.png", "c.jpg"], toImage.Accepted);
        Assert.Equal([("동영상", 2), ("폴더", 1), ("소리", 1), ("파일", 1)], toImage.Left);
        Assert.Equal("이미지 2개 보내기", ToolSend.Action(ToolTable.Find("axi")!, toImage));

        // axp takes videos and sounds, matching MP4 regardless of case; axc accepts none of these.
        var toPlayer = ToolSend.Split("axp", chosen);
        Assert.Equal(["b.MP4", "d.wav", "e.mkv"], toPlayer.Accepted);
        Assert.Equal("AXP 로 동영상 2개 · 소리 1개를 보냈습니다 · 이미지 2개 · 폴더 1개 · 파일 1개는 받지 않아 뺐습니다",
            ToolSend.SentNote(ToolTable.Find("axp")!, toPlayer));

        Assert.Empty(ToolSend.Split("axc", chosen).Accepted);
    }

    [Fact]
    public void ToolsAnotherInstallStillHasAreNotCleaned()
    {
        // The running package is the bundle, so with no other installs all five tools are cleaned.
        Assert.True(AxPackage.Current.IsBundle);
        Assert.Equal(["axi", "axc", "axe", "axp", "axd"], AxPackage.ToolsToClean([]));
        // A single-tool install keeps its tool off the clean list, and its pipe name adds the
        // install suffix before the session id.
        var single = AxPackage.Of("EVRARO.AXI", "/nowhere/EVRARO.AXI");
        Assert.Equal(["axi"], single.Tools);
        Assert.Equal("axi.exe", single.MainExe);
        Assert.Equal($"EVRARO.axi.AXI.{ToolClient.SessionId}", ToolClient.PipeOf("axi", single.InstallSuffix));
        Assert.Equal($"EVRARO.axi.{ToolClient.SessionId}", ToolClient.PipeOf("axi"));
        Assert.Equal(["axc", "axe", "axp", "axd"], AxPackage.ToolsToClean([single]));
        // Another bundle install elsewhere covers every tool, so nothing is cleaned.
        Assert.Empty(AxPackage.ToolsToClean([AxPackage.Of("EVRARO", "/elsewhere/EVRARO")]));
    }

    [Fact]
    public void CleanHomeMovesEverythingKnownAndRemovesTheEmptyHome()
    {
        using var temp = new TempFolder();
        var home = Directory.CreateDirectory(temp.File("AX")).FullName;
        // Settings, backup, bad and temp files, the update-later note and the logs folder move to
        // bin, and the emptied home is deleted.
        foreach (var name in new[] { "common.json", "common.json.bak", "axi.json.bad", "axi.json.1a2b.tmp", "update-later.AXI.txt" })
            File.WriteAllText(Path.Combine(home, name), "x");
        Directory.CreateDirectory(Path.Combine(home, "logs"));
        File.WriteAllText(Path.Combine(home, "logs", "axi.log"), "x");

        AppLeftovers.CleanHome(home, temp.File("bin"));
        Assert.False(Directory.Exists(home));
        Assert.True(File.Exists(temp.File("bin/logs/axi.log")));
        Assert.True(File.Exists(temp.File("bin/update-later.AXI.txt")));

        // An unrecognized file keeps the home folder in place.
        Directory.CreateDirectory(home);
        File.WriteAllText(Path.Combine(home, "mine.txt"), "x");
        AppLeftovers.CleanHome(home, temp.File("bin2"));
        Assert.True(File.Exists(Path.Combine(home, "mine.txt")));
    }

    [Fact]
    public void CleanToolsMovesOnlyTheUninstalledToolsFiles()
    {
        using var temp = new TempFolder();
        var home = Directory.CreateDirectory(temp.File("AX")).FullName;
        // Only the listed tools' files and folders, plus the update-later note, leave home; both
        // axp-waves and the upper-case AXD folder go, while axi's files and common.json stay.
        foreach (var name in new[] { "axi.json", "axi.json.bak", "axp.json", "common.json", "update-later.txt" })
            File.WriteAllText(Path.Combine(home, name), "x");
        Directory.CreateDirectory(Path.Combine(home, "axp-waves"));
        Directory.CreateDirectory(Path.Combine(home, "AXD"));

        AppLeftovers.CleanTools(home, temp.File("bin"), ["axp", "axd"]);
        Assert.Equal(["axi.json", "axi.json.bak", "common.json"], Directory.GetFiles(home).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetDirectories(home));
        Assert.True(File.Exists(temp.File("bin/update-later.txt")));
        Assert.True(Directory.Exists(temp.File("bin/axp-waves")));
    }

    [Fact]
    public void ShellEventsAreSentOnceEachOnFlush()
    {
        var sent = new List<(int, string)>();
        // Captures each event in place of sending it.
        ShellNotify.SentForTest = (e, p) => sent.Add((e, p));
        try
        {
            // Note only queues: the repeated Create for one path is sent once, and Flush sends in
            // noted order and empties the queue, so a second Flush sends nothing.
            ShellNotify.Note(ShellNotify.Create, "/menu/AX.lnk");
            ShellNotify.Note(ShellNotify.Create, "/menu/AX.lnk");
            ShellNotify.Note(ShellNotify.Delete, "/desk/old.lnk");
            Assert.Empty(sent);
            ShellNotify.Flush();
            Assert.Equal([(ShellNotify.Create, "/menu/AX.lnk"), (ShellNotify.Delete, "/desk/old.lnk")], sent);
            ShellNotify.Flush();
            Assert.Equal(2, sent.Count);
        }
        finally { ShellNotify.SentForTest = null; }
    }


    [Fact]
    public async Task AxdServerReadsBusyThenDrainsAndQuits()
    {
        // The client finds the server through PD_PORT; with nothing listening on that port
        // BusyAsync returns 0 instead of failing.
        var port = Loopback.FreePort();
        Environment.SetEnvironmentVariable("PD_PORT", port.ToString());
        try
        {
            Assert.Equal(0, await AxdServer.BusyAsync());
            // The stub reports Busy as 3 and records Drain and Quit; after Quit the busy count
            // reads 0 again.
            using var server = new AxdStubServer(port) { Busy = 3 };
            Assert.Equal(3, await AxdServer.BusyAsync());
            AxdServer.Drain();
            Assert.True(server.Draining);
            AxdServer.Quit();
            Assert.True(server.Quit);
            Assert.Equal(0, await AxdServer.BusyAsync());
        }
        finally { Environment.SetEnvironmentVariable("PD_PORT", null); }
    }
}
