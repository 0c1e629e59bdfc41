// Part of the Xamarin.Forms stand-in: loads a page's XAML from its assembly's resources and keeps its {Binding}s live,
// so that the console renderer can show and work the page as a phone's screen would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using System.Xml.Linq;

namespace Xamarin.Forms
{
    internal sealed class XamlView
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        private static readonly string[] ValueProperties = { "Text", "IsToggled", "SelectedItem", "Date", "Time", "IsChecked" };
        private static readonly string[] ChangeEvents = { "Toggled", "SelectedIndexChanged", "DateSelected", "TimeSelected", "CheckChanged", "TextChanged" };

        private readonly Page page;
        private readonly XElement root;
        private readonly List<Control> controls = new List<Control>();
        private readonly List<Action> unbind = new List<Action>();

        private XamlView(Page page, XElement root)
        {
            this.page = page;
            this.root = root;
            foreach (var element in Visual(root))
            {
                var value = ValueProperties.Select(p => Binding.Parse((string)element.Attribute(p))).FirstOrDefault(b => b != null);
                var behaviors = element.Elements().Where(e => e.Name.LocalName.EndsWith(".Behaviors")).Elements()
                    .Select(b => new Behavior((string)b.Attribute("EventName"), Binding.Parse((string)b.Attribute("Command")), (string)b.Attribute("CommandParameter")))
                    .Where(b => b.Command != null).ToList();
                if (value != null || behaviors.Count > 0)
                {
                    controls.Add(new Control(element, value, behaviors));
                }
            }
        }

        /// <summary>Loads the XAML whose x:Class is the owner's type, with its style sheets and declared BindingContext.</summary>
        public static void Load(object owner)
        {
            var type = owner.GetType();
            var assembly = type.Assembly;
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml")))
            {
                XDocument document;
                using (var stream = assembly.GetManifestResourceStream(name)) document = XDocument.Load(stream);
                if ((string)document.Root.Attribute(X + "Class") != type.FullName) continue;

                foreach (var sheet in document.Descendants().Where(e => e.Name.LocalName == "StyleSheet"))
                {
                    var path = new Uri(new Uri("res:///" + name), (string)sheet.Attribute("Source")).AbsolutePath.TrimStart('/');
                    using (var stream = assembly.GetManifestResourceStream(path))
                    {
                        if (stream == null) throw new FileNotFoundException($"StyleSheet {path} named by {name} is not a resource of {assembly.GetName().Name}.");
                        // The sheet is only checked to exist and then read. Its rules are not
                        // applied, unlike Xamarin.Forms, which styles the page with them.
                        new StreamReader(stream).ReadToEnd();
                    }
                }

                if (owner is Page page)
                {
                    page.View = new XamlView(page, document.Root);
                    var declared = document.Root.Elements().FirstOrDefault(e => e.Name.LocalName.EndsWith(".BindingContext"))?.Elements().FirstOrDefault();
                    // Only the parameterless constructor runs here. The declared element's
                    // attributes and children are not set, as the XAML loader would set them.
                    if (declared != null) page.BindingContext = Activator.CreateInstance(ResolveType(declared, assembly));
                }
                return;
            }
            throw new FileNotFoundException($"No XAML resource of {assembly.GetName().Name} has x:Class=\"{type.FullName}\".");
        }

        private static Type ResolveType(XElement element, Assembly assembly)
        {
            // The assembly= part of the clr-namespace is dropped, so only types of the page's own
            // assembly resolve and any other type throws.
            var ns = element.Name.NamespaceName.Replace("clr-namespace:", "").Split(';')[0];
            return assembly.GetType(ns + "." + element.Name.LocalName, true);
        }

        /// <summary>Elements of the page itself: resources and item templates are left out.</summary>
        private static IEnumerable<XElement> Visual(XElement element)
        {
            var name = element.Name.LocalName;
            if (name.EndsWith(".Resources") || name.EndsWith(".BindingContext") || name == "DataTemplate") yield break;
            yield return element;
            foreach (var child in element.Elements())
                foreach (var e in Visual(child)) yield return e;
        }

