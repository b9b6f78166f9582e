/*
 * Gates an action behind the stored parental PIN. Require runs the action at once when the lock is
 * off or no PIN is set. Otherwise Prompt shows a modal whose Enter key and Continue button both
 * test the typed PIN and either close the modal and run the action, or show an error and clear the
 * field.
 */
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvveTec.Core;

namespace EvveTec.Ui;
/// <summary>Parental PIN prompt.</summary>
public static class Pin
{
    public static void Require(bool lockOn, Action ok, string label = "ENTER PIN TO CONTINUE")
    {
        var pin = AppState.Settings.ParentalPin;
        // Both bypass cases call ok synchronously, so callers get the same callback whether or not
        // a prompt appears.
        if (!lockOn || string.IsNullOrEmpty(pin)) { ok(); return; }
        Prompt(label, entered => entered == pin, ok);
    }

    public static void Prompt(string label, Func<string, bool> check, Action ok)
    {
        var pb = Field.Password("PIN", "••••");
        var err = Ui.Text("Wrong PIN. Try again.", 12, "semi", Theme.P.Accent, alignment: TextAlignment.Left);
        err.Visibility = Visibility.Collapsed;
        void fire()
        {
            // The modal is closed before ok runs; on a mismatch the box is emptied so the next
            // attempt starts blank.
            if (check(pb.Password)) { Modal.Close(); ok(); }
            else { err.Visibility = Visibility.Visible; pb.Password = ""; }
        }
        pb.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) fire(); };
        var go = Ui.PrimaryButton("CONTINUE", onPress: fire); go.HorizontalAlignment = HorizontalAlignment.Stretch;
        var cancel = Ui.OutlineButton("CANCEL", onPress: Modal.Close);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The default label becomes the shorter title "Enter PIN"; any custom label is used as the
        // title unchanged.
        Modal.Show(Ui.VStack(14, Ui.Title(label == "ENTER PIN TO CONTINUE" ? "Enter PIN" : label, 22, null), pb, err, go, cancel), 380);
        // Focus is requested on Loaded, once the box is actually in the shown modal.
        pb.Loaded += (_, _) => pb.Focus(FocusState.Programmatic);
    }
}
