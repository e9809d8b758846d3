namespace AX;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>A slider for whole-shape opacity, shown as a 0-100 percentage, with the figure on the right always showing the percentage.</summary>
public sealed class OpacityField : DockPanel
{
	/// <summary>The top of the percentage range.</summary>
	public const double Max = 100;

	public OpacityField()
	{
		_slider = new Slider
		{
			Minimum = 0,
			Maximum = Max,
			SmallChange = 5,
			LargeChange = 10,
			IsSnapToTickEnabled = true,
			TickFrequency = 5,
			IsMoveToPointEnabled = true,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
		};
		_value = new TextBlock();

		AutomationProperties.SetName(_slider, "불투명도");
		_slider.Margin = new System.Windows.Thickness(0, 0, 8, 0);
		_slider.ValueChanged += (_, e) =>
		{
			Show(e.NewValue);
			if (!_syncing)
			{
				ValueChanged?.Invoke(this, e.NewValue);
			}
		};

		DockPanel.SetDock(_value, System.Windows.Controls.Dock.Right);
		Children.Add(_value);
		Children.Add(_slider);
		Show(_slider.Value);
		Loaded += (_, _) => Restyle();
	}

	readonly Slider _slider;
	readonly TextBlock _value;
	bool _syncing;

	void Show(double value) => _value.Text = $"{Clean(value):0}%";

	/// <summary>The opacity as a 0-100 percentage. Setting it from code does not raise <see cref="ValueChanged"/>.</summary>
	public double Value
	{
		get => _slider.Value;
		set
		{
			_syncing = true;
			try
			{
				_slider.Value = Clean(value);
			}
			finally
			{
				_syncing = false;
			}
		}
	}

	/// <summary>Raised when the movement comes through the slider itself, not when a caller points an existing panel at a different shape.</summary>
	public event System.EventHandler<double>? ValueChanged;

	/// <summary>An opacity that has been through a text box, a model binding, or an import can be anything at all - past either end, or not a number - so it is rounded and brought back inside the range here rather than trusted.</summary>
	public static double Clean(double value)
	{
		if (!double.IsFinite(value))
		{
			return Max;
		}
		return Math.Clamp(Math.Round(value), 0, Max);
	}

	void Restyle()
	{
		if (TryFindResource("Value") is Style value)
		{
			_value.Style = value;
		}
	}
}
