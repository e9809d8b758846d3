using System.Windows;
using System.Windows.Media;

namespace AX;

/// <summary>Looks down the visual tree.</summary>
public static class VisualFind
{
	/// <summary>The nearest descendant of the type, breadth first; null when there is none.</summary>
	public static T? Child<T>(DependencyObject root) where T : DependencyObject
	{
		var queue = new Queue<DependencyObject>();
		queue.Enqueue(root);
		while (queue.Count > 0)
		{
			var node = queue.Dequeue();
			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
			{
				var child = VisualTreeHelper.GetChild(node, i);
				if (child is T found) return found;
				queue.Enqueue(child);
			}
		}
		return null;
	}
}
