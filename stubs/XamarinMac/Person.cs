// Part of the stand-in for macOS's AppKit: the person's hand. Lines typed on standard input act on
// the front window as clicks and typing would, and `show` prints what the windows show.
namespace AppKit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Foundation;

    internal static class Person
    {
        public static void StartReading()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    MainLoop.Post(line);
                }
                MainLoop.Post(MainLoop.EndOfInput);
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public static void Help()
        {
            Console.WriteLine("Commands: open <link> | click <outlet or title> [row] | type <outlet> <text> | close | show");
        }

        public static void Execute(string line)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            var window = NSApplication.SharedApplication.KeyWindow;
            switch (parts[0])
            {
                case "":
                    break;
                case "open":
                    NSAppleEventManager.SharedAppleEventManager.OpenUrl(rest);
                    break;
                case "click":
                    Click(window, rest);
                    break;
                case "type":
                    string[] nameAndText = rest.Split(new[] { ' ' }, 2);
                    var field = Outlet(window?.NibOwner, nameAndText[0]) as NSControl;
                    if (field == null)
                    {
                        Console.WriteLine("The front window has no field {0}.", nameAndText[0]);
                        break;
                    }
                    field.StringValue = nameAndText.Length > 1 ? nameAndText[1] : string.Empty;
                    break;
                case "close":
                    window?.PerformClose(null);
                    break;
                case "show":
                    Show();
                    break;
                default:
                    Help();
                    break;
            }
        }

        /// <summary>
        /// Clicks the outlet, button or menu item of that name or title; with a row, in that item of
        /// the front window's collection view.
        /// </summary>
        private static void Click(NSWindow window, string what)
        {
            string[] words = what.Split(' ');
            int row = -1;
            bool hasRow = words.Length > 1 && int.TryParse(words.Last(), out row);
            string name = hasRow ? string.Join(" ", words.Take(words.Length - 1)) : what;
            NSObject owner = window?.NibOwner;
            IEnumerable<NSView> views = window == null ? Enumerable.Empty<NSView>() : window.ContentView.Tree();
            if (hasRow)
            {
                var items = views.OfType<NSCollectionView>().SelectMany(c => c.Items).ToList();
                if (row < 0 || row >= items.Count)
                {
                    Console.WriteLine("The front window has no row {0}.", row);
                    return;
                }
                owner = items[row];
                views = items[row].View.Tree();
            }
            var target = Outlet(owner, name)
                         ?? views.OfType<NSButton>().FirstOrDefault(b => SameTitle(b.Title, name))
                         ?? (hasRow ? null : (object)NSApplication.SharedApplication.MainMenu?.AllItems().FirstOrDefault(i => i.Action != null && SameTitle(i.Title, name)));
            if (target is NSButton)
            {
                ((NSButton)target).PerformClick(null);
            }
            else if (target is NSMenuItem)
            {
                ((NSMenuItem)target).PerformClick();
            }
            else
            {
                Console.WriteLine("Nothing to click named {0}.", name);
            }
        }

        private static bool SameTitle(string title, string name)
        {
            return string.Equals(title.TrimEnd('.', '…'), name.TrimEnd('.', '…'), StringComparison.OrdinalIgnoreCase);
        }

        private static object Outlet(NSObject owner, string name)
        {
            return Outlets(owner).Where(o => o.Key == name).Select(o => o.Value).FirstOrDefault();
        }

        private static IEnumerable<KeyValuePair<string, object>> Outlets(NSObject owner)
        {
            if (owner == null)
            {
                return Enumerable.Empty<KeyValuePair<string, object>>();
            }
            return owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.GetCustomAttribute<OutletAttribute>() != null)
                .Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(owner)));
        }

        private static void Show()
        {
            foreach (var window in NSApplication.SharedApplication.Windows.Where(w => w.IsVisible).Reverse())
            {
                Console.WriteLine("Window \"{0}\"{1}", window.Title, NSApplication.SharedApplication.IsModal(window) ? " (modal)" : string.Empty);
                foreach (var outlet in Outlets(window.NibOwner))
                {
                    Console.WriteLine("  {0}: {1}", outlet.Key, Describe(outlet.Value));
                }
                var items = window.ContentView.Tree().OfType<NSCollectionView>().SelectMany(c => c.Items).ToList();
                for (int row = 0; row < items.Count; row++)
                {
                    foreach (var outlet in Outlets(items[row]))
                    {
                        Console.WriteLine("  [{0}] {1}: {2}", row, outlet.Key, Describe(outlet.Value));
                    }
                }
                var buttons = window.ContentView.Tree().OfType<NSButton>().Where(b => !b.Hidden && b.Title.Length > 0).Select(b => b.Title);
                Console.WriteLine("  buttons: {0}", string.Join(", ", buttons));
            }
        }

        private static string Describe(object value)
        {
            string hidden = (value as NSView)?.Hidden == true ? " (hidden)" : string.Empty;
            if (value is NSButton)
            {
                return "button \"" + ((NSButton)value).Title + "\"" + hidden;
            }
            if (value is NSControl)
            {
                return "\"" + ((NSControl)value).StringValue + "\"" + hidden;
            }
            if (value is NSProgressIndicator)
            {
                var bar = (NSProgressIndicator)value;
                return string.Format("progress {0:0}%{1}{2}", bar.DoubleValue, bar.Indeterminate ? " (indeterminate)" : string.Empty, hidden);
            }
            if (value is NSCollectionView)
            {
                return ((NSCollectionView)value).Items.Count + " rows" + hidden;
            }
            return value == null ? "(none)" : value.GetType().Name + hidden;
        }
    }
}
