/*
 * Opens a tool by id through ToolLauncher and logs any exception to CrashGuard. On failure it
 * passes notify a message naming the tool, using the ToolTable name or else the upper-cased id.
 */
namespace AX;

// 실패 알림을 한 곳에서 만든다
public static class ToolOpen
{
    // 알림은 호출부가 넘긴다
    public static async Task<bool> OpenAsync(string id, ToolMessage message, Action<string>? notify)
    {
        bool ok;
        try { ok = await ToolLauncher.OpenAsync(id, message, null); }
        catch (Exception ex) { CrashGuard.Log("tool-open", ex); ok = false; }
        if (!ok) notify?.Invoke(Failed(id));
        return ok;
    }

    public static string Failed(string id)
        => (ToolTable.Find(id)?.Name ?? id.ToUpperInvariant()) + " 을(를) 열지 못했습니다 · 실행 파일이 없거나 실행이 막혔습니다";
}
