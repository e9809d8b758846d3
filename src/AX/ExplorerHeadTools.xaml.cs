using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace AX;

/// <summary>
/// The tools column's head: the Image / Video toggles, New folder, Latest
/// (expand only the most recent folder) and Fold. The buttons are public so
/// the explorer can wire their actions; this control only keeps their looks.
/// </summary>
public partial class ExplorerHeadTools : UserControl
	{
		static readonly Geometry FoldGlyphIn = Geometry.Parse("M7,20 L12,15 L17,20 M7,4 L12,9 L17,4");
		static readonly Geometry FoldGlyphOut = Geometry.Parse("M7,15 L12,20 L17,15 M7,9 L12,4 L17,9");

		bool _anyOpen = true;

		public ExplorerHeadTools()
		{
			InitializeComponent();
			Latest.ToolTip = ExplorerLook.LatestTip;
			Latest.Checked += (_, _) => PaintLatest();
			Latest.Unchecked += (_, _) => PaintLatest();
			PaintLatest();
		}

		/// <summary>The Latest glyph is lit when the toggle is on and dimmed when off.</summary>
		void PaintLatest()
		{
			LatestGlyph.Opacity = Latest.IsChecked == true ? 1 : 0.42;
		}

		/// <summary>
		/// Sets the Latest toggle, leaving it alone when it already shows that state.
		/// </summary>
		public void ShowLatest(bool on)
		{
			if (Latest.IsChecked != on) Latest.IsChecked = on;
		}

		/// <summary>
		/// Switches the Fold button between "collapse all" and "expand one level":
		/// the chevron, the tooltip and what an accessibility client is told.
		/// </summary>
		public void ShowFold(bool collapseNext)
		{
			if (collapseNext == _anyOpen) return;
			_anyOpen = collapseNext;
			FoldGlyph.Data = collapseNext ? FoldGlyphIn : FoldGlyphOut;
			Fold.ToolTip = collapseNext ? ExplorerLook.FoldAll : ExplorerLook.FoldStep;
			/// The geometry is decoration: the tooltip carries what a pointing
			/// user still needs, and a screen reader needs the same sentence.
			AutomationProperties.SetName(Fold, collapseNext ? ExplorerLook.FoldAll : ExplorerLook.FoldStep);
		}
	}
