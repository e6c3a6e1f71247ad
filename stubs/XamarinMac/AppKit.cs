// Stand-in for macOS's AppKit as Xamarin.Mac binds it: only the members that the app calls, under
// the same names and signatures. It renders nothing: windows, views and controls hold their state,
// and a person drives them with typed commands (see Person.cs).
namespace AppKit
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using CoreGraphics;
    using Foundation;

    public enum NSAlertStyle
    {
        Warning,
        Informational,
        Critical
    }

    [Flags]
    public enum NSViewResizingMask
    {
        NotSizable = 0,
        MinXMargin = 1,
        WidthSizable = 2,
        MaxXMargin = 4,
        MinYMargin = 8,
        HeightSizable = 16,
        MaxYMargin = 32
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void WillFinishLaunching(NSNotification notification)
        {
        }

        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }

        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            return false;
        }
    }

    public class NSApplication : NSObject
    {
        private readonly Stack<NSWindow> _modalWindows = new Stack<NSWindow>();
        private bool _stopModal;

        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSApplicationDelegate Delegate { get; set; }

        public NSMenu MainMenu { get; set; }

        internal List<NSWindow> Windows { get; } = new List<NSWindow>();

        internal bool Terminated { get; private set; }

        internal NSWindow KeyWindow
        {
            get { return Windows.LastOrDefault(w => w.IsVisible); }
        }

        internal bool IsModal(NSWindow window)
        {
            return _modalWindows.Contains(window);
        }

        /// <summary>
        /// This stub only records the calling thread as the main thread for MainLoop, unlike
        /// Xamarin.Mac's Init, which starts its runtime.
        /// </summary>
        public static void Init()
        {
            MainLoop.SetMainThread();
        }

        /// <summary>
        /// Reads Info.plist beside the program, loads its main nib, launches the delegate, hands on
        /// the links of the app's schemes among the arguments, and runs the main loop until the app
        /// terminates.
        /// </summary>
        public static void Main(string[] args)
        {
            Init();
            var plist = (Dictionary<string, object>)Plist.Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Info.plist"));
            Nib.Load((string)plist["NSMainNibFile"], SharedApplication);
            var schemes = ((List<object>)plist["CFBundleURLTypes"]).Cast<Dictionary<string, object>>()
                .SelectMany(type => ((List<object>)type["CFBundleURLSchemes"]).Cast<string>()).ToList();
            Person.StartReading();
            var notification = new NSNotification();
            SharedApplication.Delegate?.WillFinishLaunching(notification);
            SharedApplication.Delegate?.DidFinishLaunching(notification);
            foreach (string link in args.Where(a => schemes.Any(s => a.StartsWith(s + ":", StringComparison.OrdinalIgnoreCase))))
            {
                MainLoop.Post(new Action(() => NSAppleEventManager.SharedAppleEventManager.OpenUrl(link)));
            }
            Person.Help();
            MainLoop.Run(() => SharedApplication.Terminated);
            SharedApplication.Delegate?.WillTerminate(notification);
            Console.Out.Flush();
            Environment.Exit(0);
        }

        /// <summary>
        /// Shows the window and runs a nested main loop until StopModal.
        /// </summary>
        public nint RunModalForWindow(NSWindow window)
        {
            _modalWindows.Push(window);
            window.MakeKeyAndOrderFront(this);
            MainLoop.Run(() => _stopModal || Terminated);
            _stopModal = false;
            _modalWindows.Pop();
            // This stub gives -1000 whether StopModal or Terminate ended the loop. In AppKit,
            // -1000 is the response that stopModal gives.
            return -1000;
        }

        public void StopModal()
        {
            _stopModal = _modalWindows.Count > 0;
        }

        /// <summary>
        /// This only sets a flag that ends the running loops, after which Main calls the delegate's
        /// WillTerminate and exits. AppKit's terminate: first asks the delegate's
        /// applicationShouldTerminate: and then ends the process without returning.
        /// </summary>
        [Export("terminate:")]
        public void Terminate(NSObject sender)
        {
            Terminated = true;
        }

        internal void OrderFront(NSWindow window)
        {
            Windows.Remove(window);
            Windows.Add(window);
        }

        internal void WindowClosed(NSWindow window)
        {
            if (!Windows.Any(w => w.IsVisible) && Delegate != null && Delegate.ApplicationShouldTerminateAfterLastWindowClosed(this))
            {
                Terminate(this);
            }
        }

        /// <summary>
        /// Sends an action to its target or, with none, along the responder chain: the key
        /// window's controller and delegate, then the app's delegate and the app.
        /// </summary>
        internal void SendAction(string selector, NSObject target, NSObject sender)
        {
            var window = KeyWindow;
            var chain = target != null ? new object[] { target } : new object[] { window?.WindowController, window?.NibOwner, window?.WeakDelegate, Delegate, this };
            if (!chain.Where(t => t != null).Any(t => NSObject.Send(t, selector, sender)))
            {
                Console.WriteLine("Nothing answers {0}", selector);
            }
        }
    }

    public class NSWindowDelegate : NSObject
    {
        [Export("windowShouldClose:")]
        public virtual bool WindowShouldClose(NSObject sender)
        {
            return true;
        }
    }

    public class NSWindow : NSObject
    {
        public NSWindow()
        {
            ContentView = new NSView();
        }

        protected NSWindow(IntPtr handle) : base(handle)
        {
            ContentView = new NSView();
        }

        public NSWindow(NSCoder coder) : base(coder)
        {
            ContentView = new NSView();
        }

        public string Title { get; set; } = string.Empty;

        public NSView ContentView { get; set; }

        public NSObject WeakDelegate { get; set; }

        public NSWindowDelegate Delegate
        {
            get { return WeakDelegate as NSWindowDelegate; }
            set { WeakDelegate = value; }
        }

        public bool ReleasedWhenClosed { get; set; }

        public bool IsVisible { get; private set; }

        internal NSWindowController WindowController { get; set; }

        internal NSObject NibOwner { get; set; }

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            IsVisible = true;
            NSApplication.SharedApplication.OrderFront(this);
        }

        public void OrderOut(NSObject sender)
        {
            IsVisible = false;
        }

        public virtual void Close()
        {
            IsVisible = false;
            NSApplication.SharedApplication.WindowClosed(this);
        }

        /// <summary>
        /// The close button: the delegate's windowShouldClose: decides.
        /// </summary>
        public void PerformClose(NSObject sender)
        {
            object answer;
            if (WeakDelegate == null || !NSObject.Send(WeakDelegate, "windowShouldClose:", out answer, this) || (bool)answer)
            {
                Close();
            }
        }
    }

    public class NSWindowController : NSObject
    {
        private readonly string _windowNibName;
        private NSWindow _window;
        private bool _loaded;

        public NSWindowController()
        {
        }

        protected NSWindowController(IntPtr handle) : base(handle)
        {
        }

        public NSWindowController(NSCoder coder) : base(coder)
        {
        }

        public NSWindowController(string windowNibName)
        {
            _windowNibName = windowNibName;
        }

        /// <summary>
        /// Loads the window nib the first time it is asked for, then calls WindowDidLoad.
        /// </summary>
        public virtual NSWindow Window
        {
            get
            {
                if (_window == null && _windowNibName != null && !_loaded)
                {
                    _loaded = true;
                    Nib.Load(_windowNibName, this);
                    WindowDidLoad();
                }
                return _window;
            }
            set
            {
                _window = value;
                if (value != null)
                {
                    value.WindowController = this;
                }
            }
        }

        public virtual void WindowDidLoad()
        {
        }

        public virtual void ShowWindow(NSObject sender)
        {
            Window.MakeKeyAndOrderFront(sender);
        }
    }

    public class NSViewController : NSObject
    {
        private NSView _view;

        public NSViewController()
        {
        }

        protected NSViewController(IntPtr handle) : base(handle)
        {
        }

        /// <summary>
        /// A copy, as the archiver makes it, of the controller in the coder: same nib.
        /// </summary>
        public NSViewController(NSCoder coder) : base(coder)
        {
            NibName = (coder?.Source as NSViewController)?.NibName;
        }

        public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull)
        {
            NibName = nibNameOrNull;
        }

        public string NibName { get; private set; }

        public NSView View
        {
            get
            {
                if (_view == null && NibName != null)
                {
                    Nib.Load(NibName, this);
                }
                return _view;
            }
            set
            {
                _view = value;
            }
        }

        public virtual NSObject RepresentedObject { get; set; }
    }

    public class NSCollectionViewItem : NSViewController
    {
        public NSCollectionViewItem()
        {
        }

        protected NSCollectionViewItem(IntPtr handle) : base(handle)
        {
        }

        public NSCollectionViewItem(NSCoder coder) : base(coder)
        {
        }

        public NSCollectionViewItem(string nibNameOrNull, NSBundle nibBundleOrNull) : base(nibNameOrNull, nibBundleOrNull)
        {
        }
    }

    public class NSView : NSObject
    {
        public NSView()
        {
        }

        public NSView(CGRect frame)
        {
            Frame = frame;
        }

        protected NSView(IntPtr handle) : base(handle)
        {
        }

        public NSView(NSCoder coder) : base(coder)
        {
        }

        public CGRect Frame { get; set; }

        public bool Hidden { get; set; }

        public string ToolTip { get; set; }

        public NSViewResizingMask AutoresizingMask { get; set; }

        internal List<NSView> Subviews { get; } = new List<NSView>();

        public void AddSubview(NSView aView)
        {
            Subviews.Add(aView);
        }

        /// <summary>
        /// This view and every view inside it.
        /// </summary>
        internal virtual IEnumerable<NSView> Tree()
        {
            return new[] { this }.Concat(Subviews.SelectMany(v => v.Tree()));
        }
    }

    public class NSControl : NSView
    {
        public NSControl()
        {
        }

        public NSControl(NSCoder coder) : base(coder)
        {
        }

        public string StringValue { get; set; } = string.Empty;

        public int IntValue
        {
            get
            {
                int value;
                return int.TryParse(StringValue, out value) ? value : 0;
            }
            set
            {
                StringValue = value.ToString();
            }
        }

        public bool Enabled { get; set; } = true;

        internal NSObject Target { get; set; }

        internal string Action { get; set; }
    }

    public class NSTextField : NSControl
    {
        public NSTextField()
        {
        }

        public NSTextField(NSCoder coder) : base(coder)
        {
        }
    }

    public class NSButton : NSControl
    {
        public NSButton()
        {
        }

        public NSButton(NSCoder coder) : base(coder)
        {
        }

        public string Title { get; set; } = string.Empty;

        public void PerformClick(NSObject sender)
        {
            if (Hidden || !Enabled)
            {
                Console.WriteLine("The button {0} can't be clicked now: it is hidden.", Title);
                return;
            }
            NSApplication.SharedApplication.SendAction(Action, Target, this);
        }
    }

    public class NSProgressIndicator : NSView
    {
        public NSProgressIndicator()
        {
        }

        public NSProgressIndicator(NSCoder coder) : base(coder)
        {
        }

        public double DoubleValue { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; } = 100;

        public bool Indeterminate { get; set; }

        public void IncrementBy(double delta)
        {
            DoubleValue += delta;
        }

        /// <summary>
        /// Empty in this stub, as is StopAnimation. In AppKit, StartAnimation starts the
        /// indicator's animation and StopAnimation stops it.
        /// </summary>
        public void StartAnimation(NSObject sender)
        {
        }

        public void StopAnimation(NSObject sender)
        {
        }
    }

    public class NSClipView : NSView
    {
        public NSClipView()
        {
        }

        public NSClipView(CGRect frame) : base(frame)
        {
        }
    }

    public class NSScrollView : NSView
    {
        public NSScrollView()
        {
            ContentView = new NSClipView();
        }

        public NSScrollView(CGRect frameRect) : base(frameRect)
        {
            ContentView = new NSClipView(frameRect);
        }

        public NSClipView ContentView { get; set; }

        public NSView DocumentView { get; set; }

        public bool HasVerticalScroller { get; set; }

        internal override IEnumerable<NSView> Tree()
        {
            return base.Tree().Concat(ContentView.Tree()).Concat(DocumentView == null ? Enumerable.Empty<NSView>() : DocumentView.Tree());
        }
    }

    public class NSCollectionView : NSView
    {
        private NSObject[] _content = new NSObject[0];

        public NSCollectionView()
        {
        }

        public NSCollectionView(CGRect frameRect) : base(frameRect)
        {
        }

        public NSCollectionViewItem ItemPrototype { get; set; }

        public nint MaxNumberOfColumns { get; set; }

        public nint MaxNumberOfRows { get; set; }

        public bool Selectable { get; set; }

        internal List<NSCollectionViewItem> Items { get; } = new List<NSCollectionViewItem>();

        /// <summary>
        /// One item a content object, in content order: an object still in the content keeps its item;
        /// a new object gets a copy of the prototype with its view, then the object, as AppKit's
        /// newItemForRepresentedObject: does.
        /// </summary>
        public NSObject[] Content
        {
            get
            {
                return _content;
            }
            set
            {
                _content = value ?? new NSObject[0];
                var kept = Items.ToList();
                Items.Clear();
                foreach (var represented in _content)
                {
                    var item = kept.FirstOrDefault(i => ReferenceEquals(i.RepresentedObject, represented));
                    if (item == null)
                    {
                        item = (NSCollectionViewItem)Activator.CreateInstance(ItemPrototype.GetType(), new NSCoder(ItemPrototype));
                        var view = item.View;
                        item.RepresentedObject = represented;
                    }
                    Items.Add(item);
                }
            }
        }
    }

    public class NSMenu : NSObject
    {
        public string Title { get; set; }

        internal List<NSMenuItem> Items { get; } = new List<NSMenuItem>();

        internal IEnumerable<NSMenuItem> AllItems()
        {
            return Items.SelectMany(i => new[] { i }.Concat(i.Submenu == null ? Enumerable.Empty<NSMenuItem>() : i.Submenu.AllItems()));
        }
    }

    public class NSMenuItem : NSObject
    {
        public string Title { get; set; } = string.Empty;

        public NSMenu Submenu { get; set; }

        internal NSObject Target { get; set; }

        internal string Action { get; set; }

        internal void PerformClick()
        {
            NSApplication.SharedApplication.SendAction(Action, Target, this);
        }
    }

    public class NSAlert : NSObject
    {
        private readonly List<NSButton> _buttons = new List<NSButton>();

        public string MessageText { get; set; } = string.Empty;

        public string InformativeText { get; set; } = string.Empty;

        public NSAlertStyle AlertStyle { get; set; }

        public NSWindow Window { get; } = new NSWindow();

        public NSButton AddButton(string title)
        {
            var button = new NSButton { Title = title };
            _buttons.Add(button);
            return button;
        }

        /// <summary>
        /// Prints the alert and waits for the title of one of its buttons: 1000 for the first,
        /// 1001 for the second and so on. At the end of input, the last button.
        /// </summary>
        public nint RunModal()
        {
            if (_buttons.Count == 0)
            {
                AddButton("OK");
            }
            var titles = _buttons.Select(b => b.Title).ToList();
            Console.WriteLine("Alert {0}: {1} {2}", Window.Title, MessageText, InformativeText);
            while (true)
            {
                Console.WriteLine("  Answer with one of: {0}", string.Join(", ", titles));
                string answer = MainLoop.ReadLine();
                if (answer == null)
                {
                    return 1000 + titles.Count - 1;
                }
                int index = titles.FindIndex(t => string.Equals(t, answer.Trim(), StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    return 1000 + index;
                }
            }
        }
    }

    public class NSOpenPanel : NSObject
    {
        public bool ReleasedWhenClosed { get; set; }

        public bool CanChooseDirectories { get; set; }

        public bool CanChooseFiles { get; set; }

        public bool CanCreateDirectories { get; set; }

        public string Title { get; set; }

        public string Prompt { get; set; }

        public NSUrl Url { get; private set; }

        /// <summary>
        /// Prints the panel and reads a path: 1 with the path in Url, 0 for an empty line.
        /// </summary>
        public nint RunModal()
        {
            Console.WriteLine("Open panel {0}: {1} (type a path, or an empty line to cancel)", Title, Prompt);
            string path = MainLoop.ReadLine();
            if (string.IsNullOrWhiteSpace(path))
            {
                return 0;
            }
            Url = NSUrl.FromFilename(path.Trim());
            return 1;
        }
    }

    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        /// <summary>
        /// This stub only prints the URL and returns true. AppKit's openURL: opens it in the app
        /// that handles it and returns false when it can't.
        /// </summary>
        public bool OpenUrl(NSUrl url)
        {
            Console.WriteLine("Workspace opens {0}", url);
            return true;
        }

        /// <summary>
        /// This stub only prints the path and returns true. AppKit's openFile: opens the file with
        /// its default app and returns false when it can't.
        /// </summary>
        public bool OpenFile(string fullPath)
        {
            Console.WriteLine("Workspace opens {0}", fullPath);
            return true;
        }
    }

    /// <summary>
    /// The main thread's queue: work handed to the main thread, and the person's typed lines.
    /// </summary>
    internal static class MainLoop
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<object> Queue = new System.Collections.Concurrent.BlockingCollection<object>();
        private static Thread _mainThread;

        internal static readonly object EndOfInput = new object();

        public static void SetMainThread()
        {
            _mainThread = _mainThread ?? Thread.CurrentThread;
        }

        public static void Post(object work)
        {
            Queue.Add(work);
        }

        public static void Invoke(Action action)
        {
            if (_mainThread == null || Thread.CurrentThread == _mainThread)
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(new Action(() =>
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                }));
                done.Wait();
            }
        }

        public static void Run(Func<bool> done)
        {
            while (!done())
            {
                RunOne(Queue.Take());
            }
        }

        /// <summary>
        /// The person's next line, running main-thread work meanwhile; null at the end of input.
        /// </summary>
        public static string ReadLine()
        {
            while (!NSApplication.SharedApplication.Terminated)
            {
                object item = Queue.Take();
                if (item is string)
                {
                    return (string)item;
                }
                if (item == EndOfInput)
                {
                    Queue.Add(EndOfInput);
                    return null;
                }
                RunOne(item);
            }
            return null;
        }

        private static void RunOne(object item)
        {
            try
            {
                if (item is Action)
                {
                    ((Action)item)();
                }
                else if (item is string)
                {
                    Person.Execute((string)item);
                }
                else if (item == EndOfInput)
                {
                    NSApplication.SharedApplication.Terminate(null);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Unhandled exception on the main thread: {0}", exception);
            }
        }
    }
}