        public void Bind()
        {
            lock (unbind)
            {
                unbind.ForEach(u => u());
                unbind.Clear();
                foreach (var control in controls.Where(c => c.Value != null && c.Behaviors.Any(b => ChangeEvents.Contains(b.Event))))
                {
                    var target = Resolve(control.Value);
                    control.LastValue = target.Value;
                    if (!(target.Owner is INotifyPropertyChanged owner)) continue;
                    // Only the object that owns the path's last member is watched, as it was at
                    // this Bind. Xamarin.Forms bindings also follow changes to earlier parts of
                    // the path.
                    PropertyChangedEventHandler handler = (s, e) =>
                    {
                        if (e.PropertyName != target.Member.Name) return;
                        var value = Resolve(control.Value).Value;
                        if (control.Change(value)) Fire(control, ChangeEvents);
                    };
                    owner.PropertyChanged += handler;
                    unbind.Add(() => owner.PropertyChanged -= handler);
                }
            }
        }

        /// <summary>The lines that the screen shows: each bound path with its value, and each tap.</summary>
        public IEnumerable<string> Render()
        {
            var seen = new HashSet<string>();
            foreach (var element in Visual(root))
            {
                if (element.Attribute("EventName") != null) continue;
                foreach (var attribute in element.Attributes())
                {
                    var binding = Binding.Parse(attribute.Value);
                    var property = attribute.Name.LocalName;
                    if (binding == null || property == "ItemDisplayBinding" || property == "CommandParameter") continue;
                    if (property == "ItemsSource")
                    {
                        if (!seen.Add(binding.Path)) continue;
                        foreach (var line in RenderList(element, binding)) yield return line;
                    }
                    else if (property.EndsWith("Command"))
                    {
                        var parameter = (string)element.Attribute("CommandParameter");
                        var text = "  [tap] " + binding.Path + (parameter == null ? "" : " " + parameter);
                        if (seen.Add(text)) yield return text;
                    }
                    else if (seen.Add(binding.Path))
                    {
                        yield return "  " + binding.Path + " = " + Format(Resolve(binding).Value);
                    }
                }
            }
        }

        private IEnumerable<string> RenderList(XElement element, Binding binding)
        {
            yield return "  " + binding.Path + ":";
            var template = element.Descendants().FirstOrDefault(e => e.Name.LocalName == "DataTemplate");
            var bindings = (template?.Descendants().SelectMany(e => e.Attributes()) ?? Enumerable.Empty<XAttribute>())
                .Select(a => (a.Name.LocalName, Binding: Binding.Parse(a.Value))).Where(a => a.Binding != null).ToList();
            var paths = bindings.Where(a => !a.LocalName.EndsWith("Command") && a.LocalName != "CommandParameter").Select(a => a.Binding.Path).Distinct().ToList();
            var display = Binding.Parse((string)element.Attribute("ItemDisplayBinding"));
            if (paths.Count == 0) paths.Add(display?.Path ?? ".");
            var index = 0;
            foreach (var item in Resolve(binding).Value as IEnumerable ?? new object[0])
            {
                yield return $"    [{index++}] " + string.Join("  ", paths.Select(p => p == "." ? Format(item) : p + "=" + Format(Resolve(item, p).Value)));
            }
            foreach (var tap in bindings.Where(a => a.LocalName.EndsWith("Command")))
            {
                yield return $"  [tap] {tap.Binding.Path} {binding.Path}[N]";
            }
        }

