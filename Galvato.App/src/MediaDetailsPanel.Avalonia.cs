/*
 * Title details control with bindable Title and Availability properties. Availability defaults to
 * an empty string. SetCompact switches the brand area, logo and title text between a compact
 * layout and a full-size one.
 */
using System.Windows;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

public partial class MediaTitleDetails : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(OnDemandTitle), typeof(MediaTitleDetails));

    public static readonly DependencyProperty AvailabilityProperty =
        DependencyProperty.Register(nameof(Availability), typeof(string), typeof(MediaTitleDetails), new PropertyMetadata(""));

    public MediaTitleDetails()
    {
        InitializeComponent();
    }

    public OnDemandTitle Title
    {
        get => (OnDemandTitle)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Availability
    {
        get => (string)GetValue(AvailabilityProperty);
        set => SetValue(AvailabilityProperty, value);
    }

    public void SetCompact(bool compact)
    {
        // Compact sets the brand minimum height and the logo maximum height to 64, with an 8
        // bottom margin and a 30 font size; full size uses 142, 28 and 52.
        TitleBrand.MinHeight = TitleLogo.MaxHeight = compact ? 64 : 142;
        TitleBrand.Margin = new Thickness(0, 0, 0, compact ? 8 : 28);
        DetailTitle.FontSize = compact ? 30 : 52;
    }
}
