using System;
using AppKit;
using Foundation;

namespace SpaceElevator.Client.Mac {

	/// <summary>
	/// Be sure to tell Xamarin which Interface File we are binding to.
	/// In this case it is MainWindow.
	/// We also Tell Xamarin that this object is derived from NSWindow. 
	/// </summary>
	[Register ("MainWindow")]
	// Here is where we tell the Base NSWindow class we are derived from
	// the other stuff is new to this class
	public class MainWindow : NSWindow {
		#region Constructors

		// Called when created from unmanaged code
		public MainWindow ( IntPtr handle ) : base ( handle ) {
			// Both constructors call Initialize so setup is shared however the window is created.
			Initialize ();
		}

		// Called when created directly from a XIB file
		[Export ( "initWithCoder:" )]
		public MainWindow ( NSCoder coder ) : base ( coder ) {
			// Used when AppKit unarchives the window from MainWindow.xib.
			Initialize ();
		}

		void Initialize () {
		}
		#endregion

		/// <summary>
		/// Releases the outlet fields bound from the xib file.
		/// </summary>
		void ReleaseDesignerOutlets () {
		}
		}
}