        /// <summary>Taps the command bound at path, with a literal or a path into the page as its parameter.</summary>
        public string Tap(string path, string argument)
        {
            var candidates = Visual(root).Where(e => e.Attributes().Any(a => a.Name.LocalName.EndsWith("Command") && Binding.Parse(a.Value)?.Path == path)).ToList();
            var element = candidates.FirstOrDefault(e => argument == null || (string)e.Attribute("CommandParameter") == argument) ?? candidates.FirstOrDefault();
            if (element != null && !IsAvailable(element)) return path + " is disabled";
            var parameter = argument == null ? (string)element?.Attribute("CommandParameter") : argument;
            if (!(Resolve(new Binding(path)).Value is ICommand command)) return "no command " + path;
            object value = parameter;
            if (parameter != null)
            {
                var target = Resolve(new Binding(parameter));
                if (target.Found) value = target.Value;
            }
            if (command.CanExecute(value)) command.Execute(value);
            return null;
        }

        /// <summary>Types a value into the field bound at path, as a user does: focus, change, leave.</summary>
        public string Set(string path, string text)
        {
            var control = controls.FirstOrDefault(c => c.Value?.Path == path);
            if (control != null && !IsAvailable(control.Element)) return path + " is disabled";
            var target = Resolve(new Binding(path));
            if (target.Member == null) return "no field " + path;
            var type = target.Member is PropertyInfo p ? p.PropertyType : ((FieldInfo)target.Member).FieldType;
            object value;
            var itemsSource = control == null ? null : Binding.Parse((string)control.Element.Attribute("ItemsSource"));
            var items = itemsSource == null ? null : Resolve(itemsSource).Value as IEnumerable;
            var typedPath = Resolve(new Binding(text));
            if (items != null && int.TryParse(text, out var index)) value = items.Cast<object>().ElementAtOrDefault(index);
            else if (typedPath.Found && text != ".") value = typedPath.Value;
            else if (type == typeof(string)) value = text;
            else
            {
                try { value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text); }
                catch (Exception) { return $"'{text}' is not a {type.Name}"; }
            }

