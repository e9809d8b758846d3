using System;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;

namespace AX;

/// Multi-selection layered onto the ListBoxes: Alt-click toggles a row in or
/// out, Alt-Shift-click extends the selection as a contiguous range from the
/// anchor item to the one just clicked. The selection is recomputed whole and
/// committed in one go.
public static class AltPick
{
	/// The origin item: the row a following Alt-Shift-click extends from.
	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ListBox, Anchor> Anchors = new();

	/// The ListBox's own anchor item; private, so it is reached by reflection.
	private static readonly PropertyInfo AnchorItem = typeof(ListBox).GetProperty("AnchorItem", BindingFlags.Instance | BindingFlags.NonPublic)!;

	/// The protected whole-selection commit of ListBox; reached by reflection.
	private static readonly MethodInfo SetSelected = typeof(ListBox).GetMethod("SetSelectedItems", BindingFlags.Instance | BindingFlags.NonPublic)!;

	/// Whether the modifiers are an extending multi-select: Alt held without Ctrl.
	public static bool Held(ModifierKeys modifiers) => (modifiers & ModifierKeys.Alt) != 0 && (modifiers & ModifierKeys.Control) == 0;

	/// Whether the modifiers are the Alt-Shift range chord.
	public static bool Range(ModifierKeys modifiers) => Held(modifiers) && (modifiers & ModifierKeys.Shift) != 0;

	/// Keeps the anchor on the row each single-item selection change arrives
	/// at, and, when only one row is selected, moves the ListBox's own anchor
	/// item with it. Changes made by Apply itself are skipped.
	public static void Track(ListBox list)
	{
		list.SelectionChanged += (_, e) => {
			if (_applying || e.AddedItems.Count != 1)
				return;
			Anchors.GetOrCreateValue(list).Item = e.AddedItems[0];
			if (list.SelectedItems.Count == 1)
				SetListAnchor(list, e.AddedItems[0]);
		};
	}

	/// Sets the ListBox's anchor item to the given item when it has a realized
	/// container, otherwise clears it.
	private static void SetListAnchor(ListBox list, object item)
	{
		if (AnchorItem == null)
			return;
		try
		{
			AnchorItem.SetValue(list, list.ItemContainerGenerator.ContainerFromItem(item) is ListBoxItem ? item : null);
		}
		catch (TargetInvocationException)
		{
			AnchorItem.SetValue(list, null);
		}
	}

	/// An Alt-click toggles the clicked row and makes it the anchor; an
	/// Alt-Shift-click adds the range from the anchor (or the selected item)
	/// to the clicked row. The optional filter `can` decides which rows of a
	/// range may be added.
	public static void Apply(ListBox list, object item, bool range, Func<object, bool>? can = null)
	{
		Anchor anchor = Anchors.GetOrCreateValue(list);
		var picked = new System.Collections.Generic.List<object>(list.SelectedItems.Cast<object>());
		var set = new System.Collections.Generic.HashSet<object>(picked);
		if (range)
		{
			System.Windows.Controls.ItemCollection items = list.Items;
			var from = anchor.Item is { } anchored ? items.IndexOf(anchored) : -1;
			if (from < 0 && list.SelectedItem is { } selected)
				from = items.IndexOf(selected);
			var to = items.IndexOf(item);
			if (from < 0 || to < 0)
			{
				// Nothing anchors the range: take just the clicked row.
				if (set.Add(item))
					picked.Add(item);
			}
			else
			{
				for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++)
				{
					if (items[i] is { } it && (can == null || can(it)) && set.Add(it))
						picked.Add(it);
				}
			}
			if (from < 0)
				anchor.Item = item;
		}
		else
		{
			// Alt-click toggles in place and makes the clicked row the anchor
			// for a following Alt-Shift.
			if (set.Contains(item))
				picked.RemoveAll(p => Equals(p, item));
			else
				picked.Add(item);
			anchor.Item = item;
		}

		_applying = true;
		try
		{
			Select(list, picked);
		}
		finally
		{
			_applying = false;
		}
	}

	private static bool _applying;

	/// Commits the whole selection as one operation via the protected
	/// whole-selection commit, falling back to per-row changes when that is
	/// unavailable or fails.
	internal static void Select(ListBox list, System.Collections.Generic.List<object> picked)
	{
		if (SetSelected?.Invoke(list, new object[] { picked }) is true)
			return;
		foreach (var dropped in list.SelectedItems.Cast<object>().Where(p => !picked.Contains(p)).ToList())
			list.SelectedItems.Remove(dropped);
		foreach (var added in picked.Where(p => !list.SelectedItems.Contains(p)))
			list.SelectedItems.Add(added);
	}

	private sealed class Anchor
	{
		public object? Item;
	}
}
