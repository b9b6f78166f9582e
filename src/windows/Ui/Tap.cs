using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using EvveTec.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace EvveTec.Ui;

/// <summary>Tappable element with hover opacity feedback and keyboard activation.</summary>
public class Tap : Grid
{
    public event Action? Click;
    public event Action? RightClick;
    private readonly double restOpacity;
    private bool IsPill;

    /// <summary>What's inside the tap target.</summary>
    public UIElement? Child
    {
        get => Children.Count > 0 ? Children[0] : null;
        set { Children.Clear(); if (value != null) Children.Add(value); }
    }

    public Tap(UIElement? content = null, double hoverOpacity = 0.82, double? pressed = null)
    {
        restOpacity = 1;
        Background = new SolidColorBrush(Colors.Transparent); // hit-testable area
        Child = content;
        IsTabStop = true;
        UseSystemFocusVisuals = true;

        ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.Hand);

        SizeChanged += (_, e) =>
        {
            // Pills have CornerRadius set to a huge number (e.g. 999);
            // the real radius is set once the layout size is known.
            if (this.CornerRadius.TopLeft >= 500) IsPill = true;
            // IsPill stays true once set, because after the first resize CornerRadius falls below
            // 500 (height 40 gives 20) and could not be detected again. Zero height is skipped.
            if (IsPill && e.NewSize.Height > 0) CornerRadius = new CornerRadius(e.NewSize.Height / 2.0);
        };
        PointerEntered += (_, _) => Opacity = hoverOpacity;
        PointerExited += (_, _) => Opacity = restOpacity;
        PointerCanceled += (_, _) => Opacity = restOpacity;
        if (pressed is { } down)
        {
            PointerPressed += (_, _) => Opacity = down;
            // Release goes back to hover opacity, not rest, because the pointer is still over the
            // target.
            PointerReleased += (_, _) => Opacity = hoverOpacity;
        }

        // Marking the event handled keeps enclosing tappable parents from also reacting.
        Tapped += (_, e) => { e.Handled = true; Click?.Invoke(); };
        RightTapped += (_, e) => { e.Handled = true; RightClick?.Invoke(); };
        // Enter and Space raise Click only. RightClick has no keyboard route.
        KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter || e.Key == Windows.System.VirtualKey.Space) { e.Handled = true; Click?.Invoke(); } };
    }

    /// <summary>Named tap for UIA — reads as a labelled button.</summary>
    public Tap Named(string name) { Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, name); return this; }

    public void Fire() => Click?.Invoke();
}
