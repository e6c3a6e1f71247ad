using Ralnedex.SpaceElevator.Domain;
using Foundation;
using AppKit;

namespace SpaceElevator.Client.Mac {
	/// <summary>
	/// This class derives from NSWindowDelegate it allows us to ask permission to close the window
	/// </summary>
	public class MainWindowDelegate : NSWindowDelegate {
		
		/// <summary>
		/// Held so close requests can be forwarded; it must be non-null before the window asks to
		/// close.
		/// </summary>
		MainWindowController _mainWindowController;
		
		/// <summary>
		/// NSWindowDelegate takes an argument so we get a pointer back to the MainWindowController
		/// </summary>
		/// <param name="mainWindowController"></param>
		public MainWindowDelegate (MainWindowController mainWindowController)
		{
			_mainWindowController = mainWindowController;
		}

		
		/// <summary>
		/// Returning false cancels the close, so the main window controller decides whether the
		/// window may go away.
		/// </summary>
		public override bool WindowShouldClose (NSObject sender)
		{
			// We will ask the main window controller object if it is okay to close the window
			return _mainWindowController.ConfirmShouldCloseWindow();
		}
	}
}
