namespace AX;

/// <summary>What a band does to the selection: none held replaces it, Shift adds, Ctrl toggles.</summary>
public enum DragPickMode
{
	Replace,
	Add,
	Toggle,
}
