using System;
using System.Linq;
using Foundation;
using AppKit;
using ObjCRuntime;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// View class registered for the XIB under this name; both constructors run an empty
	/// Initialize.
	/// </summary>
	[Register ("DownloadItemChildView")]
	public class DownloadItemChildView : NSView
	{
		#region Constructors

		// Called when created from unmanaged code
		public DownloadItemChildView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public DownloadItemChildView (NSCoder coder) : base (coder)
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
