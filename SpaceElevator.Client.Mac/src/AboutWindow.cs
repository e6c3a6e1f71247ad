using System;
using System.Linq;

using Foundation;
using AppKit;
using ObjCRuntime;
using CoreGraphics;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Window class the about XIB instantiates; both constructors run Initialize, which does
	/// nothing.
	/// </summary>
	[Register ("AboutWindow")]
	public class AboutWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public AboutWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AboutWindow (NSCoder coder) : base (coder)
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
