using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

/// <summary>Picks one theme colour; every change is previewed, and the caller restores the palette afterwards.</summary>
public partial class ColorPickerWindow : Window
{
    /// <summary>Set while the sliders and the hex field are filled from each other, so neither echoes back.</summary>
    private bool updating;

    public event Action<Color>? PreviewChanged;
    public Color SelectedColor { get; private set; }

    public ColorPickerWindow(Color initial, bool light)
    {
        InitializeComponent();
        // The colour belongs to the palette of the current design, which the caller names.
        ThemeName.Text = Loc.T(light ? "Helles Design" : "Dunkles Design");
        SelectedColor = Color.FromRgb(initial.R, initial.G, initial.B);
        SetChannels(SelectedColor);
        Hex.Text = Format(SelectedColor);
        Swatch.Background = new SolidColorBrush(SelectedColor);
        Loaded += (_, _) => { Hex.Focus(); Hex.SelectAll(); };
    }

    void Channel_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent, before the later sliders exist.
        if (updating || Red == null || Green == null || Blue == null || Hex == null) return;
        var color = Color.FromRgb((byte)Red.Value, (byte)Green.Value, (byte)Blue.Value);
        updating = true;
        Hex.Text = Format(color);
        updating = false;
        Show(color);
    }

    void Hex_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (updating || ErrorText == null) return;
        var text = Hex.Text.Trim().TrimStart('#');
        // Only the full six-digit form is taken; shorter input waits for more typing.
        if (text.Length != 6 || !uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        {
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        var color = Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        SetChannels(color);
        Show(color);
    }

    void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    void Apply_Click(object sender, RoutedEventArgs e)
    {
        // An unfinished hex value keeps the dialog open with its hint shown.
        if (ErrorText.Visibility == Visibility.Visible) return;
        DialogResult = true;
    }

    private void SetChannels(Color color)
    {
        updating = true;
        Red.Value = color.R; Green.Value = color.G; Blue.Value = color.B;
        updating = false;
    }

    private void Show(Color color)
    {
        SelectedColor = color;
        ErrorText.Visibility = Visibility.Hidden;
        Swatch.Background = new SolidColorBrush(color);
        PreviewChanged?.Invoke(color);
    }

    private static string Format(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
}
