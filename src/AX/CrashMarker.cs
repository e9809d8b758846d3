using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AX
{
    /// <summary>도는 프로세스마다 남기는 표시 — 정상으로 끝나면 지우고, 치명적인 예외로 죽으면 그 예외를 적어 둔다.
    /// 다음에 켠 도구가 주인이 사라진 표시를 한 번만 거두어 신고로 만든다.</summary>
    public static class CrashMarker
    {
        public sealed record Marker(string Exe, int Pid, DateTime Started, string Fatal, DateTime? FatalAt, string Tool, string Version, string Commit);

        private static string _mine;
        private static Marker _current;

        private static string Folder => Path.Combine(ProblemReports.Folder, "running");

        /// <summary>이 프로세스의 표시를 남기고, 처리되지 않은 예외로 죽을 때 그 예외를 적는다.</summary>
        public static void Begin()
        {
            // A second call does nothing while the marker is held.
            if (_mine != null) return;
            using Process self = Process.GetCurrentProcess();
            _current = new Marker(Path.GetFileName(Environment.ProcessPath) ?? self.ProcessName, Environment.ProcessId, self.StartTime.ToUniversalTime(),
                null, null, CrashGuard.Tool, BuildInfo.Version, BuildInfo.Commit);
            // The name carries the tool and the pid, so each running process has its own file.
            _mine = Path.Combine(Folder, $"{CrashGuard.Tool}-{Environment.ProcessId}.json");
            Write(_current);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // Only an exception that ends the process is recorded. The same marker file is
                // rewritten with the fatal text.
                if (e.IsTerminating) Write(_current with { Fatal = e.ExceptionObject?.ToString(), FatalAt = DateTime.UtcNow });
            };
        }

        /// <summary>정상으로 끝난다 — 표시를 지운다.</summary>
        public static void End()
        {
            if (_mine == null) return;
            try { File.Delete(_mine); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashGuard.Log("crash-marker", e); }
            _mine = null;
        }

        private static void Write(Marker marker)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The marker is written to .tmp and then moved over, so a reader never sees a
                // half-written file.
                File.WriteAllText(_mine + ".tmp", JsonSerializer.Serialize(marker));
                File.Move(_mine + ".tmp", _mine, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashGuard.Log("crash-marker", e); }
        }

        /// <summary>주인 프로세스가 사라진 표시를 거둔다 — 이름을 바꿔 가져가므로 여러 도구가 함께 켜져도 하나만 가져간다.</summary>
        public static IEnumerable<(string Context, Marker Marker)> ClaimDead()
        {
            List<(string, Marker)> claimed = new List<(string, Marker)>();
            if (!Directory.Exists(Folder)) return claimed;
            foreach (string path in Directory.GetFiles(Folder, "*.json"))
            {
                // This process's own marker is never claimed.
                if (string.Equals(path, _mine, StringComparison.OrdinalIgnoreCase)) continue;
                Marker marker;
                try { marker = JsonSerializer.Deserialize<Marker>(File.ReadAllText(path)); }
                catch (JsonException) { marker = null; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                if (marker != null && Alive(marker)) continue;
                // The name is changed to carry this pid. Only one process's move succeeds, so the
                // others skip the file.
                string context = path + $".claimed-{Environment.ProcessId}";
                try { File.Move(path, context); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                if (marker == null) { File.Delete(context); continue; }
                claimed.Add((context, marker));
            }
            return claimed;
        }

        /// <summary>그 pid 가 살아 있고 같은 시각에 켜진 프로세스면 아직 주인이 있다.</summary>
        private static bool Alive(Marker marker)
        {
            try
            {
                using Process process = Process.GetProcessById(marker.Pid);
                // A start time within 2 seconds guards against a reused pid.
                return !process.HasExited && Math.Abs((process.StartTime.ToUniversalTime() - marker.Started).TotalSeconds) < 2;
            }
            catch (Win32Exception) { return true; }     // 높은 권한으로 도는 주인은 들여다볼 수 없다 - 아직 살아 있다
            catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return false; }
        }

        /// <summary>거둔 표시를 놓는다 — clean 이면 신고할 것이 없었다.</summary>
        public static void Release(string context, Marker marker, bool clean)
        {
            if (clean) CrashGuard.Note("crash-marker", $"{marker.Tool}({marker.Pid}) 가 표시를 남기고 끝났지만 신고할 기록이 없습니다");
            try { File.Delete(context); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { CrashGuard.Log("crash-marker", e); }
        }
    }
}
