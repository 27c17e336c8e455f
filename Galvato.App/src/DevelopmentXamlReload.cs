/*
 * Watches the top-level XAML files of one directory, keyed by their x:Class, and on a 350 ms
 * dispatcher timer pushes attribute edits into open windows and nested controls of that class
 * without restarting. Each tick, every changed file is reparsed and diffed against the version
 * last applied to each live root, or against the startup copy the first time. The diff becomes
 * named-element property sets that are all prepared before any is applied. Structural or
 * inline-text edits throw and are logged as pending until the file compiles back to a shape the
 * diff accepts. Text binding path renames inside typed DataTemplates are also rewritten live and
 * pushed through an inherited attached property, so TextBlocks created later pick them up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Galvato.App;

/// <summary>
/// Überträgt Änderungen an XAML-Dateien während der Entwicklung in bereits geöffnete Fenster.
/// </summary>
public sealed class DevelopmentXamlReload : IDisposable
{
    /// <summary>
    /// Matches "{Binding Name}" or "{Binding Path=Item.Title, Mode=OneWay}": group 1 is the path
    /// and group 2 the optional OneWay/Default mode. Anything with a converter, StringFormat or
    /// TwoWay fails to match, so the edit falls back to Prepare, where a leading '{' throws.
    /// </summary>
    private const string TextBindingPattern =
        @"^\{Binding\s+(?:Path\s*=\s*)?([A-Za-z_][A-Za-z0-9_.]*)(?:\s*,\s*Mode\s*=\s*(OneWay|Default))?\s*\}$";

    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// Inherits, so the rules set on a root flow down to every descendant, including TextBlocks
    /// generated later from templates, and the change callback fires on each of them.
    /// </summary>
    private static readonly DependencyProperty InheritedBindingsProperty =
        DependencyProperty.RegisterAttached("InheritedBindings", typeof(BindingRules), typeof(DevelopmentXamlReload),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, InheritedBindingsChanged));

    private readonly string log;
    /// <summary>
    /// Created lazily by TrackTextBindings; Dispose treats null as nothing tracked.
    /// </summary>
    private ConditionalWeakTable<FrameworkElement, BindingRules> bindingRules;
    /// <summary>
    /// Keyed by the full x:Class name; the value holds the startup baseline and the latest parsed
    /// copy.
    /// </summary>
    private readonly Dictionary<string, Source> sources = new();
    /// <summary>
    /// Per live root, the document last applied for each class name; roots are held weakly, so
    /// closed windows do not keep entries alive.
    /// </summary>
    private readonly ConditionalWeakTable<FrameworkElement, Dictionary<string, XDocument>> applied = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(350) };

    public DevelopmentXamlReload(string directory, string log = null)
    {
        this.log = log;
        // If two files declare the same x:Class, the one enumerated last wins; files without
        // x:Class are ignored.
        foreach (string path in Directory.EnumerateFiles(directory, "*.xaml", SearchOption.TopDirectoryOnly))
        {
            // A malformed file here throws out of the constructor, since nothing catches it.
            XDocument document = Read(path);
            string className = document.Root?.Attribute(Xaml + "Class")?.Value;
            if (className != null)
                sources[className] = new Source(path, document);
        }

        // DispatcherTimer ticks on the dispatcher of the creating thread, so Refresh runs where it
        // may touch the windows.
        timer.Tick += (_, _) => Refresh();
    }

    public void Start()
    {
        // Applies pending edits at once instead of waiting for the first tick.
        Refresh();
        timer.Start();
    }

    public void Refresh()
    {
        foreach (var (className, source) in sources)
        {
            try
            {
                // Reparsing only on a new write time keeps unchanged files cheap; if Read throws
                // on a half-saved file, LastWrite is not updated, so the next tick retries.
                DateTime lastWrite = File.GetLastWriteTimeUtc(source.Path);
                if (lastWrite != source.LastWrite)
                {
                    source.Current = Read(source.Path);
                    source.LastWrite = lastWrite;
                }

                XDocument current = source.Current;
                // Nested controls are searched only once the file differs from the baseline or has
                // a pending failure; otherwise only windows of this class are visited.
                bool includeNested = !XNode.DeepEquals(source.Baseline, current) || source.LastFailure != null;
                foreach (FrameworkElement root in FindRoots(className, includeNested))
                {
                    // Every refresh of a main window collapses its element named Footer.
                    if (root is MainWindow mainWindow && mainWindow.FindName("Footer") is FrameworkElement footer)
                        footer.Visibility = Visibility.Collapsed;

                    if (root is LibraryWindow library && library.RefreshSourceButtonAppearance())
                        WriteLog("Playlist-Manager: Hover-Darstellung im geöffneten Dialog aktualisiert.");

                    Dictionary<string, XDocument> appliedDocuments = applied.GetOrCreateValue(root);
                    // A root seen for the first time is compared against the baseline, the file as
                    // read at construction.
                    XDocument previous = appliedDocuments.GetValueOrDefault(className) ?? source.Baseline;
                    if (XNode.DeepEquals(previous, current))
                        continue;

                    var edits = new List<Edit>();
                    // Compare throws on structural changes before anything is touched.
                    Compare(previous.Root, current.Root, true, edits);
                    // All lookups and conversions run before any Apply, so a failing edit leaves
                    // the element as it was.
                    Change[] changes = edits.Select(edit => Prepare(root, edit)).ToArray();
                    TextBindingEdit[] bindingEdits = ReadTextBindings(previous, current);
                    // Tracked edits are measured from the baseline, because newly generated
                    // TextBlocks come from the compiled template and still carry the baseline
                    // paths.
                    TextBindingEdit[] trackedEdits = ReadTextBindings(source.Baseline, current);
                    Change[] bindingChanges = PrepareTextBindings(root, bindingEdits);

                    foreach (Change change in changes)
                        change.Apply();
                    foreach (Change change in bindingChanges)
                        change.Apply();

                    TrackTextBindings(root, trackedEdits);
                    // Recorded so the next tick compares from here and the DeepEquals check above
                    // skips this root.
                    appliedDocuments[className] = current;
                    source.LastFailure = null;
                    WriteLog(Path.GetFileName(source.Path) + ": Layout im bestehenden Fenster aktualisiert.");
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A repeated identical failure is not logged again, keeping the log from growing
                // every 350 ms while the file stays broken.
                if (source.LastFailure == ex.Message)
                    continue;

                source.LastFailure = ex.Message;
                WriteLog(Path.GetFileName(source.Path) + ": Änderung bleibt ausstehend. " + ex.Message);
            }
        }
    }

    private IEnumerable<FrameworkElement> FindRoots(string name, bool includeNested)
    {
        foreach (Window window in Application.Current.Windows)
        {
            if (window.GetType().FullName == name)
                yield return window;

            // Descendants are also searched when some already-applied root has this type, so
            // controls updated earlier keep receiving edits.
            if (!includeNested && !applied.Any(pair => pair.Key.GetType().FullName == name))
                continue;

            foreach (FrameworkElement element in Descendants(window).OfType<FrameworkElement>())
            {
                // The window itself was yielded above, so it is excluded here.
                if (element != window && element.GetType().FullName == name)
                    yield return element;
            }
        }
    }

    /// <summary>
    /// Depth-first walk over both visual and logical children; the visited set stops elements that
    /// appear in both trees from being yielded twice.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var pending = new Stack<DependencyObject>();
        var visited = new HashSet<DependencyObject>();
        pending.Push(root);
        while (pending.TryPop(out DependencyObject current))
        {
            if (!visited.Add(current))
                continue;

            yield return current;

            if (current is Visual or Visual3D)
            {
                // Pushed in reverse, so children pop in index order.
                for (int index = VisualTreeHelper.GetChildrenCount(current) - 1; index >= 0; index--)
                    pending.Push(VisualTreeHelper.GetChild(current, index));
            }

            if (current is FrameworkElement or FrameworkContentElement)
            {
                // Logical children can be plain content such as strings; only dependency objects
                // are followed.
                foreach (DependencyObject child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                    pending.Push(child);
            }
        }
    }

    private static void InheritedBindingsChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not TextBlock text)
            return;

        // Deferred to Loaded priority so the DataContext and template bindings exist; the property
        // is reread because Dispose may have cleared it meanwhile.
        text.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (text.GetValue(InheritedBindingsProperty) is not BindingRules rules)
                return;

            try
            {
                // Walks the TextBlock and its inline Runs.
                foreach (Change change in PrepareTextBindings(text, rules.Edits))
                    change.Apply();
            }
            catch (InvalidDataException)
            {
            }
        }));
    }

    /// <summary>
    /// Returns an edit only for TextBlock or Run inside a DataTemplate whose DataType is "{x:Type
    /// prefix:Name}" mapped to a clr-namespace, when both Text values match the binding pattern
    /// with the same mode. Example: prefix mapped to "clr-namespace:My.Models;assembly=M" and type
    /// "prefix:Item" gives DataType "My.Models.Item".
    /// </summary>
    private static TextBindingEdit ReadTextBinding(XElement before, XElement after)
    {
        string elementName = after.Name.LocalName;
        if (elementName is not ("TextBlock" or "Run"))
            return null;

        XElement template = after.Ancestors().FirstOrDefault(element => element.Name.LocalName == "DataTemplate");
        string dataType = (string)template?.Attribute("DataType");
        if (dataType == null || !dataType.StartsWith("{x:Type ") || !dataType.EndsWith('}'))
            return null;

        // [8..^1] strips the 8-character "{x:Type " and the closing brace.
        string[] typeParts = dataType[8..^1].Trim().Split(':');
        if (typeParts.Length != 2)
            return null;

        string clrNamespace = template.GetNamespaceOfPrefix(typeParts[0])?.NamespaceName;
        if (clrNamespace == null || !clrNamespace.StartsWith("clr-namespace:"))
            return null;

        Match beforeMatch = Regex.Match((string)before.Attribute("Text") ?? "", TextBindingPattern);
        Match afterMatch = Regex.Match((string)after.Attribute("Text") ?? "", TextBindingPattern);
        if (!beforeMatch.Success || !afterMatch.Success || beforeMatch.Groups[2].Value != afterMatch.Groups[2].Value)
            return null;

        return new TextBindingEdit(
            clrNamespace.Substring(14).Split(';')[0] + "." + typeParts[1],
            after.Name.LocalName,
            beforeMatch.Groups[1].Value,
            afterMatch.Groups[1].Value,
            afterMatch.Groups[2].Value == "OneWay" ? BindingMode.OneWay : BindingMode.Default);
    }

    private static TextBindingEdit[] ReadTextBindings(XDocument before, XDocument after)
        => before.Descendants().Zip(after.Descendants())
            .Select(pair => ReadTextBinding(pair.First, pair.Second))
            .OfType<TextBindingEdit>()
            .Where(edit => edit.Before != edit.After)
            .Distinct()
            .ToArray();

    private static Change[] PrepareTextBindings(DependencyObject root, TextBindingEdit[] edits)
    {
        if (edits.Length == 0)
            return Array.Empty<Change>();

        var changes = new List<Change>();
        foreach (DependencyObject target in Descendants(root))
        {
            DependencyProperty property = target is TextBlock ? TextBlock.TextProperty
                : target is Run ? Run.TextProperty
                : null;
            if (property == null)
                continue;

            object context = target is FrameworkElement element
                ? element.DataContext
                : ((FrameworkContentElement)target).DataContext;
            Binding binding = BindingOperations.GetBinding(target, property);
            // Only plain DataContext path bindings qualify; bindings with an explicit source,
            // converter or format are left alone.
            if (context == null || binding == null || binding.Source != null || binding.RelativeSource != null ||
                !string.IsNullOrEmpty(binding.ElementName) || binding.Converter != null || binding.StringFormat != null)
                continue;

            // Matches on the runtime DataContext type, the element type name and the old path.
            TextBindingEdit edit = edits.FirstOrDefault(item =>
                item.DataType == context.GetType().FullName &&
                item.Element == target.GetType().Name &&
                item.Before == binding.Path?.Path);
            if (edit == null)
                continue;

            Type type = context.GetType();
            // Walks the new path through property types, e.g. "Album.Title" needs Album on the
            // context type and Title on Album's type; a missing step throws, so none of these
            // changes are applied.
            foreach (string part in edit.After.Split('.'))
            {
                Type propertyType = type.GetProperty(part)?.PropertyType;
                if (propertyType == null)
                    throw new InvalidDataException("Bindung noch nicht verfügbar: " + edit.After);
                type = propertyType;
            }

            // The replacement binding keeps only the path and mode.
            changes.Add(new Change(target, property, () =>
                BindingOperations.SetBinding(target, property, new Binding(edit.After) { Mode = edit.Mode })));
        }

        return changes.ToArray();
    }

    private void TrackTextBindings(FrameworkElement root, TextBindingEdit[] edits)
    {
        bindingRules ??= new ConditionalWeakTable<FrameworkElement, BindingRules>();
        // The same BindingRules instance stays attached to a root; only its edit list is replaced.
        BindingRules rules = bindingRules.GetOrCreateValue(root);
        rules.Edits = edits;
        root.SetValue(InheritedBindingsProperty, rules);
    }

    private static XDocument Read(string path)
    {
        // A DTD makes the load throw, and no external resources are resolved.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        using XmlReader reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }

    private static void Compare(XElement before, XElement after, bool root, List<Edit> edits)
    {
        // Element names and child counts must match at every level; the whole diff is rejected
        // otherwise.
        if (before.Name != after.Name || before.Elements().Count() != after.Elements().Count())
            throw new InvalidDataException("Die geänderte Elementstruktur benötigt einen neuen Programmstart.");

        string name = (string)after.Attribute(Xaml + "Name") ?? (string)after.Attribute("Name");
        // Inline text is compared trimmed and concatenated, so whitespace-only reformatting
        // passes.
        if (string.Concat(before.Nodes().OfType<XText>().Select(text => text.Value.Trim())) !=
            string.Concat(after.Nodes().OfType<XText>().Select(text => text.Value.Trim())))
            throw new InvalidDataException("Geänderter Inline-Inhalt benötigt einen neuen Programmstart.");

        // The union includes removed attributes, whose new value is null and later clears the
        // property.
        foreach (XName attributeName in before.Attributes().Select(attribute => attribute.Name)
                     .Union(after.Attributes().Select(attribute => attribute.Name)))
        {
            string oldValue = (string)before.Attribute(attributeName);
            string newValue = (string)after.Attribute(attributeName);
            if (oldValue == newValue)
                continue;

            // Binding path renames handled by ReadTextBinding are not turned into plain property
            // edits.
            if (attributeName == "Text" && ReadTextBinding(before, after) != null)
                continue;

            // Namespaced attributes, Name changes and edits on unnamed non-root elements throw,
            // since the live object cannot be located or renamed.
            if (attributeName.NamespaceName.Length > 0 || attributeName.LocalName == "Name" || !root && name == null)
                throw new InvalidDataException("Die Änderung muss an einem benannten Steuerelement erfolgen.");

            // A null name marks the root element itself.
            edits.Add(new Edit(root ? null : name, attributeName.LocalName, newValue));
        }

        foreach (var (beforeChild, afterChild) in before.Elements().Zip(after.Elements()))
            Compare(beforeChild, afterChild, false, edits);
    }

    private static Change Prepare(FrameworkElement root, Edit edit)
    {
        // FindName searches the root's name scope.
        DependencyObject target = edit.Name == null ? root : root.FindName(edit.Name) as DependencyObject;
        if (target == null)
            throw new InvalidDataException("Steuerelement nicht gefunden: " + edit.Name);

        DependencyProperty property = DependencyPropertyDescriptor
            .FromName(edit.Property, target.GetType(), target.GetType())?.DependencyProperty;
        if (property == null || property.ReadOnly)
            throw new InvalidDataException("Eigenschaft kann nicht live aktualisiert werden: " + edit.Property);

        // Null means the attribute was removed, so the local value is cleared.
        if (edit.Value == null)
            return new Change(target, property, () => target.ClearValue(property));

        if (edit.Value.StartsWith("{DynamicResource ", StringComparison.Ordinal) && edit.Value.EndsWith('}') &&
            target is FrameworkElement element)
        {
            // [17..^1] strips "{DynamicResource " and the brace; the key must resolve now, and the
            // reference then follows later resource changes.
            string key = edit.Value[17..^1].Trim();
            if (element.TryFindResource(key) == null)
                throw new InvalidDataException("Ressource nicht gefunden: " + key);

            return new Change(target, property, () => element.SetResourceReference(property, key));
        }

        object value;
        if (edit.Value.StartsWith("{StaticResource ", StringComparison.Ordinal) && edit.Value.EndsWith('}'))
        {
            // [16..^1] strips "{StaticResource "; FindResource throws when the key is missing,
            // which Refresh catches.
            value = root.FindResource(edit.Value[16..^1].Trim());
        }
        else
        {
            if (edit.Value.StartsWith('{'))
                throw new InvalidDataException("Diese Markuperweiterung benötigt einen neuen Programmstart.");

            // Converted with the invariant culture, e.g. Margin "4,8" becomes a Thickness with
            // left/right 4 and top/bottom 8.
            value = property.PropertyType == typeof(object) || property.PropertyType == typeof(string)
                ? edit.Value
                : TypeDescriptor.GetConverter(property.PropertyType)
                    .ConvertFromString(null, CultureInfo.InvariantCulture, edit.Value);
        }

        // Checks the property type and any registered validation callback before the change is
        // queued.
        if (!property.IsValidValue(value))
            throw new InvalidDataException("Ungültiger Wert: " + edit.Property);

        return new Change(target, property, () => target.SetValue(property, value));
    }

    private void WriteLog(string message)
    {
        if (log == null)
            return;

        try
        {
            // Each line carries local time and the process id; I/O failures are swallowed so
            // logging never breaks a refresh.
            File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} PID {Environment.ProcessId} · {message}{Environment.NewLine}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void Dispose()
    {
        timer.Stop();
        if (bindingRules == null)
            return;

        // Clearing the inherited property stops descendants from receiving rules; the deferred
        // callback then finds null and returns.
        foreach (var (element, _) in bindingRules)
            element.ClearValue(InheritedBindingsProperty);
        bindingRules.Clear();
    }

    /// <summary>
    /// Baseline is the file as read at construction; Current is the latest parse.
    /// </summary>
    private sealed record Source(string Path, XDocument Baseline)
    {
        /// <summary>
        /// Message of the last logged failure; null when the last refresh succeeded.
        /// </summary>
        public string LastFailure { get; set; }
        public DateTime LastWrite { get; set; } = File.GetLastWriteTimeUtc(Path);
        public XDocument Current { get; set; } = Baseline;
    }

    private sealed class BindingRules
    {
        public TextBindingEdit[] Edits { get; set; } = Array.Empty<TextBindingEdit>();
    }

    /// <summary>
    /// DataType is a full type name, Element is TextBlock or Run, and Before/After are binding
    /// paths.
    /// </summary>
    private sealed record TextBindingEdit(string DataType, string Element, string Before, string After, BindingMode Mode);

    private sealed record Edit(string Name, string Property, string Value);

    /// <summary>
    /// A prepared change; Apply performs the set or clear on Target.
    /// </summary>
    private sealed record Change(DependencyObject Target, DependencyProperty Property, Action Apply);
}
