using System;
using Foundation;
using AppKit;
using System.IO;
using Ralnedex.SpaceElevator.Domain;
namespace SpaceElevator.Client.Mac {
	// Defines the tag used to tell Xamarin that this class should be used as a
	// dialog box loaded from SettingsWindow.xib 
	[Register ("SettingsWindowController")]
	public class SettingsWindowController : NSWindowController {

		// Used in Log statements
		public static readonly log4net.ILog Log = log4net.LogManager.GetLogger (
			typeof (SettingsWindowController) );

		/// <summary>
		/// Max chunk size is saved in case user abandons a change.
		/// </summary>
		public uint _maxChunkSize { get; set; }


		/// <summary>
		/// Defines an outlet to the textfield DownloadPath. 
		/// </summary>
		[Outlet]
		AppKit.NSTextField DownloadPathOutlet { get; set; }

		/// <summary>
		/// Defines an outlet to the textfield MaxChunkSize.
		/// </summary>
		[Outlet]
		AppKit.NSTextField MaxChunkSizeOutlet { get; set; }

		/// <summary>
		/// Defines an outlet to the textfield MaxRetries.
		/// </summary>
		[Outlet]
		AppKit.NSTextField MaxRetriesOutlet { get; set; }


		/// <summary>
		/// Defines an event handler for the CANCEL button of the dialog box.
		/// The user wants to exit this dialog box without updating the download 
		/// options.
		/// </summary>
		[Action ("cancelButtonAction:")]
		void cancelButtonAction (NSObject sender) {
			// Make the window go away
			this.Window.OrderOut (sender);
			// OrderOut hides the window at once; Close then releases it before the modal loop is
			// stopped.
			this.Window.Close ();
			// Tell the parent that this window has closed. We are modal and so the View window is 
			// disabled until we stop it.
			NSApplication.SharedApplication.StopModal ();
			Log.DebugFormat ("{0}:CANCEL button pressed, window is closed", 
				this.DebugDescription);
		}


		/// <summary>
		/// Defines an event handler for the CHOOSE button of the Download Path field.
		/// It prompts the user for path where files are to be downloaded.
		/// </summary>
		[Action ("ChooseFolderAction:")]
		private void ChooseFolderAction (NSObject sender) {
			var openPanel = new NSOpenPanel ();
			// The panel frees itself when closed, so it is not reused after RunModal returns.
			openPanel.ReleasedWhenClosed = true;
			openPanel.CanChooseDirectories = true;
			openPanel.CanChooseFiles = false;
			openPanel.CanCreateDirectories = true;
			openPanel.Title = "Choose download location";
			openPanel.Prompt = String.Format ( "Set your download folder" );
			nint result = openPanel.RunModal ();

			// RunModal returns 1 when the user confirms; any other value leaves the current path
			// untouched.
			if ( result == 1 ) {
				DownloadPathOutlet.StringValue = openPanel.Url.Path;

				Log.DebugFormat ("Download path selected:{0}", DownloadPathOutlet.StringValue);
			} else {
				Log.Debug ("User canceled the choose folder dialog");
			}

			Log.DebugFormat ("Download path selected:{0}", DownloadPathOutlet.StringValue);

		
		}



		/// <summary>
		/// Defines an event handler for the OK button of the dialog box.
		/// The user wants to exit this dialog box and update the defaults download options.
		/// </summary>
		[Action ("okButtonAction:")]
		void okButtonAction (NSObject sender) {
			// The field may show thousands separators, so commas are stripped before parsing;
			// "5,242,880" becomes "5242880".
			string maxChunkSizeString = MaxChunkSizeOutlet.StringValue;
			maxChunkSizeString = maxChunkSizeString.Replace ( ",", "" );

			Log.DebugFormat ("Current MaxChunkSize:{0}, user entered MaxChunkSize:{1}", _maxChunkSize,
				maxChunkSizeString);
			uint maxChunkSize = 0;

			// TryParse into uint rejects empty text, negatives, decimals and values above
			// uint.MaxValue, so none of these reach the range check.
			if ( !uint.TryParse ( maxChunkSizeString, out maxChunkSize ) ) {
				Log.ErrorFormat ("User entered non number for MaxChunkSize{0}", maxChunkSizeString);
				var alert = new NSAlert ();
				alert.AddButton ( "Ok" );
				alert.MessageText = String.Format ( "Please enter a valid number between 1048576 and 52428800. Please enter again" );
				alert.AlertStyle = NSAlertStyle.Critical;
				alert.RunModal ();
				// The field is reset to the stored setting, not to the text the user typed, and
				// the dialog stays open.
				MaxChunkSizeOutlet.IntValue = (int)ElevatorEntityManager.MaxChunkSize;
				return;
			}

			// Validation runs before the path check, so an out-of-range size can raise its own
			// alert even when the path alert follows.
			bool maxChunkSizeIsValid = validateChunkSize ( maxChunkSize );
			// Only an existing folder is accepted; the dialog never creates one.
			bool pathToDownloadsIsValid = Directory.Exists ( DownloadPathOutlet.StringValue );
			if ( !pathToDownloadsIsValid ) {
				Log.ErrorFormat ("User entered nonexisting path {0}", DownloadPathOutlet.StringValue);
				var alert = new NSAlert ();
				alert.AddButton ( "Ok" );
				alert.MessageText = String.Format ( "The selected download path does not exist or is invalid. Please select a valid path." );
				alert.AlertStyle = NSAlertStyle.Critical;
				alert.RunModal ();

			} else if ( maxChunkSizeIsValid ) {
				ElevatorEntityManager.DownloadPath = DownloadPathOutlet.StringValue;
				// Keeping the local copy in step means a later reopen of this controller shows the
				// saved value.
				_maxChunkSize = maxChunkSize;
				ElevatorEntityManager.MaxChunkSize = maxChunkSize;
				this.Window.OrderOut ( sender );
				this.Window.Close ();
				// Ends the modal session the caller started, re-enabling the parent window.
				NSApplication.SharedApplication.StopModal ();
			} else {
				// The range alert has already been shown by validateChunkSize; this only restores
				// the stored value.
				MaxChunkSizeOutlet.IntValue = (int)ElevatorEntityManager.MaxChunkSize;
			}

			Log.DebugFormat ( "{0}:OK button pressed, window is closed", this.DebugDescription );
		}



