/*
 * Tests ProblemReports and crash markers: saving and reading pending reports, remembering handled
 * fingerprints, and sending to a local ReportReceiverStub and handling its refusal. It also covers
 * scrubbing personal paths and turning a dead process's marker into a crash report. Each test
 * points the static ProblemReports.Folder at a fresh temp folder, and Dispose restores the folder
 * and endpoint.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using AX.Stubs;

/// <summary>ProblemReports keeps its folder in a static setting; these tests share one class so they never race for it.</summary>
public sealed class ReportsTests : IDisposable
{
    readonly TempFolder _temp = new();
    readonly string _folder = ProblemReports.Folder;
    readonly Uri? _endpoint = ProblemReports.Endpoint;

    public ReportsTests() => ProblemReports.Folder = _temp.File("reports");

    public void Dispose()
    {
        ProblemReports.Folder = _folder;
        ProblemReports.Endpoint = _endpoint;
        _temp.Dispose();
    }

    /// <summary>
    /// Sample builds an error report with one section; kind and fingerprint can be changed to
    /// provoke a refusal or a different fingerprint.
    /// </summary>
    static ProblemReport Sample(string kind = "error", string fingerprint = "boom|at X") =>
        ProblemReport.Create(kind, "도구 오류", fingerprint, [new ProblemReport.Section("예외", "System.Exception: boom")], "axi", "1.2.3", "abc", true);

    [Fact]
    public void SavedReportComesBackFromPendingAndGoesOnDiscard()
    {
        var report = Sample();
        report.Comment = "저장하다가";
        ProblemReports.SavePending(report);
        // A broken report file next to the good one must be skipped by Pending and deleted, as the
        // asserts below check.
        File.WriteAllText(Path.Combine(ProblemReports.Folder, "00-broken.report.json"), "{");

        var pending = Assert.Single(ProblemReports.Pending());
        Assert.Equal("boom|at X", pending.Report.Fingerprint);
        Assert.Equal("저장하다가", pending.Report.Comment);
        Assert.Equal("System.Exception: boom", Assert.Single(pending.Report.Sections).Text);
        Assert.Contains(pending.Report.Pc, p => p.Key == "os");
        Assert.False(File.Exists(Path.Combine(ProblemReports.Folder, "00-broken.report.json")));

        ProblemReports.Discard(pending.Path);
        Assert.Empty(ProblemReports.Pending());
    }

    [Fact]
    public void HandledFingerprintIsRemembered()
    {
        Assert.False(ProblemReports.IsHandled(Sample()));
        // Marking the same fingerprint twice still leaves a single line in handled.txt.
        ProblemReports.MarkHandled(Sample());
        ProblemReports.MarkHandled(Sample());
        Assert.True(ProblemReports.IsHandled(Sample()));
        Assert.False(ProblemReports.IsHandled(Sample(fingerprint: "other")));
        Assert.Single(File.ReadAllLines(Path.Combine(ProblemReports.Folder, "handled.txt")));
    }

    [Fact]
    public async Task SendingReturnsTheReceiptAndAPermanentRefusalSaysSo()
    {
        // The receiver listens on a free loopback port and numbers its receipts from R000001.
        using var receiver = new ReportReceiverStub(Loopback.FreePort());
        ProblemReports.Endpoint = receiver.Address;

        Assert.Equal("R000001", await ProblemReports.SendAsync(Sample()));
        Assert.Equal("boom|at X", Assert.Single(receiver.Received).GetProperty("Fingerprint").GetString());

        // The receiver answers an unknown kind with 422. SendAsync raises this as a
        // ReportRejectedException marked Permanent, carrying the status and the error text.
        var refused = await Assert.ThrowsAsync<ReportRejectedException>(() => ProblemReports.SendAsync(Sample(kind: "gossip")));
        Assert.True(refused.Permanent);
        Assert.Equal(422, refused.Status);
        Assert.Equal("not a report", refused.Error);

        // With no endpoint set, sending fails with an IOException.
        ProblemReports.Endpoint = null;
        await Assert.ThrowsAsync<IOException>(() => ProblemReports.SendAsync(Sample()));
    }

    [Fact]
    public void ScrubTakesOutPersonalPathsAndTailKeepsWholeLines()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Scrub replaces the user-name part of a Windows profile path with <사용자> and also takes
        // out the current profile path and a /home user folder.
        var text = ProblemReport.Scrub($@"at C:\Users\Kim Minji\AppData\x.cs and {profile}/a.log and /home/dana/b.txt");
        Assert.DoesNotContain("Kim Minji", text);
        Assert.DoesNotContain("dana", text);
        Assert.DoesNotContain(profile, text);
        Assert.Contains(@"C:\Users\<사용자>\AppData\x.cs", text);

        // Tail keeps at most the given number of characters from the end, starting at a whole
        // line. The last 13 characters begin inside "two", so the result starts at "three". With
        // no line break in reach it cuts mid-text, giving "cdef".
        Assert.Equal("three\nfour", ProblemReport.Tail("one\ntwo\nthree\nfour", 13));
        Assert.Equal("short", ProblemReport.Tail("short", 10));
        Assert.Equal("cdef", ProblemReport.Tail("abcdef", 4));
    }

    [Fact]
    public void MarkerOfADeadProcessIsClaimedOnceAndBecomesACrashReport()
    {
        // A process that ran "true" and has exited gives a real process id that is no longer
        // running; the command needs a Unix-like system.
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit();
        var marker = new CrashMarker.Marker("axi.exe", gone.Id, DateTime.UtcNow.AddMinutes(-5),
            "System.InvalidOperationException: 망가짐\n   at AX.Shot.Save() in C:\\src\\Shot.cs:line 4\n   at AX.App.Run()", DateTime.UtcNow, "axi", "1.2.3", "abc");
        var running = Directory.CreateDirectory(Path.Combine(ProblemReports.Folder, "running")).FullName;
        // The marker is written as running/axi-<pid>.json, which is where ClaimDead looks.
        File.WriteAllText(Path.Combine(running, $"axi-{gone.Id}.json"), JsonSerializer.Serialize(marker));

        var (context, claimed) = Assert.Single(CrashMarker.ClaimDead());
        // A second claim finds nothing, because the first one took the marker.
        Assert.Empty(CrashMarker.ClaimDead());
        Assert.Equal(marker, claimed);

        var report = ProblemReporter.CrashReport(claimed, []);
        Assert.Equal("crash", report.Kind);
        Assert.Equal("axi 비정상 종료 · System.InvalidOperationException: 망가짐", report.Title);
        // The fingerprint joins the exception type and each stack frame with '|', leaving out the
        // file and line part.
        Assert.Equal("System.InvalidOperationException|at AX.Shot.Save()|at AX.App.Run()", report.Fingerprint);
        Assert.Equal(["마지막 예외", "켜짐 정보"], report.Sections.Select(s => s.Name));
        Assert.Equal("1.2.3", report.Version);

        // Releasing the claim removes the marker file, leaving the running folder empty.
        CrashMarker.Release(context, claimed, false);
        Assert.Empty(Directory.GetFiles(running));
    }
}
