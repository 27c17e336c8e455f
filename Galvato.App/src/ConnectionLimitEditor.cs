/*
 * Builds one inline row that edits a single playlist's stream limit in the host's multi-view
 * settings. The row has a checkbox, a two-character digits-only box and a muted suffix. The
 * constructor fills the controls from the current settings. Commit runs on a checkbox click, on
 * focus loss and on Enter. It writes a new settings value through the host only when the limit
 * actually changes, uses a limit of 0 to clear it, rewrites the box from the stored result, and
 * invokes the optional callback only if the settings differ afterwards.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Caps a playlist's concurrent streams at 1–99 or leaves them unlimited,
/// through <see cref="Galvato.Core.MultiViewPreferences.WithLimit" />.
/// </summary>
public sealed class ConnectionLimitEditor : WrapPanel
{
    private readonly MainWindow host;
    private readonly PlaylistEntry entry;
    private readonly Action? changed;
    private readonly TextBlock suffix;

    public CheckBox Enabled { get; }

    public TextBox Value { get; }

    public ConnectionLimitEditor(MainWindow owner, PlaylistEntry playlist, Action? onChanged = null)
    {
        host = owner;
        entry = playlist;
        changed = onChanged;
        Tag = playlist.Id;
        var limited = host.MultiViewSettings.IsLimited(entry);
        Enabled = new CheckBox { Content = UiText.O("Begrenzen auf"), IsChecked = limited, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontSize = 14 };
        Enabled.SetResourceReference(Control.ForegroundProperty, "Text");
        // An unlimited playlist shows a disabled box holding 1, so ticking the checkbox starts
        // from a usable value. MaxLength 2 and the digit filters keep the text to at most two
        // digits.
        Value = new TextBox { Width = 64, Text = (limited ? host.MultiViewSettings.Limit(entry) : 1).ToString(CultureInfo.CurrentCulture), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsEnabled = limited, MaxLength = 2 };
        AutomationProperties.SetName(Value, Loc.T("Maximale Verbindungen für " + entry.Name));
        suffix = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), FontSize = 14 };
        suffix.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        Enabled.Click += (_, _) => Commit();
        Value.LostKeyboardFocus += (_, _) => Commit();
        Value.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
        };
        // PreviewTextInput does not see pasted text, so the pasting handler below applies the same
        // ASCII-digit rule to clipboard strings.
        Value.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
        DataObject.AddPastingHandler(Value, (_, e) =>
        {
            if (e.DataObject.GetData(typeof(string)) is not string pasted || !pasted.All(char.IsAsciiDigit))
                e.CancelCommand();
        });
        Children.Add(Enabled);
        Children.Add(Value);
        Children.Add(suffix);
        UpdateSuffix();
    }

    /// <summary>Applies the limit shown (1–99, checked; otherwise unlimited) and refreshes the display.</summary>
    public void Commit()
    {
        // IsChecked is a nullable bool, so only an explicit true counts as limited.
        var checkedNow = Enabled.IsChecked == true;
        Value.IsEnabled = checkedNow;
        var settings = host.MultiViewSettings;
        if (!checkedNow)
        {
            if (settings.IsLimited(entry))
                host.SetMultiViewPreferences(settings.WithLimit(entry, 0));
        }
        else if (int.TryParse(Value.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 1 and <= 99)
        {
            if (!settings.IsLimited(entry) || settings.Limit(entry) != parsed)
                host.SetMultiViewPreferences(settings.WithLimit(entry, parsed));
        }
        else if (!settings.IsLimited(entry))
        {
            // Limit but nothing valid yet: 1 (not "unlimited", which is what an empty box would otherwise fall back to).
            host.SetMultiViewPreferences(settings.WithLimit(entry, 1));
        }
        // The box is reset from the stored settings. For example, with a stored limit of 5, typing
        // 0 fails the range check, nothing is written, and the box shows 5 again. When unchecked,
        // a valid typed number such as 42 stays visible, and anything else becomes 1.
        Value.Text = (host.MultiViewSettings.IsLimited(entry) ? host.MultiViewSettings.Limit(entry) : int.TryParse(Value.Text, out var shown) && shown is >= 1 and <= 99 ? shown : 1).ToString(CultureInfo.CurrentCulture);
        UpdateSuffix();
        // settings was captured before any write, so comparing it to the current value tells
        // whether this commit changed anything.
        if (!settings.Equals(host.MultiViewSettings))
            changed?.Invoke();
    }

    private void UpdateSuffix() => suffix.Text = Loc.T(Enabled.IsChecked == true ? "gleichzeitige Streams" : "Unbegrenzt");
}