		/// <summary>
		/// Defines an override function which is called as the dialog box is loaded. Notice
		/// in this case we set the default values for each field in the attributes window.
		/// </summary>
		public override void WindowDidLoad () {
			DownloadPathOutlet.ToolTip = String.Format ( "Set your download folder", this );
			MaxChunkSizeOutlet.ToolTip = String.Format (
				"Size of each chunk in bytes, 1MB= 1048576 bytes.", this );

			DownloadPathOutlet.StringValue = ElevatorEntityManager.DownloadPath;
			// Shows the value captured in Initialize rather than re-reading the manager, so it
			// reflects the size when the controller was built.
			MaxChunkSizeOutlet.IntValue = (int)_maxChunkSize;
		}



		/// <summary>
		/// Check that chunk size is in acceptable range
		/// </summary>
		/// <param name="maxChunkSize"></param>
		/// <returns></returns>
		public bool validateChunkSize ( uint maxChunkSize ) {
			// Make sure user entered a valid chunk size
			if ( maxChunkSize < 1048576 || maxChunkSize > 52428800 ) {
				// The accepted range is 1048576 (1 MB) to 52428800 (50 MB) inclusive.
				Log.ErrorFormat ( "User entered {0} for MaxChunkSize, which is outside the range between 1048576 and 52428800", maxChunkSize );
				var alert = new NSAlert ();
				alert.AddButton ( "Ok" );
				alert.MessageText = String.Format ( "Maximum Chunk Size should be between 1048576 and 52428800. Please enter again" );
				alert.AlertStyle = NSAlertStyle.Critical;
				alert.RunModal ();
				return false;
			}
			return true;
		}


		/// <summary>
		/// Defines a property accessor for the window defined in the associated xib file
		/// with the same name as the class. Defined in SettingsWindow.xib.
		/// </summary>
		public new SettingsWindow Window {
			// Casts the base window to the xib's window class; the xib must define the window as
			// SettingsWindow.
			get { return (SettingsWindow)base.Window; }
		}



		/// <summary>
		/// Releases the outlet fields bound from the xib file.
		/// </summary>
		void ReleaseDesignerOutlets () {
			if ( DownloadPathOutlet != null ) {
				DownloadPathOutlet.Dispose ();
				DownloadPathOutlet = null;
			}

			if ( MaxRetriesOutlet != null ) {
				MaxRetriesOutlet.Dispose ();
				MaxRetriesOutlet = null;
			}

			if ( MaxChunkSizeOutlet != null ) {
				MaxChunkSizeOutlet.Dispose ();
				MaxChunkSizeOutlet = null;
			}
		}


		#region Constructors

		// Called when created from unmanaged code
		public SettingsWindowController ( IntPtr handle ) : base ( handle ) {
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ( "initWithCoder:" )]
		public SettingsWindowController ( NSCoder coder ) : base ( coder ) {
			Initialize ();
		}

		/// <summary>
		/// Called when created from code; loads the SettingsWindow nib.
		/// </summary>
		public SettingsWindowController () : base ( "SettingsWindow" ) {
			Initialize ();
		}

		void Initialize () {
			// Captures the current setting once per controller instance; all three constructors
			// route here.
			_maxChunkSize = ElevatorEntityManager.MaxChunkSize;
		}

		#endregion
	}

}
