using System.ComponentModel;
using System.IO;

namespace AX;

/// <summary>Whether NVIDIA's encoder takes the codec, tried with a tiny encode through ffmpeg.</summary>
public static class NvencSupport
{
    /// <summary>Null when the test encode works; otherwise why NVENC cannot encode.</summary>
    public static async Task<string?> CheckAsync(string codec, int width, int height)
    {
        try
        {
            await MediaTools.RunAsync("ffmpeg", "-hide_banner", "-v", "error", "-nostdin", "-f", "lavfi",
                "-i", $"color=black:s={width}x{height}:r=30", "-frames:v", "3", "-c:v", codec + "_nvenc", "-f", "null", "-");
            return null;
        }
        catch (IOException ex)
        {
            var said = ex.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return said.Length == 0 ? "시험 인코딩이 실패했습니다" : said[^1];
        }
        catch (Win32Exception)
        {
            return "ffmpeg 를 찾지 못했습니다";
        }
    }
}
