using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace AX
{
    /// <summary>도구의 기록 — 설정 폴더의 logs\도구.log 에 적고, 너무 커지면 앞의 기록을 도구.old.log 로 넘긴다.</summary>
    public static class CrashGuard
    {
        /// <summary>기록 한 파일의 크기 끝 — 넘으면 앞의 것을 넘기고 새로 적는다.</summary>
        internal const long MaxLogBytes = 1024 * 1024;

        /// <summary>
        /// This lock orders appends only within one process. Other processes writing the same file
        /// are not held by it.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>지금 도는 도구의 id(실행 파일 이름).</summary>
        public static string Tool { get; } = (Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "ax").ToLowerInvariant();

        /// <summary>AX 도구의 이름인가 — 다른 프로그램이 남긴 신고는 거른다.</summary>
        public static bool IsAxToolName(string name) => ToolTable.Find(name) != null;

        public static string LogPath => Path.Combine(SettingsFolder.Default, "logs", Tool + ".log");

        /// <summary>넘어간 앞의 기록 — axi.log 의 앞은 axi.old.log.</summary>
        public static string OlderLogPath(string path) => Path.ChangeExtension(path, ".old.log");

        public static void Log(string context, Exception error) => Append(LogPath, $"{context} · {error}");

        public static void Note(string context, string text) => Append(LogPath, $"{context} · {text}");

        /// <summary>기록을 한 줄 덧붙인다 — 기록이 적히지 않아도 도구의 일은 막지 않는다.</summary>
        internal static void Append(string path, string text)
        {
            // The pid on each line tells apart instances of the same tool that share one log.
            var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{Environment.ProcessId}] {text}{Environment.NewLine}";
            lock (Gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    var file = new FileInfo(path);
                    // The limit is compared with the line's character count, not its byte count.
                    // The move overwrites, so only one older file is kept.
                    if (file.Exists && file.Length + line.Length > MaxLogBytes) File.Move(path, OlderLogPath(path), true);
                    File.AppendAllText(path, line);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Failures of the file system are shown only on debug output; the caller never
                    // sees them.
                    Debug.WriteLine(line);
                }
            }
        }
    }
}
