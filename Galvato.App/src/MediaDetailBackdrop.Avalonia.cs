/*
 * Backdrop image control that exposes a bindable Url. It passes the inner Image's current source
 * out through Source, and re-raises that image's SourceChanged event as its own, with the same
 * arguments.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galvato.App;

public partial class MediaDetailBackdrop : UserControl
{
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(MediaDetailBackdrop));

    public MediaDetailBackdrop()
    {
        InitializeComponent();
    }

    public event EventHandler SourceChanged;

    public string Url
    {
        get => (string)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public ImageSource Source => Image.Source;

    private void Image_SourceChanged(object sender, EventArgs e)
    {
        SourceChanged?.Invoke(this, e);
    }
}
