/*
 * Dialog that asks for a custom category name. It shows the original name and prefills the input
 * with the existing custom name, or else with the original's display form with leading '|' and
 * spaces trimmed. Save passes the text through CategoryNames.Validate. On success the result
 * becomes CategoryName and the dialog closes with true; on an InvalidDataException the localized
 * message is shown inline.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Galvato.Core;

namespace Galvato.App;

public partial class CategoryNameWindow : Window
{
    public string CategoryName { get; private set; } = "";
    public CategoryNameWindow(string original, string? custom)
    {
        InitializeComponent();
        OriginalName.Text = original;
        OriginalName.ToolTip = original;
        UiLocalizer.SetIgnore(OriginalName, true);
        NameInput.Text = custom ?? ChannelCountries.Display(original).Display.TrimStart('|', ' ');
        // Passes true when the red channel of the surface background is below 128; the cast
        // requires that background to be a SolidColorBrush.
        SourceInitialized += (_, _) => NativeTheme.Apply(this, ((System.Windows.Media.SolidColorBrush)DialogSurface.Background).Color.R < 128);
        Loaded += (_, _) => { NameInput.Focus(); NameInput.SelectAll(); };
    }
    void Name_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still wiring up named elements, so the
        // handler bails out until both exist.
        if (SaveName == null || ErrorText == null) return;
        SaveName.IsEnabled = !string.IsNullOrWhiteSpace(NameInput.Text);
        // Editing hides any earlier validation error.
        ErrorText.Visibility = Visibility.Hidden;
    }
    void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void Close_Click(object sender, RoutedEventArgs e) => Close();
    void Save_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a dialog opened with ShowDialog.
        try { CategoryName = CategoryNames.Validate(NameInput.Text); DialogResult = true; }
        catch (InvalidDataException ex) { ErrorText.Text = Loc.T(ex.Message); ErrorText.Visibility = Visibility.Visible; }
    }
}
