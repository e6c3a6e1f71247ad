/*
 * Application delegate that opens the main window at launch and passes URLs sent by the system on
 * to it. WillFinishLaunching registers the Get URL Apple event handler before the main window
 * controller exists. A URL that arrives that early is held in the static _newUrl and handed over
 * by DidFinishLaunching once the controller is created. The About, Preferences and Help menu
 * actions forward to the main window controller, which must exist by the time they are invoked.
 */
using System;
using Ralnedex.SpaceElevator.Client.Common;
using Ralnedex.SpaceElevator.Domain;
using AppKit;
using Foundation;
using ObjCRuntime;
using Common.Logging;

namespace SpaceElevator.Client.Mac
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        public static readonly ILog Log=LogManager.GetLogger(typeof(AppDelegate));
        private MainWindowController mainWindowController;
        /// <summary>
        /// A single Messenger, created with the type and reached through the static property, so it
        /// exists before any delegate method runs.
        /// </summary>
        private static readonly Messenger _messenger = new Messenger();

        internal static Messenger Messenger
        {
            get { return _messenger; }
        }

        /// <summary>
        /// URL waiting to be delivered; it is reset to empty once handed to the main window
        /// controller, so empty means nothing is pending.
        /// </summary>
        private static string _newUrl = string.Empty;
        internal const string NewArgumentsEntered = "New Arguments";

        internal const string InitializedMessage = "Initialized";

        public AppDelegate()
        {

        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            DispatcherManager.UpdateDispatcher();
            mainWindowController = new MainWindowController();
            mainWindowController.Window.MakeKeyAndOrderFront(this);
            // Delivers any URL that arrived through the Get URL handler before the controller
            // existed.
            CallWindowsHandleUrl();

            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                var ex = (Exception)e.ExceptionObject;
                // Logs message, source and stack trace as separate fatal entries, and echoes the
                // message to the console.
                Log.FatalFormat("App crashed {0}", ex.Message);
                Log.FatalFormat("App crashed {0}", ex.Source);
                Log.FatalFormat("App crashed {0}", ex.StackTrace);
                Console.WriteLine(ex.Message);

            };
        }
        
        public override void WillFinishLaunching( NSNotification notification)
        {
            var selector = new Selector("handleGetURLEvent:withReplyEvent:");
            // Registered here rather than in DidFinishLaunching so that a URL which launched the
            // app is caught. The selector must match the Export name on HandleGetURLEvent.
            NSAppleEventManager.SharedAppleEventManager.SetEventHandler(this, selector, AEEventClass.Internet, AEEventID.GetUrl);            
        }
        
        public override void WillTerminate(NSNotification notification)
        {
        }

        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            // Quits the app when its last window closes.
            return true;
        }

        [Export("handleGetURLEvent:withReplyEvent:")]
        public void HandleGetURLEvent(NSAppleEventDescriptor evt, NSAppleEventDescriptor replyEvt)
        {
            // Apple event descriptor items are numbered from 1, so the loop runs from 1 to
            // NumberOfItems inclusive. Each non-empty item is forwarded at once. While the
            // controller is still null, later items overwrite _newUrl, so only the last one is
            // kept for DidFinishLaunching.
            for (var i = 1; i <= evt.NumberOfItems; i++)
            {
                var descriptor = evt.DescriptorAtIndex(i);
                if (!String.IsNullOrEmpty(descriptor.StringValue))
                {
                    _newUrl = descriptor.StringValue;
                    CallWindowsHandleUrl();
                }
            }
        }

        private void CallWindowsHandleUrl()
        {
            if (mainWindowController != null && !String.IsNullOrEmpty(_newUrl))
            {
                mainWindowController.HandleUrl(_newUrl);
                _newUrl = String.Empty;
            }
        }

        [Action("AboutAction:")]
        void AboutAction(NSObject sender)
        {
            mainWindowController.OpenAbout();
        }

        [Action("PreferencesAction:")]
        void PreferencesAction(NSObject sender)
        {
            mainWindowController.OpenPreferences();
        }

        [Action("ShowHelp:")]
        void ShowHelpAction(NSObject sender)
        {
            mainWindowController.ShowHelp();
        }
        private void ReleaseDesignerOutlets()
        {

        }


    }
    
}
