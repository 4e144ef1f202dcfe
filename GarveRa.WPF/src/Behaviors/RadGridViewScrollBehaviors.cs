/*
 * Lets a Telerik RadGridView scroll sideways when the mouse wheel turns with Shift held. Setting
 * the attached flag adds or removes a PreviewMouseWheel handler on the grid. The handler finds the
 * first ScrollViewer under the grid by a depth-first walk of the visual tree and shifts its
 * horizontal offset by the wheel delta.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GarveRa.WPF.Behaviors;

public static class RadGridViewScrollBehaviors
{
    public static readonly DependencyProperty EnableShiftWheelHorizontalScrollProperty =
        DependencyProperty.RegisterAttached(
            "EnableShiftWheelHorizontalScroll",
            typeof(bool),
            typeof(RadGridViewScrollBehaviors),
            new PropertyMetadata(false, OnEnableShiftWheelHorizontalScrollChanged));

    public static bool GetEnableShiftWheelHorizontalScroll(DependencyObject element)
        => (bool)element.GetValue(EnableShiftWheelHorizontalScrollProperty);

    public static void SetEnableShiftWheelHorizontalScroll(DependencyObject element, bool value)
        => element.SetValue(EnableShiftWheelHorizontalScrollProperty, value);

    private static void OnEnableShiftWheelHorizontalScrollChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        // On any element other than a RadGridView the value is stored but has no effect.
        if (d is not Telerik.Windows.Controls.RadGridView gridView)
        {
            return;
        }

        // Detaching first means setting the flag to true twice leaves one handler, and setting it
        // to false leaves none.
        gridView.PreviewMouseWheel -= OnPreviewMouseWheel;

        if (e.NewValue is bool enabled && enabled)
        {
            gridView.PreviewMouseWheel += OnPreviewMouseWheel;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Requires Shift alone; with Ctrl+Shift or with no modifier the grid's own wheel handling
        // runs.
        if (Keyboard.Modifiers != ModifierKeys.Shift)
        {
            return;
        }

        if (sender is not Telerik.Windows.Controls.RadGridView gridView)
        {
            return;
        }

        // The first ScrollViewer found in the grid's visual tree.
        var scrollViewer = FindDescendantScrollViewer(gridView);
        if (scrollViewer is null)
        {
            return;
        }

        // Subtract the delta so that scrolling the wheel down (negative delta) moves the view to the right.
        scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
        // Marking the event handled keeps the grid from also scrolling vertically for the same
        // wheel turn.
        e.Handled = true;
    }

    /// <summary>
    /// Depth-first and pre-order: a child is checked before its own descendants and before later
    /// siblings, so the first match in the first branch wins; returns null when there is none.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is ScrollViewer scrollViewer)
            {
                return scrollViewer;
            }

            var nested = FindDescendantScrollViewer(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }
}
