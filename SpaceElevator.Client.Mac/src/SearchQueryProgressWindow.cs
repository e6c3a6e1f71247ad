using System;
using Ralnedex.SpaceElevator.Domain;
using AppKit;
using Foundation;
using SpaceElevator.Client.Mac.ViewModels;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Window class behind the search progress controller; it adds no behaviour of its own.
	/// </summary>
	[Register("SearchQueryProgressWindow")]
	public class SearchQueryProgressWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public SearchQueryProgressWindow(IntPtr handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public SearchQueryProgressWindow(NSCoder coder) : base(coder)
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
