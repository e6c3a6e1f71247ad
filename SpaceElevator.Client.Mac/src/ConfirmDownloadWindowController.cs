/*
 * Controller for the modal dialog in which the user confirms a download folder. On load it sets
 * tooltips and fills the path field from ElevatorEntityManager.DownloadPath. Browse opens a folder
 * picker that writes into that field. Cancel sets SelectedDownloadPath to empty and ends the modal
 * session. OK sets it to the field's text and ends the session only when that directory exists;
 * otherwise an alert is shown and the dialog stays open. A caller reads SelectedDownloadPath after
 * the modal run returns, and it stays null if neither button was pressed.
 */
using System;
using System.Linq;

using Foundation;
using AppKit;
using System.IO;
using Ralnedex.SpaceElevator.Domain;
using log4net;

namespace SpaceElevator.Client.Mac
{
	[Register ("ConfirmDownloadWindowController")]
	public class ConfirmDownloadWindowController : NSWindowController
	{
		#region Constructors
        public static readonly ILog Log=LogManager.GetLogger(typeof(ConfirmDownloadWindowController));

        public string SelectedDownloadPath
        {
            get; set;
        }
		// Called when created from unmanaged code
		public ConfirmDownloadWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ConfirmDownloadWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public ConfirmDownloadWindowController () : base ("ConfirmDownloadWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
			
		}
		#endregion

        [Outlet]
        private NSButton BrowseFolderOutlet { get; set; }

        [Outlet]
        private NSButton CancelDownloadOutlet { get; set; }

        [Outlet]
        private NSTextField DownloadInstructionsOutlet { get; set; }

        [Outlet]
        private NSTextField DownloadPathOutlet { get; set; }

        [Outlet]
        private NSButton StartDownloadOutlet { get; set; }
		
		//strongly typed window accessor
		public new ConfirmDownloadWindow Window {
			get {
				return (ConfirmDownloadWindow)base.Window;
			}
		}

        [Action("ChooseFolderAction:")]
        void ChooseFolderAction(NSObject sender)
        {
            NSOpenPanel openPanel = new NSOpenPanel();
            openPanel.ReleasedWhenClosed = true;
            // Only directories can be picked, and new ones can be created from the panel; files
            // cannot be selected.
            openPanel.CanChooseDirectories = true;
            openPanel.CanChooseFiles = false;
            openPanel.CanCreateDirectories = true;
            openPanel.Title = "Choose download location";
            openPanel.Prompt = String.Format("Set your download folder");
            var ok = openPanel.RunModal();
            // A chosen folder only fills the text field. It is checked for existence when OK is
            // pressed, so the user can still edit it before then.
            if (ok == 1) //1 - Ok button pressed, 0 - cancel
            {
                DownloadPathOutlet.StringValue = openPanel.Url.Path;
                Log.DebugFormat("Download path selected:{0}", DownloadPathOutlet.StringValue);
            }
            else
            {
                Log.Debug("User canceled the choose folder dialog");
            }

        }

        public override void WindowDidLoad()
        {
            BrowseFolderOutlet.ToolTip = String.Format("Browse");
            CancelDownloadOutlet.ToolTip = String.Format("Cancel Download");
            DownloadPathOutlet.ToolTip = String.Format("Set your Download folder");
            StartDownloadOutlet.ToolTip = String.Format("Click to Download");
            // Prefills the field with the current download path, so pressing OK straight away
            // keeps that path, provided the folder exists.
            DownloadPathOutlet.StringValue = ElevatorEntityManager.DownloadPath;
            Log.DebugFormat("Confirm download window loaded");
        }
        [Action("cancelButtonAction:")]
        private void cancelButtonAction(NSObject sender)
        {
            // Empty rather than null tells the caller that the user declined.
            SelectedDownloadPath = string.Empty;
            Window.OrderOut(sender);
            Window.Close();
            NSApplication.SharedApplication.StopModal();
            Log.DebugFormat("{0}:CANCEL button pressed, window is closed", DebugDescription);
        }
        [Action("okButtonAction:")]
        private void okButtonAction(NSObject sender)
        {
            // Directory.Exists returns false for an empty field, a file path or a missing folder.
            // Each of these shows the alert and leaves SelectedDownloadPath unchanged.
            if(!Directory.Exists(DownloadPathOutlet.StringValue))
            {
                Log.ErrorFormat("User entered nonexisting path", DownloadPathOutlet.StringValue); 
                var alert = new NSAlert();
                alert.AddButton("Ok");
                alert.MessageText = String.Format("The selected download path does not exist or is invalid. Please select a valid path.");
                alert.AlertStyle = NSAlertStyle.Informational;
                alert.RunModal();
            }
            else
            {
                SelectedDownloadPath = DownloadPathOutlet.StringValue;
                Window.OrderOut(sender);
                Window.Close();
                NSApplication.SharedApplication.StopModal();
            }
            // Logged on both branches, including when the alert left the window open.
            Log.DebugFormat("{0}:OK button pressed, window is closed", DebugDescription);

        }
        private void ReleaseDesignerOutlets()
        {
            // Disposes each connected outlet and sets it to null, so a second call does nothing.
            if (BrowseFolderOutlet != null)
            {
                BrowseFolderOutlet.Dispose();
                BrowseFolderOutlet = null;
            }
            if (CancelDownloadOutlet != null)
            {
                CancelDownloadOutlet.Dispose();
                CancelDownloadOutlet = null;
            }
            if (DownloadInstructionsOutlet != null)
            {
                DownloadInstructionsOutlet.Dispose();
                DownloadInstructionsOutlet = null;
            }
            if (DownloadPathOutlet != null)
            {
                DownloadPathOutlet.Dispose();
                DownloadPathOutlet = null;
            }
            if (StartDownloadOutlet != null)
            {
                StartDownloadOutlet.Dispose();
                StartDownloadOutlet = null;
            }
        }
	}
}
