/*
 * Runs problem reporting for the AX tools. Install marks the run as started and ends the marker on
 * normal exit or session end. CheckInBackground turns the markers that CrashMarker.ClaimDead
 * returns into saved crash reports, adds display, log and extra sections through Enrich, and then
 * either sends pending reports directly when AutoSend is on or asks the user about them one at a
 * time in ProblemReportWindow. A named system semaphore lets only one process at a time run that
 * check. OfferNowAsync and StartupFailed handle reports raised during the current run and save
 * them as pending when a send fails, so a later check retries them. RatioConverter derives a
 * height from a bound width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace AX
{
    public static class ProblemReporter
    {
        /// <summary>
        /// Name of a system semaphore shared by every process that uses it, so only one of them
        /// runs the pending-report check at a time.
        /// </summary>
        private const string GateName = "AX.Report.Offer";

        /// <summary>
        /// Set by the first Install call; later calls return at once, so exit handlers and the
        /// crash test are never attached twice.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// The open manual feedback window, kept so ShowManual can bring it forward instead of
        /// opening a second one.
        /// </summary>
        private static FeedbackWindow _manual;

        /// <summary>
        /// Displays uses MonitorFromPoint and GetDpiForMonitor to read each screen's DPI;
        /// StartCrashTest uses the other two imports.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(Point32 point, uint flags);
        [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
        [DllImport("kernel32.dll")] private static extern void RaiseFailFastException(IntPtr record, IntPtr context, uint flags);
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr memset(IntPtr destination, int value, UIntPtr count);

        /// <summary>
        /// Starts the crash marker for this run and ends it on exit or session end, so a run that
        /// stops without either event leaves its marker for CollectCrashes.
        /// </summary>
        public static void Install(Application app)
        {
            if (_installed) return;
            _installed = true;
            CrashMarker.Begin();
            app.Exit += (_, _) => CrashMarker.End();
            app.SessionEnding += (_, _) => CrashMarker.End();
            StartCrashTest(app.Dispatcher);
        }

        /// <summary>
        /// Returns at once and runs the check on the thread pool about 2.5 seconds later. Nothing
        /// runs during a startup smoke run or when there is no application dispatcher. The
        /// dispatcher is captured here because dialogs must later be shown on it.
        /// </summary>
        public static void CheckInBackground()
        {
            if (StartupSmoke.Active) return;
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(2.5)).ConfigureAwait(false);
                Semaphore gate = null;
                try
                {
                    gate = new Semaphore(1, 1, GateName);
                    // WaitOne(0) does not block. If another process holds the gate, this one
                    // leaves the reports to it. Setting gate to null keeps finally from releasing
                    // a count this process never took.
                    if (!gate.WaitOne(0)) {
                        gate.Dispose();
                        gate = null;
                        return;
                    }
                    // Crash markers become saved reports first, so they are sent or offered in
                    // this same pass.
                    CollectCrashes();
                    // Reports whose tool fails the AX tool-name check are deleted rather than
                    // offered.
                    List<(string Path, ProblemReport Report)> pending = DropForeign(ProblemReports.Pending());
                    if (pending.Count == 0) return;
                    // With AutoSend on, up to five reports go out without asking. A permanent
                    // rejection logs the report, marks it handled and deletes it. A network,
                    // timeout or IO failure ends the pass and leaves the rest saved for a later
                    // start.
                    if (ProblemReports.AutoSend)
                    {
                        foreach ((string path, ProblemReport report) in pending.Take(5))
                        {
                            ProblemReporter.Enrich(report);
                            try
                            {
                                await ProblemReports.SendAsync(report).ConfigureAwait(false);
                                ProblemReports.Discard(path);
                            }
                            catch (ReportRejectedException e) when (e.Permanent)
                            {
                                CrashGuard.Log("report-rejected", e);
                                ProblemReports.MarkHandled(report);
                                ProblemReports.Discard(path);
                            }
                            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
                            {
                                CrashGuard.Log("report-auto", e);
                                return;
                            }
                        }
                        return;
                    }
                    // Otherwise up to three reports are shown as modal dialogs on the UI thread.
                    // Failed stops the pass and keeps that file. Declined also marks the report
                    // handled. Every outcome except Failed deletes the file.
                    foreach ((string path, ProblemReport report) in pending.Take(3))
                    {
                        ProblemReporter.Enrich(report);
                        await ModalQuiet.WaitAsync(true).ConfigureAwait(false);
                        ProblemReportWindow.Outcome outcome = await dispatcher.InvokeAsync(() => Ask(report, IntroFor(report), true));
                        if (outcome == ProblemReportWindow.Outcome.Failed) break;
                        if (outcome == ProblemReportWindow.Outcome.Declined) ProblemReports.MarkHandled(report);
                        ProblemReports.Discard(path);
                        // If the user switched AutoSend on in the dialog, SendRestAsync sends the
                        // remaining reports in the background and no more dialogs are shown.
                        if (ProblemReports.AutoSend)
                        {
                            _ = Task.Run(SendRestAsync);
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    CrashGuard.Log("report-check", e);
                }
                finally
                {
                    // Only a successful WaitOne leaves gate non-null here, so release and dispose
                    // happen exactly when this process holds the gate.
                    if (gate != null) { gate.Release(); gate.Dispose(); }
                }
            });
        }

        /// <summary>
        /// Re-reads the pending list and sends every entry, without the five-report limit or the
        /// tool-name filter. Rejections and failures are handled the same way as in the automatic
        /// loop, and the first network, timeout or IO failure stops it.
        /// </summary>
        private static async Task SendRestAsync()
        {
            foreach ((string path, ProblemReport report) in ProblemReports.Pending())
            {
                ProblemReporter.Enrich(report);
                try
                {
                    await ProblemReports.SendAsync(report).ConfigureAwait(false);
                    ProblemReports.Discard(path);
                }
                catch (ReportRejectedException e) when (e.Permanent)
                {
                    CrashGuard.Log("report-rejected", e);
                    ProblemReports.MarkHandled(report);
                    ProblemReports.Discard(path);
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
                {
                    CrashGuard.Log("report-auto", e);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns a short sent message for the caller to show, or null when nothing was sent.
        /// Reports already marked handled are skipped. With AutoSend on it sends directly and saves
        /// the report as pending after a network, timeout or IO failure. Otherwise it shows the
        /// dialog modally on the calling thread, so the caller must be on a thread that can own a
        /// window.
        /// </summary>
        public static async Task<string> OfferNowAsync(ProblemReport report, string intro)
        {
            if (ProblemReports.IsHandled(report)) return null;
            ProblemReporter.Enrich(report);
            if (ProblemReports.AutoSend)
            {
                try
                {
                    await ProblemReports.SendAsync(report);
                    return "개발자에게 보냈습니다";
                }
                catch (ReportRejectedException e) when (e.Permanent)
                {
                    CrashGuard.Log("report-rejected", e);
                    ProblemReports.MarkHandled(report);
                    return null;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
                {
                    CrashGuard.Log("report-auto", e);
                    ProblemReports.SavePending(report);
                    return null;
                }
            }
            ProblemReportWindow.Outcome outcome = Ask(report, intro, true);
            if (outcome == ProblemReportWindow.Outcome.Declined) ProblemReports.MarkHandled(report);
            if (outcome == ProblemReportWindow.Outcome.Failed) ProblemReports.SavePending(report);
            return outcome == ProblemReportWindow.Outcome.Sent ? "개발자에게 보냈습니다" : null;
        }

        /// <summary>
        /// Reports an exception thrown during startup. running is true when the main window is
        /// already up and the tool keeps going, which only changes the wording and one section. The
        /// report is saved as pending before any send, so a failed or unfinished send still leaves
        /// it for the next check. The user sees either the report dialog or an error message box,
        /// including when building the report throws.
        /// </summary>
        public static void StartupFailed(Exception error, bool running = false)
        {
            if (StartupSmoke.Active) StartupSmoke.Fail(error);

            string tool = CrashGuard.Tool;
            string title = running ? "시작하는 중 오류가 났습니다" : tool + " 를 시작하지 못했습니다";
            string body = running ? "열린 창은 그대로 쓸 수 있습니다." : "다시 켜 보세요.";
            string reason = error.Message + "\n기록 · " + CrashGuard.LogPath;
            try
            {
                // The first line of the exception text, cut to 160 characters, goes into the
                // title. The fingerprint comes from TextKey, so the same exception at the same
                // frames matches an earlier handled report.
                string head = error.ToString().Split('\n').FirstOrDefault()?.Trim() ?? error.GetType().Name;
                if (head.Length > 160) head = head.Substring(0, 160);
                ProblemReport report = ProblemReport.Create("error", $"{tool} 시작 실패 · {head}", "startup|" + TextKey(error.ToString()),
                    [
                        new ProblemReport.Section("예외", error.ToString()),
                        new ProblemReport.Section("상황", running ? "본 창이 뜬 뒤 시작 단계에서 예외 · 도구는 계속 돈다" : "본 창이 뜨기 전 · 도구가 끝난다")
                    ], null, null, null, true);
                if (ProblemReports.IsHandled(report))
                {
                    AxMessage.Tell(null, title, body, AxMessageIcon.Error, reason);
                    return;
                }
                ProblemReporter.Enrich(report);
                ProblemReports.SavePending(report);
                if (ProblemReports.AutoSend)
                {
                    // The send runs on the thread pool and is waited on for at most 15 seconds, so
                    // a startup failure cannot hang on the network. bound is true only when the
                    // send finished successfully within that time; after a timeout the send keeps
                    // running and the saved copy stays.
                    Task<string> send = Task.Run(() => ProblemReports.SendAsync(report));
                    bool bound = false;
                    try { bound = send.Wait(TimeSpan.FromSeconds(15)) && send.Status == TaskStatus.RanToCompletion; }
                    catch (AggregateException e) when (e.InnerException is ReportRejectedException rejected && rejected.Permanent)
                    {
                        ProblemReports.MarkHandled(report);
                        DiscardSaved(report);
                    }
                    catch (AggregateException) { }
                    if (bound) DiscardSaved(report);
                    AxMessage.Tell(null, title, body + (bound ? " 개발자에게 오류를 보냈습니다." : " 오류는 다음에 켤 때 보냅니다."), AxMessageIcon.Error, reason);
                    return;
                }
                ProblemReportWindow.Outcome outcome = Ask(report, title, true);
                if (outcome == ProblemReportWindow.Outcome.Declined) ProblemReports.MarkHandled(report);
                // Failed keeps the saved copy for a later retry; Sent or Declined deletes it.
                if (outcome != ProblemReportWindow.Outcome.Failed) DiscardSaved(report);
            }
            catch (Exception e)
            {
                CrashGuard.Log("report-startup", e);
                AxMessage.Tell(null, title, body, AxMessageIcon.Error, reason);
            }
        }

        /// <summary>
        /// Deletes the files of reports from non-AX tools and removes those entries from the given
        /// list, which is also the list returned. The ToList copy lets the loop remove entries
        /// while iterating.
        /// </summary>
        private static List<(string Path, ProblemReport Report)> DropForeign(List<(string Path, ProblemReport Report)> pending)
        {
            foreach ((string path, ProblemReport report) in pending.Where(p => !CrashGuard.IsAxToolName(p.Report.Tool)).ToList())
            {
                ProblemReports.Discard(path);
                pending.Remove((path, report));
            }
            return pending;
        }

        /// <summary>
        /// Deletes every pending file with the same tool and fingerprint. That covers the copy
        /// SavePending just wrote and any earlier duplicate of it.
        /// </summary>
        private static void DiscardSaved(ProblemReport report)
        {
            foreach ((string path, ProblemReport other) in ProblemReports.Pending())
            {
                if (other.Tool == report.Tool && other.Fingerprint == report.Fingerprint)
                    ProblemReports.Discard(path);
            }
        }

        /// <summary>
        /// Keeps at most one feedback window loaded. An open one is restored from minimized and
        /// activated instead of being recreated.
        /// </summary>
        public static void ShowManual(Window owner)
        {
            if (_manual is { IsLoaded: true } open)
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            FeedbackWindow window = new FeedbackWindow(owner ?? AppUpdate.ToolWindow(), null);
            _manual = window;
            // Clears _manual only while it still points at this window, so a Closed event cannot
            // forget a newer window.
            window.Closed += (_, _) => { if (ReferenceEquals(_manual, window)) _manual = null; };
            window.Show();
            window.Activate();
        }

        /// <summary>
        /// Shows the report dialog modally, owned by the given window or the tool window, and
        /// returns the Outcome the dialog recorded.
        /// </summary>
        private static ProblemReportWindow.Outcome Ask(ProblemReport report, string intro, bool offerAuto, Window owner = null)
        {
            ProblemReportWindow window = new ProblemReportWindow(owner ?? AppUpdate.ToolWindow(), report, intro, offerAuto);
            window.ShowDialog();
            return window.Result;
        }

        /// <summary>
        /// crash and error get wording that names the tool; any other kind gets a generic line.
        /// </summary>
        private static string IntroFor(ProblemReport report) => report.Kind switch
        {
            "crash" => $"지난번에 {report.Tool} 가 비정상 종료되었습니다",
            "error" => $"{report.Tool} 에서 오류가 났었습니다",
            _ => "개발자에게 보낼 신고가 있습니다",
        };

        /// <summary>
        /// A claimed marker becomes a saved crash report when it holds a fatal exception or the
        /// Windows event log has entries for its exe, pid and start time. Release gets true only
        /// when nothing was found. A failure while building the report is logged, and the marker is
        /// released with false.
        /// </summary>
        private static void CollectCrashes()
        {
            foreach ((string context, CrashMarker.Marker marker) in CrashMarker.ClaimDead())
            {
                try
                {
                    List<CrashEvents.Found> events = CrashEvents.Find(marker.Exe, marker.Pid, marker.Started);
                    // 정상으로 나갔는데 운영체제의 기계 오류도 없으면 신고할 것이 없다.
                    if (marker.Fatal == null && events.Count == 0) { CrashMarker.Release(context, marker, true); continue; }
                    ProblemReports.SavePending(CrashReport(marker, events));
                    CrashMarker.Release(context, marker, false);
                }
                catch (Exception e)
                {
                    CrashGuard.Log("report-crash", e);
                    CrashMarker.Release(context, marker, false);
                }
            }
        }

        /// <summary>죽은 프로세스의 유언에서 보고를 만든다.</summary>
        public static ProblemReport CrashReport(CrashMarker.Marker marker, IReadOnlyList<CrashEvents.Found> events)
        {
            CrashEvents.Found first = events.FirstOrDefault();
            // The title reason is the first line of the fatal text, else the first event's
            // summary, else a fixed placeholder, then cut to 160 characters.
            string reason = marker.Fatal?.Split('\n').FirstOrDefault()?.Trim();
            if (string.IsNullOrEmpty(reason)) reason = first?.Summary ?? "원인 기록 없음";
            if (reason.Length > 160) reason = reason.Substring(0, 160);
            // The fingerprint is TextKey of the fatal text when there is one, else the first
            // event's key, else "none". Crashes with neither record therefore share one
            // fingerprint.
            string key = marker.Fatal == null ? first?.Key ?? "none" : TextKey(marker.Fatal);
            List<ProblemReport.Section> sections = new List<ProblemReport.Section>();
            if (marker.Fatal != null) sections.Add(new ProblemReport.Section("마지막 예외", marker.Fatal));
            if (events.Count > 0)
                sections.Add(new ProblemReport.Section("윈도우 이벤트 로그",
                    string.Join("\n\n", events.Select(e => $"[{e.Id} · {e.Time:yyyy-MM-dd HH:mm:ss}Z]\n{e.Text}"))));
            sections.Add(new ProblemReport.Section("켜짐 정보", $"{marker.Exe} · 켜진 시각 {marker.Started:yyyy-MM-dd HH:mm:ss}Z" +
                (marker.FatalAt is { } at ? $" · 죽은 시각 {at:yyyy-MM-dd HH:mm:ss}Z" : "")));
            return ProblemReport.Create("crash", $"{marker.Tool} 비정상 종료 · {reason}", key, sections, marker.Tool, marker.Version, marker.Commit, true);
        }

        private static string TextKey(string text)
        {
            List<string> lines = text.Split('\n').Select(l => l.Trim()).ToList();
            string head = lines.FirstOrDefault() ?? "";
            int colon = head.IndexOf(':');
            if (colon > 0) head = head.Substring(0, colon);
            IEnumerable<string> frames = lines.Where(l => l.StartsWith("at ", StringComparison.Ordinal)).Take(4)
                .Select(f => Regex.Replace(f, " in .*$", ""));
            return head + "|" + string.Join("|", frames);
        }

        /// <summary>
        /// Set by the host to supply extra sections. Enrich calls it on every run and adds,
        /// scrubbed, only the sections whose names the report does not have yet.
        /// </summary>
        public static Func<IEnumerable<ProblemReport.Section>> ExtraSections { get; set; }

        /// <summary>
        /// Adds display lines, the tail of the tool log and any extra sections, each only when not
        /// already present, so enriching the same report twice adds nothing twice. An exception is
        /// logged and leaves the report as far as it got.
        /// </summary>
        public static void Enrich(ProblemReport report)
        {
            try
            {
                // Keys run display, display2, display3 and so on in screen order; any existing key
                // starting with display skips them all.
                if (!report.Pc.Any(p => p.Key.StartsWith("display", StringComparison.Ordinal)))
                    foreach ((string line, int n) in Displays().Select((d, i) => (d, i)))
                        report.Pc.Add(new KeyValuePair<string, string>(n == 0 ? "display" : $"display{n + 1}", line));
                if (!report.Sections.Any(s => s.Name == "도구 로그(끝부분)"))
                {
                    // Reads the lowercase tool name plus .log in the folder of CrashGuard.LogPath,
                    // asking for the last 48 KiB.
                    string log = ReadTail(Path.Combine(Path.GetDirectoryName(CrashGuard.LogPath), report.Tool.ToLowerInvariant() + ".log"), 48 * 1024);
                    if (!string.IsNullOrEmpty(log)) report.Sections.Add(new ProblemReport.Section("도구 로그(끝부분)", ProblemReport.Scrub(log)));
                }
                foreach (ProblemReport.Section section in ExtraSections?.Invoke() ?? Array.Empty<ProblemReport.Section>())
                    if (!report.Sections.Any(s => s.Name == section.Name))
                        report.Sections.Add(new ProblemReport.Section(section.Name, ProblemReport.Scrub(section.Text)));
            }
            catch (Exception e)
            {
                CrashGuard.Log("report-enrich", e);
            }
        }

        /// <summary>
        /// Tops up a short tail from the older rolled log when the current one falls more than 1024
        /// short. The shortfall compares decoded characters against a byte budget, so it is
        /// approximate. Example: a budget of 49152 and a 10000-character tail read up to 39152
        /// bytes from the older file, which goes first.
        /// </summary>
        internal static string ReadTail(string path, int bytes)
        {
            string tail = ReadTailOne(path, bytes);
            int rollover = bytes - (tail?.Length ?? 0);
            if (rollover <= 1024) return tail;
            string older = ReadTailOne(CrashGuard.OlderLogPath(path), rollover);
            return older != null ? older + tail : tail;
        }

        /// <summary>
        /// ReadWrite and Delete sharing let a log that is still being written or rotated be read. A
        /// missing or unopenable file gives null.
        /// </summary>
        private static string ReadTailOne(string path, int bytes)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                long start = Math.Max(0, stream.Length - bytes);
                stream.Seek(start, SeekOrigin.Begin);
                using StreamReader reader = new StreamReader(stream);
                string text = reader.ReadToEnd();
                // A read from an offset can begin mid-line or mid-character. In that case the text
                // goes through ProblemReport.Tail with a limit one below its length.
                return start > 0 ? ProblemReport.Tail(text, text.Length - 1) : text;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Describes each screen as its Windows Forms pixel width×height, the scale as effective
        /// DPI over 96 in percent (144 DPI gives 150%), and a primary marker. The DPI lookup uses
        /// the point one pixel inside the top-left corner, with flag 2 choosing the nearest
        /// monitor. If shcore.dll or its entry point is missing, the scale is left out.
        /// </summary>
        private static List<string> Displays()
        {
            List<string> lines = new List<string>();
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                System.Drawing.Rectangle bounds = screen.Bounds;
                string scale = "";
                try
                {
                    uint dpiX, dpiY;
                    if (GetDpiForMonitor(MonitorFromPoint(
                            new Point32 { X = bounds.Left + 1, Y = bounds.Top + 1 }, 2), 0, out dpiX, out dpiY) == 0)
                        scale = $" · 배율 {dpiX * 100 / 96}%";
                }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
                lines.Add($"{bounds.Width}×{bounds.Height}{scale}{(screen.Primary ? " · 주 모니터" : "")}");
            }
            return lines;
        }

        /// <summary>
        /// Test hook: when AX_CRASH_TEST is set, a one-shot timer three seconds later triggers the
        /// named failure. ui throws on the dispatcher, fatal throws on a background thread, native
        /// writes through a null pointer, and failfast raises a fail-fast exception. Other values
        /// only record the note.
        /// </summary>
        private static void StartCrashTest(Dispatcher dispatcher)
        {
            string mode = Environment.GetEnvironmentVariable("AX_CRASH_TEST");
            if (string.IsNullOrWhiteSpace(mode)) return;
            // The variable is cleared so processes started later from this one do not inherit it
            // and crash too.
            Environment.SetEnvironmentVariable("AX_CRASH_TEST", null);
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                // Stopped first so the failure fires only once.
                timer.Stop();
                CrashGuard.Note("crash-test", mode);
                switch (mode.Trim().ToLowerInvariant())
                {
                    case "ui":
                        throw new InvalidOperationException("AX_CRASH_TEST ui · 시험용 UI 스레드 예외");
                    case "fatal":
                        new Thread(() => throw new InvalidOperationException("AX_CRASH_TEST fatal · 시험용 다른 스레드 예외")) { IsBackground = true }.Start();
                        break;
                    case "native": { memset(IntPtr.Zero, 0, 16); break; }
                    case "failfast":
                        RaiseFailFastException(IntPtr.Zero, IntPtr.Zero, 0);
                        break;
                }
            };
            timer.Start();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Point32 { public int X, Y; }
    }

    public sealed partial class ProblemReportWindow : Window
    {
        /// <summary>
        /// SendAsync reads the comment, contact and auto check box, and updates the status line and
        /// the two buttons.
        /// </summary>
        private readonly ProblemReport _report;
        private readonly TextBox _comment;
        private readonly TextBox _contact;
        private readonly CheckBox _auto;
        private readonly TextBlock _status;
        private readonly Button _send;
        private readonly Button _decline;

        private static readonly SolidColorBrush Muted = new SolidColorBrush(Color.FromRgb(155, 170, 184));
        private static readonly SolidColorBrush Accent = new SolidColorBrush(Color.FromRgb(42, 127, 201));
        private static readonly SolidColorBrush Field = new SolidColorBrush(Color.FromRgb(37, 37, 37));

        /// <summary>
        /// Read by ProblemReporter.Ask after the dialog closes to decide whether the saved report
        /// is kept, marked handled or deleted.
        /// </summary>
        public Outcome Result { get; private set; }

        /// <summary>
        /// The receipt string returned by ProblemReports.SendAsync on success, shown in the status
        /// text.
        /// </summary>
        public string ReceiptId { get; private set; }

        private static TextBlock Label(string text, double top = 0)
        {
            return new TextBlock { Text = text, Foreground = Muted, FontSize = 12, Margin = new Thickness(0, top, 0, 4) };
        }

        /// <summary>
        /// Sends the report with the trimmed comment, limited through ProblemReport.Tail to 4000,
        /// and the first 200 characters of the contact. Both buttons are disabled during the send.
        /// Success shows the receipt for 1.2 seconds and closes. A permanent rejection marks the
        /// report handled, records Declined and leaves only a close button. A network, timeout or
        /// IO failure records Failed and re-enables sending as a retry.
        /// </summary>
        private async Task SendAsync()
        {
            _send.IsEnabled = false;
            _decline.IsEnabled = false;
            _report.Comment = ProblemReport.Tail(_comment.Text.Trim(), 4000);
            string contact = _contact.Text.Trim();
            _report.Contact = contact.Length > 200 ? contact.Substring(0, 200) : contact;
            // AutoSend changes only when the box differs from it and the box is actually placed in
            // the window.
            if ((_auto.IsChecked ?? false) != ProblemReports.AutoSend && _auto.Parent != null)
                ProblemReports.AutoSend = _auto.IsChecked ?? false;
            Say("보내는 중…");
            try
            {
                ReceiptId = await ProblemReports.SendAsync(_report);
                Result = Outcome.Sent;
                Say("보냈습니다. 고맙습니다. (번호 " + ReceiptId + ")");
                await Task.Delay(1200);
                Close();
            }
            catch (ReportRejectedException e) when (e.Permanent)
            {
                CrashGuard.Log("report-rejected", e);
                ProblemReports.MarkHandled(_report);
                Result = Outcome.Declined;
                Say($"받는 쪽이 이 신고를 받지 않습니다({e.Status}{(e.Error == null ? "" : " " + e.Error)}) · 인터넷 문제가 아닙니다 · 다시 묻지 않습니다.");
                _send.Visibility = Visibility.Collapsed;
                _decline.Content = "닫기";
                _decline.IsEnabled = true;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                CrashGuard.Log("report-send", e);
                Result = Outcome.Failed;
                Say("보내지 못했습니다 · " + (e is TaskCanceledException ? "시간 초과" : e.Message) + " · 인터넷 연결을 확인하세요. 다음에 켤 때 다시 묻습니다.");
                _send.Content = "다시 보내기";
                _send.IsEnabled = true;
                _decline.Content = "닫기";
                _decline.IsEnabled = true;
            }
        }

        private void Say(string text)
        {
            _status.Text = text;
            _status.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// An async void event handler; SendAsync handles the expected send failures itself.
        /// </summary>
        private async void OnSendClick(object sender, RoutedEventArgs e)
        {
            await SendAsync();
        }

        /// <summary>
        /// Closing does not change Result, so closing after a failed send still reports Failed.
        /// </summary>
        private void OnDeclineClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _comment.Focus();
        }

        /// <summary>
        /// Failed keeps the saved report, Declined marks it handled, and Sent lets it be deleted.
        /// </summary>
        public enum Outcome
        {
            Sent,
            Declined,
            Failed,
        }
    }

    /// <summary>
    /// Turns a width into a height by multiplying it with the invariant-culture ratio in the
    /// parameter, or 0.5625 (9/16) when the parameter is missing, unparseable or not positive. The
    /// result is rounded and at least 1: width 640 with no parameter gives 360. A non-finite width
    /// counts as 0, which gives 1.
    /// </summary>
    public sealed class RatioConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double width = value is double d && double.IsFinite(d) ? d : 0;
            double scale = parameter is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio) && ratio > 0 ? ratio : 0.5625;
            return Math.Max(1, Math.Round(width * scale));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
    }
}
