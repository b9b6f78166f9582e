/*
 * Lets any code open or close a card-style modal by raising static events that a subscriber
 * renders, so Show and Close have no effect while nobody is subscribed. Message and Confirm each
 * build a title, body text and full-width buttons, and pass them to Show at width 420.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvveTec.Ui;

/// <summary>
/// Modal host: raises ShowRequested/CloseRequested for the app shell to render,
/// so any code can open a card-style modal.
/// </summary>
public static class Modal
{
    public static event Action<UIElement, double>? ShowRequested;
    public static event Action? CloseRequested;

    public static void Show(UIElement content, double width = 460)
    {
        ShowRequested?.Invoke(content, width);
    }

    public static void Close()
    {
        CloseRequested?.Invoke();
    }

    public static void Message(string title, string body, string button = "OK")
    {
        var btn = Ui.PrimaryButton(button, null, Close);
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        Show(Ui.VStack(14,
            Ui.Title(title, 22),
            Ui.Body(body),
            btn), 420);
    }

    public static void Confirm(string title, string body, string confirmLabel, Action onConfirm, bool danger = false)
    {
        // Close is raised before onConfirm, so if the callback shows another modal, the close
        // request for this one comes first rather than after it.
        var okBtn = Ui.PrimaryButton(confirmLabel, null, () => { Close(); onConfirm(); });
        if (danger) okBtn.Background = Theme.Brush(Theme.P.Danger);
        okBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        var cancel = Ui.OutlineButton("CANCEL", null, Close);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        Show(Ui.VStack(14, Ui.Title(title, 22), Ui.Body(body), okBtn, cancel), 420);
    }
}
