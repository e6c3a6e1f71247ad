using System;
using System.Linq;

using Foundation;
using AppKit;
using ObjCRuntime;
using CoreGraphics;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Window class the child-files XIB instantiates; both constructors run Initialize, which does
	/// nothing.
	/// </summary>
	[Register ("DownloadChildItemsWindow")]
	public class DownloadChildItemsWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public DownloadChildItemsWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public DownloadChildItemsWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

		private void ReleaseDesignerOutlets()
		{

		}

		#endregion
	}
}