            if (control != null) Fire(control, "Focused");
            var changed = control == null || control.Change(value);
            if (target.Member is PropertyInfo property && property.SetMethod?.IsPublic == true) property.SetValue(target.Owner, value);
            else if (target.Member is FieldInfo field) field.SetValue(target.Owner, value);
            if (control != null)
            {
                if (changed) Fire(control, ChangeEvents);
                Fire(control, "Unfocused");
            }
            return null;
        }

        private void Fire(Control control, params string[] events)
        {
            foreach (var behavior in control.Behaviors.Where(b => events.Contains(b.Event)))
            {
                // The parameter is the attribute's raw text, so a {Binding} there is passed as
                // that string. Xamarin.Forms would pass the bound value instead.
                if (Resolve(behavior.Command).Value is ICommand command && command.CanExecute(behavior.Parameter)) command.Execute(behavior.Parameter);
            }
        }

        private bool IsAvailable(XElement element)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                foreach (var property in new[] { "IsEnabled", "IsVisible" })
                {
                    // Only bound IsEnabled and IsVisible count. A literal False is not parsed as a
                    // binding, so it leaves the control available, unlike in Xamarin.Forms.
                    var binding = Binding.Parse((string)e.Attribute(property));
                    if (binding != null && Resolve(binding).Value is bool on && !on) return false;
                }
            }
            return true;
        }

        private Target Resolve(Binding binding) => Resolve(binding.FromPage ? page : page.BindingContext, binding.Path);

        private static Target Resolve(object source, string path)
        {
            var target = new Target { Value = source, Found = true };
            if (path == ".") return target;
            foreach (var part in path.Split('.'))
            {
                var name = part;
                var indexes = new List<int>();
                while (name.EndsWith("]") && name.Contains("["))
                {
                    var open = name.LastIndexOf('[');
                    // Only integer indexes are understood here. A string key, which Xamarin.Forms
                    // passes to a dictionary's indexer, makes the whole path not found.
                    if (!int.TryParse(name.Substring(open + 1, name.Length - open - 2), out var i)) return new Target();
                    indexes.Insert(0, i);
                    name = name.Substring(0, open);
                }
                var owner = target.Value;
                if (owner == null) return new Target();
                var member = (MemberInfo)owner.GetType().GetProperties().FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0)
                    ?? owner.GetType().GetField(name);
                if (member == null) return new Target();
                target = new Target
                {
                    Owner = owner,
                    Member = member,
                    Value = member is PropertyInfo property ? property.GetValue(owner) : ((FieldInfo)member).GetValue(owner),
                    Found = true,
                };
                foreach (var i in indexes)
                {
                    var item = (target.Value as IEnumerable)?.Cast<object>().ElementAtOrDefault(i);
                    if (item == null) return new Target();
                    target = new Target { Value = item, Found = true };
                }
            }
            return target;
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s;
                case bool b: return b ? "true" : "false";
                case DateTime d: return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case IEnumerable e: return "(" + e.Cast<object>().Count() + " items)";
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private sealed class Target
        {
            public object Owner;
            public MemberInfo Member;
            public object Value;
            public bool Found;
        }

        private sealed class Behavior
        {
            public Behavior(string @event, Binding command, string parameter)
            {
                Event = @event;
                Command = command;
                Parameter = parameter;
            }

            public string Event { get; }
            public Binding Command { get; }
            public string Parameter { get; }
        }

        private sealed class Control
        {
            public Control(XElement element, Binding value, List<Behavior> behaviors)
            {
                Element = element;
                Value = value;
                Behaviors = behaviors;
            }

            public XElement Element { get; }
            public Binding Value { get; }
            public List<Behavior> Behaviors { get; }
            public object LastValue { get; set; }

            /// <summary>Takes the value the control now shows; true when it differs from the last one.</summary>
            public bool Change(object value)
            {
                lock (this)
                {
                    if (Equals(value, LastValue)) return false;
                    LastValue = value;
                    return true;
                }
            }
        }

        private sealed class Binding
        {
            public Binding(string path, bool fromPage = false)
            {
                Path = path;
                FromPage = fromPage;
            }

            public string Path { get; }

            /// <summary>True when the binding's Source is the page itself rather than its BindingContext.</summary>
            public bool FromPage { get; }

            public static Binding Parse(string text)
            {
                // Only {Binding} is read. Other markup extensions, such as StaticResource or
                // x:Static, are left unevaluated.
                if (text == null || !text.StartsWith("{Binding")) return null;
                var parts = Split(text.Substring(8, text.Length - 9));
                // Converter, Mode, StringFormat and the other named parts are dropped, so values
                // are shown and set without them.
                var path = parts.FirstOrDefault(p => !p.Contains("=")) ?? parts.FirstOrDefault(p => p.StartsWith("Path="))?.Substring(5) ?? ".";
                // Any Source counts as the page itself, whatever it names. Xamarin.Forms resolves
                // the object that Source names.
                var fromPage = parts.Any(p => p.StartsWith("Source="));
                if (fromPage && path.StartsWith("BindingContext."))
                {
                    path = path.Substring("BindingContext.".Length);
                    fromPage = false;
                }
                return new Binding(path.Trim(), fromPage);
            }

            private static List<string> Split(string text)
            {
                var parts = new List<string>();
                int depth = 0, start = 0;
                var quoted = false;
                for (var i = 0; i < text.Length; i++)
                {
                    var c = text[i];
                    if (c == '\'') quoted = !quoted;
                    else if (!quoted && c == '{') depth++;
                    else if (!quoted && c == '}') depth--;
                    else if (!quoted && depth == 0 && c == ',')
                    {
                        parts.Add(text.Substring(start, i - start).Trim());
                        start = i + 1;
                    }
                }
                parts.Add(text.Substring(start).Trim());
                return parts.Where(p => p.Length > 0).ToList();
            }
        }
    }
}
