/*
 * Holds the state objects behind MediaCenter's media-card handlers and its settings page. xg keeps
 * a host, playlist and title so its bookmark, watched and download actions can run from menu
 * callbacks, and it tracks which context menu is open through the shared mediaMenu field. xh
 * matches playlist entries against a stored id and source pair. xn builds settings rows into
 * SettingsContent, and the choice buttons and toggles it creates send their clicks through
 * ChoiceSetting, ChoiceOption and ToggleSetting back into xn.fvh. fvh applies a change to the
 * host's MediaExperience, saves it, and reports the outcome in a status text block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galvato.Core;
using WpfAutomationProperties = System.Windows.Automation.AutomationProperties;

namespace Galvato.App;

public partial class MediaCenter
{
    private sealed partial class xg
    {
        internal Task fup()
        {
            // Passes the inverted listed flag and null for the last argument, which is the reverse
            // of how fur calls the same method with the watched flag.
            return fty.Host.SetMediaBookmarkAsync(playlist.Id, title, !listed, null);
        }

        /// <summary>
        /// Passes fur to fuf as a delegate rather than starting the bookmark task here.
        /// </summary>
        internal async void fuq()
        {
            await fuf(fur);
        }

        /// <summary>
        /// Any other menu still registered in the shared mediaMenu field is closed before this one
        /// replaces it, so the single field never loses track of an open menu.
        /// </summary>
        internal void fuu(object sender, RoutedEventArgs e)
        {
            if ((object)this.fty.mediaMenu != (object)this.menu)
                this.fty.CloseMediaMenu();

            this.fty.mediaMenu = this.menu;
        }

        internal void fuv(object sender, RoutedEventArgs e)
        {
            // The shared field is cleared only while it still points at this menu, so a newer menu
            // registered by another card's fuu stays tracked.
            if ((object)this.fty.mediaMenu == (object)this.menu)
                this.fty.mediaMenu = (ContextMenu)null;

            // The card's Tag is reset only when it holds exactly the "open" marker, and any other
            // Tag value is left alone.
            if (!object.Equals((object)((FrameworkElement)this.card).Tag, (object)"open"))
                return;
            ((FrameworkElement)this.card).Tag = (object)null;
        }

        internal Task fur()
        {
            MainWindow host = fty.Host;
            string id = playlist.Id;
            OnDemandTitle onDemandTitle = title;
            // Sends the inverse of the current watched state, so each call flips it; null is
            // passed in the listed position.
            bool? seen = !watched;
            return host.SetMediaBookmarkAsync(id, onDemandTitle, null, seen);
        }

        internal async void fus()
        {
            await fuf(fut);
        }

        internal Task fut()
        {
            // The download starts from the title's ResumeEpisode.
            return fty.Host.QueueDownloadAsync(playlist, title, title.ResumeEpisode);
        }
    }

    private sealed class xh
    {
        public (string?, PlaylistSource?) key;

        internal bool fuw(PlaylistEntry item)
        {
            // Both the entry id and its playlist source must equal the stored pair; an entry whose
            // id matches but comes from another source is rejected.
            return item.Id == key.Item1 && item.Playlist.Source == key.Item2;
        }
    }

    private sealed class xn
    {
        public MainWindow host;
        public TextBlock status;
        public MediaCenter fvg;

        /// <summary>
        /// Reads the host's current experience, passes it through the change function and saves the
        /// result. Any exception, whether thrown by change or by the save, is caught and shown as
        /// the failure text, so callers never see it.
        /// </summary>
        internal async Task fvh(Func<MediaExperience, MediaExperience> change)
        {
            try
            {
                MainWindow host = this.host;
                MediaExperience experience = host.Experience;
                var temp = change.Invoke(experience);
                await host.SetExperienceAsync(temp);
                status.Text = Loc.T("Einstellungen gespeichert.");
            }
            catch
            {
                status.Text = Loc.T("Einstellungen konnten nicht gespeichert werden.");
            }
        }

        /// <summary>
        /// Section headings are appended to SettingsContent, so the order of calls sets the order
        /// on the page.
        /// </summary>
        internal void fvi(string name)
        {
            TextBlock child = new()
            {
                Text = Loc.T(name),
                FontSize = 22.0,
                FontWeight = FontWeights.SemiBold,
                Margin = new(0.0, 28.0, 0.0, 22.0)
            };

            fvg.SettingsContent.Children.Add(child);
        }

        internal void fvj(string title, FrameworkElement control)
        {
            // Each row has a star-sized label column and a fixed 240-wide control column, which
            // lines up the controls across rows.
            Grid grid1 = new();

            Grid grid2 = grid1;
            grid2.Margin = new(0.0, 0.0, 0.0, 18.0);
            grid2.MinWidth = 360.0;

            grid1.ColumnDefinitions.Add(new()
            {
                Width = new(1.0, GridUnitType.Star)
            });

            grid1.ColumnDefinitions.Add(new()
            {
                Width = new(240.0)
            });

            TextBlock child1 = new()
            {
                Text = Loc.T(title),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0.0, 0.0, 28.0, 0.0)
            };

            grid1.Children.Add(child1);
            Grid.SetColumn(control, 1);
            grid1.Children.Add(control);

            fvg.SettingsContent.Children.Add(grid1);
        }

        internal void fvk<T>(
            string title,
            T current,
            IEnumerable<(string Label, T Value)> options,
            Func<MediaExperience, T, MediaExperience> change)
        {
            // The options are copied into an array once, so the button label and every later menu
            // use the same list.
            ChoiceSetting<T> xo = new()
            {
                owner = this,
                change = change,
                choices = options.ToArray(),
                selected = current
            };

            Button button1 = new();
            Button button = button1;
            Style style = (Style)fvg.FindResource("HubChoice");
            button.Style = style;

            // The first choice whose value equals current supplies the label. When nothing
            // matches, FirstOrDefault yields a default tuple with a null Label, so the text falls
            // back to current's ToString and then to an empty string.
            string label = xo.choices.FirstOrDefault(xo.IsSelected).Label ?? xo.selected?.ToString() ?? "";
            var tempObj = MediaCenter.ChoiceLabel(label);

            button.Content = UiText.O(tempObj);

            button.Padding = new(16.0, 11.0, 16.0, 11.0);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            xo.button = button;

            xo.button.Click += xo.OnClick;
            fvj(title, (FrameworkElement)xo.button);
        }

        internal void fvl(string title, bool current, Func<MediaExperience, bool, MediaExperience> change)
        {
            ToggleSetting xq = new ToggleSetting();
            xq.owner = this;
            xq.change = change;

            CheckBox checkBox1 = new CheckBox();
            CheckBox checkBox = checkBox1;

            checkBox.Style = (Style)this.fvg.FindResource("HubToggle");

            checkBox.IsChecked = new bool?(current);

            var contentText = UiText.O(current ? "Ein" : "Aus");
            checkBox.Content = contentText;

            checkBox.FontSize = 14.0;
            checkBox.VerticalAlignment = VerticalAlignment.Center;
            checkBox.HorizontalAlignment = HorizontalAlignment.Right;
            checkBox.Margin = new System.Windows.Thickness(0.0, 8.0, 12.0, 8.0);

            xq.control = checkBox;

            // The checkbox's visible content says only Ein or Aus, so the localized title is given
            // as its automation name.
            WpfAutomationProperties.SetName((DependencyObject)xq.control, Loc.T(title));
            ((FrameworkElement)xq.control)
                .SetResourceReference(Control.ForegroundProperty, (object)"Text");

            xq.control.Click += xq.OnClick;

            fvj(title, (FrameworkElement)xq.control);
        }
    }

    /// <summary>
    /// selected is updated by ChoiceOption.Choose, so the checkmark in the next opened menu shows
    /// the latest pick.
    /// </summary>
    private sealed class ChoiceSetting<T>
    {
        public T selected;
        public Button button;
        public (string Label, T Value)[] choices;
        public Func<MediaExperience, T, MediaExperience> change;
        public MediaCenter.xn owner;
        public Func<(string Label, T Value), (string, bool, Action)>? toItem;

        internal bool IsSelected((string Label, T Value) o)
        {
            return EqualityComparer<T>.Default.Equals(o.Value, selected);
        }

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // The conversion delegate is created on the first click and reused after that.
            if (toItem == null)
                toItem = ToMenuItem;

            // A new menu is built from the choices on every click and opened at once, next to the
            // button.
            owner.fvg.Menu(button, choices.Select(toItem), false).IsOpen = true;
        }

        internal (string, bool, Action) ToMenuItem((string Label, T Value) o)
        {
            ChoiceOption<T> xp = new ChoiceOption<T>();
            xp.owner = this;
            xp.o = o;
            // Each menu item carries its label, whether it equals the current selection, and the
            // Choose callback bound to that option.
            return (xp.o.Label, EqualityComparer<T>.Default.Equals(xp.o.Value, selected), new Action(xp.Choose));
        }
    }

    private sealed class ChoiceOption<T>
    {
        public (string Label, T Value) o;
        public MediaCenter.ChoiceSetting<T> owner;
        public Func<MediaExperience, MediaExperience>? apply;

        /// <summary>
        /// The selection and the button label change before the save runs, so they show the new
        /// choice even when fvh reports a failure.
        /// </summary>
        internal async void Choose()
        {
            MediaCenter.ChoiceSetting<T> xo = this.owner;
            T obj = o.Value;
            xo.selected = obj;
            xo.button.Content = (object)UiText.O(MediaCenter.ChoiceLabel(o.Label));
            MediaCenter.xn settings = xo.owner;
            Func<MediaExperience, MediaExperience>? func1 = apply;
            Func<MediaExperience, MediaExperience> func2;
            if (func1 == null)
            {
                // The lambda is cached in apply and reuses this option's value every time it runs.
                Func<MediaExperience, MediaExperience> func = (MediaExperience value) => owner.change(value, o.Value);
                apply = func;
                func2 = func;
            }
            else
                func2 = func1;
            await settings.fvh(func2);
        }
    }

    private sealed class ToggleSetting
    {
        public CheckBox control;
        public Func<MediaExperience, bool, MediaExperience> change;
        public MediaCenter.xn owner;
        public Func<MediaExperience, MediaExperience>? apply;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            // The label follows the checkbox's state after the click, and a null IsChecked counts
            // as off.
            control.Content = (object)UiText.O(control.IsChecked.GetValueOrDefault() ? "Ein" : "Aus");
            // The cached lambda reads IsChecked each time it runs, so one delegate serves both
            // turning the setting on and turning it off.
            await owner.fvh(apply ?? (apply = value => change(value, control.IsChecked.GetValueOrDefault())));
        }
    }
}
