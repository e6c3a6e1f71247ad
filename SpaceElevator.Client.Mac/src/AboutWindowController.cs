/*
 * Drives the about window loaded from the AboutWindow nib. Once the window has loaded, it writes
 * the running assembly's version into a label. The OK action hides and closes the window, then
 * ends the application's modal session. All three constructors only call the empty Initialize, so
 * none of them sets up state.
 */
using System;
using System.Linq;

using Foundation;
using AppKit;
using System.Reflection;
using log4net;

namespace SpaceElevator.Client.Mac
{
	[Register ("AboutWindowController")]
	public class AboutWindowController : NSWindowController
	{
		#region Constructors
        public static readonly ILog Log = LogManager.GetLogger(typeof(AboutWindowController));
		// Called when created from unmanaged code
		public AboutWindowController (IntPtr handle) : base (handle)
		{
            Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AboutWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public AboutWindowController () : base ("AboutWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
			
		}
		#endregion

        [Outlet]
        private NSButton okButtonOutlet { get; set; }

        [Outlet]
        private NSTextField VersionOutlet { get; set; }
		
		//strongly typed window accessor
		public new AboutWindow Window {
			// The cast throws InvalidCastException if the nib's window is not an AboutWindow.
			get {
				return (AboutWindow)base.Window;
			}
		}

        public override void WindowDidLoad()
        {
            Log.DebugFormat("About window has been loaded",this);
            var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            VersionOutlet.StringValue = "Version: " + ver; 
        }

        //Actions
        [Action("okButtonAction:")]
        private void okButtonAction(NSObject sender)
        {
            Window.OrderOut(sender);
            Window.Close();
            // Ends the modal loop so the code that ran this window modally resumes; closing the
            // window does not stop that loop by itself.
            NSApplication.SharedApplication.StopModal();
            Log.DebugFormat("{0}:OK button pressed, window is closed", DebugDescription);
        }
        private void ReleaseDesignerOutlets()
        {
            // Each outlet is disposed and set to null, so a repeated call skips it.
            if (okButtonOutlet != null)
            {
                okButtonOutlet.Dispose();
                okButtonOutlet = null;
            }
            if (VersionOutlet != null)
            {
                VersionOutlet.Dispose();
                VersionOutlet = null;
            }
        }
	}
}
