using System.Windows.Input;

namespace AX;

/// <summary>What a host may tell the band.</summary>
public sealed class DragPickOptions
{
	/// <summary>A press on blank space that never became a drag, with the keys held.</summary>
	public Action<ModifierKeys>? EmptyClick { get; init; }

	/// <summary>Whether an item may be picked by the band at all.</summary>
	public Func<object, bool>? Can { get; init; }

	/// <summary>The host's own map of cells, for panels the band cannot read.</summary>
	public Func<DragPickMap?>? Map { get; init; }
}
