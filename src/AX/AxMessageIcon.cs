namespace AX
{
    /// <summary>알림 창의 그림 — 알림, 또는 오류.</summary>
    public enum AxMessageIcon
    {
        Info,
        Error,
    }
}
