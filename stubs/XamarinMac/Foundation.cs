// Stand-in for macOS's Foundation, ObjCRuntime and CoreGraphics as Xamarin.Mac binds them: only the
// members that the app calls, under the same names and signatures. It renders nothing.
namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace CoreGraphics
{
    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Foundation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using AppKit;
    using ObjCRuntime;

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector)
        {
            Selector = selector;
        }

        public string Selector { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    /// <summary>
    /// Carries, when an object is copied as the archiver would, the object it is copied from.
    /// </summary>
    public class NSCoder
    {
        public NSCoder(NSObject source = null)
        {
            Source = source;
        }

        public NSObject Source { get; private set; }
    }

    public class NSObject : IDisposable
    {
        public NSObject()
        {
        }

        protected NSObject(IntPtr handle)
        {
        }

        [Export("initWithCoder:")]
        public NSObject(NSCoder coder)
        {
        }

        public virtual string DebugDescription
        {
            get { return "<" + GetType().Name + ">"; }
        }

        public virtual void AwakeFromNib()
        {
        }

        public void BeginInvokeOnMainThread(Action action)
        {
            MainLoop.Post(action);
        }

        public void InvokeOnMainThread(Action action)
        {
            MainLoop.Invoke(action);
        }

        /// <summary>
        /// Dispose does nothing in this stub. In Xamarin.Mac it releases the managed hold on the
        /// native object.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Calls the method that the object exports under the selector, as the Objective-C runtime
        /// would; false when it has none.
        /// </summary>
        internal static bool Send(object target, string selector, params object[] arguments)
        {
            object answer;
            return Send(target, selector, out answer, arguments);
        }

        internal static bool Send(object target, string selector, out object answer, params object[] arguments)
        {
            answer = null;
            for (var type = target?.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.GetCustomAttributes<ExportAttribute>().Any(a => a.Selector == selector));
                if (method != null)
                {
                    try
                    {
                        answer = method.Invoke(target, arguments.Take(method.GetParameters().Length).ToArray());
                    }
                    catch (TargetInvocationException exception)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                    }
                    return true;
                }
            }
            return false;
        }
    }

    public class NSString : NSObject
    {
        public NSString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Value;
        }
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string url)
        {
            AbsoluteString = url;
        }

        public string AbsoluteString { get; private set; }

        public string Path
        {
            // For a link that is not a file link, this stub gives the whole text. Foundation's
            // path gives only the link's path part.
            get { return AbsoluteString.StartsWith("file://") ? new Uri(AbsoluteString).LocalPath : AbsoluteString; }
        }

        public static NSUrl FromFilename(string path)
        {
            return new NSUrl(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);
        }

        public override string ToString()
        {
            return AbsoluteString;
        }
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();
    }

    public class NSNotification : NSObject
    {
    }

    public enum AEEventClass : uint
    {
        Internet = 0x4755524c
    }

    public enum AEEventID : uint
    {
        GetUrl = 0x4755524c
    }

    public class NSAppleEventDescriptor : NSObject
    {
        private readonly List<NSAppleEventDescriptor> _items = new List<NSAppleEventDescriptor>();

        internal NSAppleEventDescriptor(string stringValue, params string[] items)
        {
            StringValue = stringValue;
            _items.AddRange(items.Select(item => new NSAppleEventDescriptor(item)));
        }

        public string StringValue { get; private set; }

        public nint NumberOfItems
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// One-based, as Apple event descriptors are.
        /// </summary>
        public NSAppleEventDescriptor DescriptorAtIndex(nint index)
        {
            // In this stub an index outside 1 to NumberOfItems throws. Foundation's
            // descriptorAtIndex: gives null.
            return _items[(int)index - 1];
        }
    }

    public class NSAppleEventManager : NSObject
    {
        private readonly Dictionary<Tuple<AEEventClass, AEEventID>, Tuple<NSObject, Selector>> _handlers =
            new Dictionary<Tuple<AEEventClass, AEEventID>, Tuple<NSObject, Selector>>();

        public static NSAppleEventManager SharedAppleEventManager { get; } = new NSAppleEventManager();

        public void SetEventHandler(NSObject handler, Selector handleEventSelector, AEEventClass eventClass, AEEventID eventID)
        {
            _handlers[Tuple.Create(eventClass, eventID)] = Tuple.Create(handler, handleEventSelector);
        }

        /// <summary>
        /// Hands a link to the handler registered for GetURL, as macOS does when a link of the app's
        /// scheme is opened.
        /// </summary>
        internal void OpenUrl(string url)
        {
            Tuple<NSObject, Selector> handler;
            if (!_handlers.TryGetValue(Tuple.Create(AEEventClass.Internet, AEEventID.GetUrl), out handler))
            {
                Console.WriteLine("No handler for GetURL events; the link is dropped.");
                return;
            }
            NSObject.Send(handler.Item1, handler.Item2.Name, new NSAppleEventDescriptor(null, url), new NSAppleEventDescriptor(null));
        }
    }
}
