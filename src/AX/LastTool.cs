using Microsoft.Win32;

namespace AX;

/// <summary>마지막으로 닫은 도구 — 입구 바로 가기의 프로그램이 읽고 그 도구를 연다.</summary>
public static class LastTool
{
    public const string KeyPath = @"Software\EVRARO\AX";

    public const string ValueName = "LastTool";

    public static void Write(string toolId)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(ValueName, toolId);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            CrashGuard.Log("last-tool", ex);
        }
    }
}
