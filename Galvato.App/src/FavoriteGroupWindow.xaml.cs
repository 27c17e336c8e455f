/*
 * Modal dialog that collects a group name. Existing groups are offered without duplicates, and
 * picking one copies it into the text box. Assign validates the text with
 * FavoriteGroups.ValidateName, and only a valid name sets GroupName and closes the dialog with a
 * true result.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Small modal dialog for assigning selected channels to an existing or new group.
/// </summary>
public partial class FavoriteGroupWindow : Window
{
    /// <summary>Validated favourite group selected by the user.</summary>
    public string GroupName { get; private set; } = "";

    public FavoriteGroupWindow(IEnumerable<string> groups, int count)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => NativeTheme.Apply(this, ((SolidColorBrush)Background).Color.R < 128);
        // Duplicates are removed ignoring case, so "News" and "news" appear once.
        Groups.ItemsSource = groups.Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToArray();
        Summary.Text = Loc.T($"{count:N0} ausgewählte Sender");
        Loaded += (_, _) => NameInput.Focus();
    }
    private void Group_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    { if (Groups.SelectedItem is string group) NameInput.Text = group; }
    private void Assign_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An invalid name throws InvalidDataException, and the dialog stays open with the
            // message shown.
            GroupName = FavoriteGroups.ValidateName(NameInput.Text);
            DialogResult = true;
        }
        catch (InvalidDataException error) { Info.Text = Loc.T(error.Message); }
    }
}
