namespace AX;

/// <summary>도구 탭이 다른 도구를 열려 할 때 · 받는 쪽이 Handled 를 세우면 탭은 열지 않는다.</summary>
public sealed class ToolRequestEventArgs(string id) : System.EventArgs
{
    public string Id { get; } = id;

    /// <summary>함께 보내는 파일 · 없으면 null.</summary>
    public SendSplit? Send { get; init; }

    /// <summary>도구에 전할 기별 · 받는 쪽이 바꿀 수 있다.</summary>
    public ToolMessage? Message { get; set; }

    /// <summary>
    /// Stays false unless a receiver sets it, and false means the tab opens the tool itself.
    /// </summary>
    public bool Handled { get; set; }
}
