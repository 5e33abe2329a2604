// Stand-in for the UIAutomationClient assembly of Windows UI Automation, for running the pane under
// Mono: the types that the pane uses from it, with only the members it calls. Its element tree is
// the Explorer stand-in's (ShellStandIn): each window holds its search box (an Edit named
// "Search Box") and its folder's items, each with a "Name" label on its row. Focus-changed handlers
// are called on a background thread when a window's search box gains or loses focus in the
// SHELL_STANDIN file.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ShellStandIn;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public delegate void AutomationFocusChangedEventHandler(object sender, AutomationFocusChangedEventArgs e);

    public sealed class AutomationFocusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Both ids are dropped in this stub, unlike UI Automation, whose event args keep them as
        /// ObjectId and ChildId.
        /// </summary>
        public AutomationFocusChangedEventArgs(int idObject, int idChild) { }
    }

    public static class Automation
    {
        private static readonly List<AutomationFocusChangedEventHandler> handlers = new List<AutomationFocusChangedEventHandler>();
        private static Thread watcher;

        public static void AddAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            lock (handlers)
            {
                handlers.Add(eventHandler);
                if (watcher != null) return;
                watcher = new Thread(WatchSearchBoxes) { IsBackground = true, Name = "UI Automation stand-in focus events" };
                watcher.Start();
            }
        }

        public static void RemoveAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            lock (handlers) handlers.Remove(eventHandler);
        }

        private static HashSet<int> FocusedSearchBoxes()
        {
            return new HashSet<int>(StandInFile.Read().Where(window => window.SearchFocused).Select(window => window.Hwnd));
        }

        private static void WatchSearchBoxes()
        {
            HashSet<int> focused = FocusedSearchBoxes();
            while (true)
            {
                Thread.Sleep(100);
                AutomationFocusChangedEventHandler[] current;
                lock (handlers)
                {
                    if (handlers.Count == 0)
                    {
                        watcher = null;
                        return;
                    }
                    current = handlers.ToArray();
                }
                HashSet<int> now = FocusedSearchBoxes();
                // Focus goes to a search box that gains it, and back to the window of one that loses it.
                foreach (int hwnd in now.Except(focused)) Raise(current, new AutomationElement(AutomationElement.Kind.SearchBox, hwnd, null));
                foreach (int hwnd in focused.Except(now)) Raise(current, new AutomationElement(AutomationElement.Kind.Window, hwnd, null));
                focused = now;
            }
        }

        private static void Raise(AutomationFocusChangedEventHandler[] current, AutomationElement element)
        {
            foreach (AutomationFocusChangedEventHandler handler in current)
            {
                try { handler(element, new AutomationFocusChangedEventArgs(0, 0)); }
                catch (Exception) { }
            }
        }
    }

    public sealed class AutomationElement
    {
        internal enum Kind { Window, SearchBox, Item, Label }

        public static readonly object NotSupported = new object();
        public static readonly AutomationProperty NameProperty = new AutomationProperty("AutomationElementIdentifiers.NameProperty");

        private readonly Kind kind;
        private readonly int hwnd;
        private readonly string itemPath;

        internal AutomationElement(Kind kind, int hwnd, string itemPath)
        {
            this.kind = kind;
            this.hwnd = hwnd;
            this.itemPath = itemPath;
        }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            return new AutomationElement(Kind.Window, hwnd.ToInt32(), null);
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(this); } }

        // Two elements are equal when they stand for the same part of the same window.
        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            if (ReferenceEquals(left, null) || ReferenceEquals(right, null)) return ReferenceEquals(left, right);
            return left.kind == right.kind && left.hwnd == right.hwnd && left.itemPath == right.itemPath;
        }

        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }
        public override bool Equals(object obj) { return this == obj as AutomationElement; }
        public override int GetHashCode() { return hwnd; }

        private ShellWindow Window
        {
            get
            {
                ShellWindows windows = new ShellApplication().Windows();
                for (int i = 0; i < windows.Count; i++)
                    if (windows.Item(i).HWND == hwnd) return windows.Item(i);
                return null;
            }
        }

        private List<string> ItemPaths()
        {
            ShellItems items = Window.Document.Folder.Items();
            return Enumerable.Range(0, items.Count).Select(i => items.Item(i).Path).ToList();
        }

        internal AutomationElement Parent
        {
            get
            {
                if (kind == Kind.Label) return new AutomationElement(Kind.Item, hwnd, itemPath);
                if (kind == Kind.Item || (kind == Kind.SearchBox && hwnd != 0)) return new AutomationElement(Kind.Window, hwnd, null);
                return null;
            }
        }

        private IEnumerable<AutomationElement> Descendants()
        {
            if (kind == Kind.Item) return new[] { new AutomationElement(Kind.Label, hwnd, itemPath) };
            if (kind != Kind.Window) return new AutomationElement[0];
            return new[] { new AutomationElement(Kind.SearchBox, hwnd, null) }.Concat(ItemPaths().SelectMany(path =>
                new[] { new AutomationElement(Kind.Item, hwnd, path), new AutomationElement(Kind.Label, hwnd, path) }));
        }

        /// <summary>
        /// The scope is ignored here. The search runs over this element's own descendant list and
        /// never includes the element itself, whereas UI Automation narrows or widens the search by
        /// the TreeScope given.
        /// </summary>
        public AutomationElement FindFirst(TreeScope scope, Condition condition)
        {
            return Descendants().FirstOrDefault(condition.Matches);
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == ValuePattern.Pattern && kind == Kind.SearchBox ? new ValuePattern(this) : null;
            return patternObject != null;
        }

        /// <summary>
        /// The ignoreDefaultValue argument is ignored, and any property this stub does not model
        /// gives NotSupported. UI Automation gives NotSupported only when that argument is true,
        /// and otherwise returns the property's default value.
        /// </summary>
        public object GetCurrentPropertyValue(AutomationProperty property, bool ignoreDefaultValue)
        {
            if (property == NameProperty) return Current.Name;
            if (property == SelectionItemPattern.IsSelectedProperty && kind == Kind.Item)
            {
                ShellItems selected = Window.Document.SelectedItems();
                return Enumerable.Range(0, selected.Count).Any(i => selected.Item(i).Path == itemPath);
            }
            if (property == ValuePattern.ValueProperty && kind == Kind.SearchBox) return SearchText;
            return NotSupported;
        }

        internal string SearchText
        {
            get
            {
                WindowRecord record = StandInFile.Read().FirstOrDefault(window => window.Hwnd == hwnd);
                return record == null ? string.Empty : record.SearchText;
            }
        }

        public struct AutomationElementInformation
        {
            private readonly AutomationElement element;
            internal AutomationElementInformation(AutomationElement element) { this.element = element; }

            /// <summary>
            /// Always the test's own process id here, where UI Automation gives the id of the
            /// process that owns the element.
            /// </summary>
            public int ProcessId { get { return Diagnostics.Process.GetCurrentProcess().Id; } }
            public string AutomationId { get { return string.Empty; } }
            public string ClassName { get { return element.kind == Kind.SearchBox ? "Edit" : string.Empty; } }
            public ControlType ControlType { get { return element.kind == Kind.SearchBox ? ControlType.Edit : null; } }
            public int NativeWindowHandle { get { return element.kind == Kind.Window ? element.hwnd : 0; } }

            public string Name
            {
                get
                {
                    switch (element.kind)
                    {
                        case Kind.SearchBox: return "Search Box";
                        case Kind.Label: return "Name";
                        case Kind.Item: return IO.Path.GetFileName(element.itemPath);
                        default: return element.Window == null ? string.Empty : Convert.ToString(element.Window.Document.Folder.Self.Name);
                    }
                }
            }

            // A label sits on its item's row of the list, 22 px a row.
            public Rect BoundingRectangle
            {
                get
                {
                    // Every element but a label gets Rect.Empty in this stub, whereas UI
                    // Automation reports each element's actual screen rectangle.
                    if (element.kind != Kind.Label) return Rect.Empty;
                    return new Rect(48, 120 + 22 * Math.Max(0, element.ItemPaths().IndexOf(element.itemPath)), 160, 16);
                }
            }
        }
    }

    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);
    }

    public class PropertyCondition : Condition
    {
        private readonly AutomationProperty property;
        private readonly object value;

        public PropertyCondition(AutomationProperty property, object value)
        {
            this.property = property;
            this.value = value;
        }

        internal override bool Matches(AutomationElement element)
        {
            return Equals(element.GetCurrentPropertyValue(property, false), value);
        }
    }

    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        public AutomationElement GetParent(AutomationElement element) { return element.Parent; }
    }

    public class SelectionItemPattern
    {
        public static readonly AutomationProperty IsSelectedProperty = new AutomationProperty("SelectionItemPatternIdentifiers.IsSelectedProperty");
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern("ValuePatternIdentifiers.Pattern");
        public static readonly AutomationProperty ValueProperty = new AutomationProperty("ValuePatternIdentifiers.ValueProperty");

        private readonly AutomationElement element;
        internal ValuePattern(AutomationElement element) { this.element = element; }

        public ValuePatternInformation Current { get { return new ValuePatternInformation(element); } }

        public struct ValuePatternInformation
        {
            private readonly AutomationElement element;
            internal ValuePatternInformation(AutomationElement element) { this.element = element; }
            public string Value { get { return element.SearchText; } }
        }
    }
}
