using System;
using AppKit;
using Foundation;
using SpaceElevator.Client.Mac.ViewModels;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Window class for the settings screen; it adds no behaviour of its own.
	/// </summary>
	[Register("SettingsWindow")]
	public class SettingsWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public SettingsWindow(IntPtr handle) : base(handle)
		{
			Initialize();
		}
		
		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public SettingsWindow(NSCoder coder) : base(coder)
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
