/*
 * Grows any FrameworkElement whose attached Scale value is set. Setting Scale gives the element a
 * centred ScaleTransform and, once the element is loaded, hooks mouse enter and leave a single
 * time. Entering animates both axes to Scale over 120 ms with an ease-out curve, and leaving
 * animates them back to 1.
 */
namespace EVRARO;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>
/// 마우스를 올린 컨트롤을 부드럽게 키운다.
/// <para>
/// Margin 대신 렌더 변환을 바꾸므로 레이아웃을 다시 하지 않고 합성만 바뀐다.
/// </para>
/// </summary>
public static class HoverGrow {
  /// <summary>
  /// With the default of 1.0 the element does not grow. Each change reruns OnScaleChanged, and the
  /// handlers read the current value when the mouse enters.
  /// </summary>
  public static readonly DependencyProperty ScaleProperty = DependencyProperty.RegisterAttached(
      "Scale", typeof(double), typeof(HoverGrow), new PropertyMetadata(1.0, OnScaleChanged));

  public static double GetScale(DependencyObject element) => (double)element.GetValue(ScaleProperty);
  public static void SetScale(DependencyObject element, double value) => element.SetValue(ScaleProperty, value);

  /// <summary>
  /// This flag keeps repeated Scale changes from adding duplicate mouse handlers.
  /// </summary>
  static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached(
      "Hooked", typeof(bool), typeof(HoverGrow), new PropertyMetadata(false));

  static void OnScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
    if (d is not FrameworkElement element)
      return;
    element.RenderTransformOrigin = new(.5, .5);
    // A frozen transform or one that is not a scale cannot be animated, so it is replaced.
    if (element.RenderTransform is not ScaleTransform || element.RenderTransform.IsFrozen)
      element.RenderTransform = new ScaleTransform(1, 1);
    if (element.IsLoaded)
      Hook(element);
    else
      element.Loaded += delegate { Hook(element); };
  }

  /// <summary>제어 틀에 입힌 스타일에서는 안쪽 요소가 아니라 제어 틀에 마우스가 걸리므로 그쪽을 맡는다.</summary>
  static void Hook(FrameworkElement element) {
    if ((bool)element.GetValue(HookedProperty))
      return;
    element.SetValue(HookedProperty, true);
    var source = element.TemplatedParent as UIElement ?? element;
    source.MouseEnter += delegate { Grow(element, GetScale(element)); };
    source.MouseLeave += delegate { Grow(element, 1); };
    // MouseEnter will not fire if the pointer is already inside, so the element grows at once.
    if (source.IsMouseOver)
      Grow(element, GetScale(element));
  }

  static void Grow(FrameworkElement element, double to) {
    // If the transform was later swapped for an unanimatable one, nothing is animated.
    if (element.RenderTransform is not ScaleTransform transform || transform.IsFrozen)
      return;
    var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
    var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
    // X and Y use the same animation so the element keeps its proportions. BeginAnimation replaces
    // a running animation from its current value, so a quick leave reverses smoothly.
    transform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
    transform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
  }
}
