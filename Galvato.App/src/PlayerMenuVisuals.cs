/*
 * Supplies the pieces player menus are built from in code: fixed frozen brushes, text blocks and
 * flat buttons that share one template. Initialize prepares the menu control, while Text and
 * Button create children the caller arranges and fills. The colours are fixed, so the menus keep
 * the same dark look under any application theme.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

/// <summary>Shared look of the player menus: a dark surface with white text, whatever the app theme.</summary>
internal static class PlayerMenuVisuals
{
    /// <summary>
    /// Frozen brushes can be shared by every menu and used from any thread.
    /// </summary>
    public static Brush Surface { get; } = Frozen(Color.FromRgb(32, 32, 32));
    public static Brush Outline { get; } = Frozen(Color.FromRgb(72, 72, 72));
    public static Brush Muted { get; } = Frozen(Color.FromRgb(167, 167, 167));
    /// <summary>Hover surface, the same grey the player menu uses for its Raised key.</summary>
    private static readonly Brush Hover = Frozen(Color.FromRgb(48, 48, 48));
    /// <summary>
    /// Static initializers run in declaration order, so Hover must stay declared above this line or
    /// the template's triggers would get a null brush.
    /// </summary>
    private static readonly ControlTemplate FlatButton = CreateFlatButton();

    /// <summary>Gives menu content white text on a transparent background.</summary>
    public static void Initialize(Control control)
    {
        control.Foreground = Brushes.White;
        control.Background = Brushes.Transparent;
        control.UseLayoutRounding = true;
    }

    /// <summary>
    /// The text is localized here, so callers pass the source-language string.
    /// </summary>
    public static TextBlock Text(string text, double size, FontWeight weight, Thickness margin, bool muted = false) => new()
    {
        Text = Loc.T(text),
        FontSize = size,
        FontWeight = weight,
        Margin = margin,
        Foreground = muted ? Muted : Brushes.White,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>A flat button whose content is set by the caller; it greys on hover.</summary>
    public static Button Button(string automationName)
    {
        var button = new Button
        {
            Template = FlatButton,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand
        };
        // The content is set by the caller, so the automation name is the button's accessible
        // label.
        AutomationProperties.SetName(button, Loc.T(automationName));
        return button;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot be changed afterwards.
        brush.Freeze();
        return brush;
    }

    private static ControlTemplate CreateFlatButton()
    {
        // The name "Surface" is what the hover and focus setters target.
        var border = new FrameworkElementFactory(typeof(Border), "Surface");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // The border's background follows the button's Background until a trigger overrides it.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(System.Windows.Controls.Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(System.Windows.Controls.Control.VerticalContentAlignmentProperty));
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        // Hover and keyboard focus both paint the border with the Hover grey, so mouse and
        // keyboard users see the same highlight.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Hover, "Surface"));
        template.Triggers.Add(hover);
        var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focused.Setters.Add(new Setter(Border.BackgroundProperty, Hover, "Surface"));
        template.Triggers.Add(focused);
        // Sealed once, the template is shared unchanged by every button.
        template.Seal();
        return template;
    }
}
