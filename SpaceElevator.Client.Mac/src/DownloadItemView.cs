using System;
using log4net;
using AppKit;
using Foundation;
using SpaceElevator.Client.Mac.ViewModels;
using Ralnedex.SpaceElevator.Domain;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Plain view backing a download row; it holds no state or outlets.
	/// </summary>
	[Register("DownloadItemView")]
	public class DownloadItemView : NSView
	{
		#region Constructors

		// Called when created from unmanaged code
		public DownloadItemView(IntPtr handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public DownloadItemView(NSCoder coder) : base(coder)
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
