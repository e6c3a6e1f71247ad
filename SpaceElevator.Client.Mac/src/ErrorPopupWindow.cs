using System;
using log4net;
using AppKit;
using Foundation;
using SpaceElevator.Client.Mac.ViewModels;
using Ralnedex.SpaceElevator.Domain;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Window class for the error popup; it adds no behaviour of its own.
	/// </summary>
	[Register("ErrorPopupWindow")]
	public class ErrorPopupWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public ErrorPopupWindow(IntPtr handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public ErrorPopupWindow(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Shared initialization code
		void Initialize()
		{
		}
		#endregion

		void ReleaseDesignerOutlets()
		{
		}
	}
}
