/*
 * Translates the text of WPF elements into the current UI language when content loads and again
 * whenever the language changes. Initialize reads the saved language, sets the process cultures
 * and registers class handlers that send newly loaded elements and opened context menus to
 * Localize or Apply. Apply walks the visual tree, the logical tree, context menus and tooltips,
 * and Localize picks the text properties of each element. Translate replaces an unbound, non-empty
 * string through Core.Loc.ToCurrent. Loaded does nothing while the used flag is false; the flag
 * starts as Core.Loc.English and becomes true after any language change.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Galvato.App;
public static class UiLocalizer
{
    /// <summary>
    /// Because the value inherits, setting Ignore on a container excludes its whole subtree from
    /// translation.
    /// </summary>
    public static readonly DependencyProperty IgnoreProperty = DependencyProperty.RegisterAttached("Ignore", typeof(bool), typeof(UiLocalizer), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static bool GetIgnore(DependencyObject element) => (bool)element.GetValue(IgnoreProperty);
    public static void SetIgnore(DependencyObject element, bool value) => element.SetValue(IgnoreProperty, value);

    private static bool used, initialized;

    /// <summary>Initialises the UI language once and applies it to loaded WPF content.</summary>
    /// <param name="dataDirectory">The application data directory.</param>
    public static void Initialize(string dataDirectory)
    {
        // A repeated call returns at once, so the class handlers are registered only once.
        if (initialized) return; initialized = true;
        Core.Loc.SetLanguage(ReadLanguage(dataDirectory)); used = Core.Loc.English; ApplyCulture();
        // New visual or logical subtrees are localised as WPF loads them.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, (RoutedEventHandler)Loaded, true);
        EventManager.RegisterClassHandler(typeof(FrameworkContentElement), FrameworkContentElement.LoadedEvent, (RoutedEventHandler)Loaded, true);
        // Context menus get their own Opened handler, which sends the whole menu through Apply.
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent, (RoutedEventHandler)Loaded, true);
        // Marks translation as in use, so content loaded later is translated too, and then
        // re-translates every open window.
        Core.Loc.Changed += () => { used = true; ApplyCulture(); if (Application.Current != null) foreach (Window window in Application.Current.Windows) Apply(window); };
    }

    /// <summary>
    /// Any file content other than "en" gives "de", as does a missing or unreadable file. For
    /// example, " en\n" is trimmed and gives "en", while "fr" gives "de".
    /// </summary>
    public static string ReadLanguage(string dataDirectory)
    { try { return File.ReadAllText(Path.Combine(dataDirectory, "ui-language.txt")).Trim() == "en" ? "en" : "de"; } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return "de"; } }

    /// <summary>
    /// Write failures are ignored, so the choice is then simply not saved.
    /// </summary>
    public static void SaveLanguage(string dataDirectory, string language)
    { try { Directory.CreateDirectory(dataDirectory); File.WriteAllText(Path.Combine(dataDirectory, "ui-language.txt"), language); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }

    private static void ApplyCulture()
    {
        CultureInfo culture = Core.Loc.Culture;
        // Sets both the current thread's cultures and the defaults for threads created later.
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture = culture;
        if (Application.Current == null) return;
        // Window.Language sets the culture WPF uses inside each window, for example in binding
        // conversions.
        XmlLanguage language = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
        foreach (Window window in Application.Current.Windows) window.Language = language;
    }

    /// <summary>
    /// A ContextMenu gets the full tree walk; any other element gets only its own properties.
    /// </summary>
    private static void Loaded(object sender, RoutedEventArgs e) { if (!used || sender is not DependencyObject item) return; if (item is Window window) window.Language = XmlLanguage.GetLanguage(Core.Loc.Culture.IetfLanguageTag); if (sender is ContextMenu menu) Apply(menu); else Localize(item); }

    /// <summary>Repairs the complete visual, logical, tooltip, and automation tree under one root.</summary>
    /// <param name="root">The root element to inspect.</param>
    public static void Apply(DependencyObject root)
    {
        // Compares by reference, so elements that override Equals are still told apart.
        HashSet<DependencyObject> seen = new(ReferenceEqualityComparer.Instance);
        Stack<DependencyObject> pending = new(); pending.Push(root);
        while (pending.Count > 0)
        {
            DependencyObject item = pending.Pop(); if (!seen.Add(item)) continue; Localize(item);
            // Logical traversal reaches menus and other subtrees hosted outside the visual
            // tree; the seen set prevents duplicate visits when WPF presents an element twice.
            if (item is Visual or Visual3D) for (int index = 0; index < VisualTreeHelper.GetChildrenCount(item); index++) pending.Push(VisualTreeHelper.GetChild(item, index));
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>()) pending.Push(child);
            // Context menus and tooltip objects lie outside both trees until they are shown, so
            // they are pushed explicitly. A plain string tooltip is handled by Translate instead.
            if (item is FrameworkElement element && element.ContextMenu is DependencyObject menu) pending.Push(menu);
            if (item is FrameworkElement localized && localized.ToolTip is DependencyObject tip) pending.Push(tip);
        }
    }

    private static void Localize(DependencyObject item)
    {
        // Text typed into editable fields is user input and is never translated.
        if (GetIgnore(item) || item is TextBox or PasswordBox) return;
        // TextBlock.Text and its single Run.Text share one property value, including after
        // explicit Binding assignment. Translate that value once to avoid ja -> ja·ja growth.
        if (item is TextBlock text && !BindingOperations.IsDataBound(text, TextBlock.TextProperty))
        {
            // Mixed inlines are translated run by run, including runs nested in spans. A single
            // bound Run leaves the TextBlock untouched.
            if (text.Inlines.Count > 1 || text.Inlines.FirstInline is not null and not Run) foreach (Run run in Runs(text.Inlines).ToArray()) Translate(run, Run.TextProperty);
            else if (!(text.Inlines.Count == 1 && text.Inlines.FirstInline is Run single && BindingOperations.IsDataBound(single, Run.TextProperty))) Translate(text, TextBlock.TextProperty);
        }
        else if (item is Run run) { if (!InTextBlock(run)) Translate(run, Run.TextProperty); }
        else if (item is HeaderedItemsControl headerItems) Translate(headerItems, HeaderedItemsControl.HeaderProperty);
        else if (item is HeaderedContentControl headered) { Translate(headered, HeaderedContentControl.HeaderProperty); Translate(headered, ContentControl.ContentProperty); }
        else if (item is ContentControl content) Translate(content, ContentControl.ContentProperty);
        if (item is Window window) Translate(window, Window.TitleProperty);
        if (item is FrameworkElement element) { Translate(element, FrameworkElement.ToolTipProperty); Translate(element, AutomationProperties.NameProperty); }
    }

    /// <summary>
    /// Runs inside a TextBlock, directly or through spans, are already handled by the TextBlock
    /// branch, so this check stops them from being translated twice.
    /// </summary>
    private static bool InTextBlock(Inline inline) => inline.Parent is TextBlock || inline.Parent is Span span && InTextBlock(span);

    private static IEnumerable<Run> Runs(InlineCollection inlines)
    {
        foreach (Inline inline in inlines)
        {
            if (inline is Run run) { yield return run; continue; }
            // Inlines that are neither a Run nor a Span, such as a LineBreak, produce no runs.
            if (inline is Span span) foreach (Run child in Runs(span.Inlines)) yield return child;
        }
    }

    private static void Translate(DependencyObject item, DependencyProperty property)
    {
        // Non-string values, such as element content, and data-bound properties are left alone, so
        // no binding is replaced.
        if (item.GetValue(property) is not string value || value.Length == 0 || BindingOperations.IsDataBound(item, property)) return;
        string translated = Core.Loc.ToCurrent(value);
        // SetCurrentValue keeps the property's value source, and an unchanged result writes
        // nothing, so no change notification is raised.
        if (!ReferenceEquals(translated, value) && translated != value) item.SetCurrentValue(property, translated);
    }
}
