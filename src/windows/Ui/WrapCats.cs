/*
 * Lays children out left to right and starts a new line when the next child would pass the row's
 * width. Measure and arrange run the same wrapping walk with an 8px gap both ways, so arranged
 * positions match the measured size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace EvveTec.Ui;

/// <summary>
/// Genre chips wrap onto as many lines as the row is wide, instead of clipping the last ones
/// off the right edge.
/// </summary>
internal sealed class WrapCats : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double x = 0, y = 0, lineH = 0, widest = 0;
        foreach (UIElement c in Children)
        {
            c.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            Size s = c.DesiredSize;
            // The x > 0 test keeps a child wider than the row on its own line instead of first
            // emitting an empty line.
            if (x > 0 && x + s.Width > availableSize.Width)
            {
                y += lineH + 8;
                x = 0; lineH = 0;
            }
            // x counts a trailing gap, so two 50px chips make widest 116, not 108.
            x += s.Width + 8;
            lineH = Math.Max(lineH, s.Height);
            widest = Math.Max(widest, x);
        }
        // With infinite width there is nothing to cap against, so the widest line is reported as
        // is.
        return new Size(Math.Min(widest, double.IsInfinity(availableSize.Width) ? widest : availableSize.Width), y + lineH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, lineH = 0;
        foreach (UIElement c in Children)
        {
            Size s = c.DesiredSize;
            if (x > 0 && x + s.Width > finalSize.Width) { y += lineH + 8; x = 0; lineH = 0; }
            c.Arrange(new Rect(x, y, s.Width, s.Height));
            x += s.Width + 8;
            lineH = Math.Max(lineH, s.Height);
        }
        return finalSize;
    }
}
