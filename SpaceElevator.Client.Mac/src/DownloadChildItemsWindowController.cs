/*
 * Controller for a modal window listing the child items of a download. Model must be assigned
 * before the window loads, because WindowDidLoad builds the list from it. The list is a scroll
 * view filling the content view, holding a one-column collection view whose items come from a
 * DownloadItemChildViewController prototype. The controller makes itself the window's delegate, so
 * closing the window also ends the modal session.
 */
using System;
using System.Linq;

using Foundation;
using AppKit;
using SpaceElevator.Client.Mac.ViewModels;
using log4net;

namespace SpaceElevator.Client.Mac
{
	[Register ("DownloadChildItemsWindowController")]
	public class DownloadChildItemsWindowController : NSWindowController
	{
		#region Constructors
        public static readonly ILog Log=LogManager.GetLogger(typeof(DownloadChildItemsWindowController));

		// Called when created from unmanaged code
		public DownloadChildItemsWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public DownloadChildItemsWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		// Call to load from the XIB/NIB file
		public DownloadChildItemsWindowController () : base ("DownloadChildItemsWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{

		}
		#endregion

		//strongly typed window accessor
		public new DownloadChildItemsWindow Window {
			get {
				return (DownloadChildItemsWindow)base.Window;
			}
		}

        public ProjectEntityViewModel Model
        {
            get; set; 
        }
        
        public override void WindowDidLoad()
        {
            Log.Debug("Child files download window loaded");
            //need to set this to prevent automatic window closing
            Window.WeakDelegate = this;
			// With no Model, the window shows only its nib content and keeps the title set in the
			// nib.
			if (Model != null)
			{
				Window.Title = Model.DownloadingItem.Name;
				// scroll view to hold our single collection view
				var scrollView = new NSScrollView(Window.ContentView.Frame);

				// our only collection view
				var collectionView = new NSCollectionView(scrollView.ContentView.Frame)
				{
					AutoresizingMask = NSViewResizingMask.MinXMargin | NSViewResizingMask.WidthSizable | NSViewResizingMask.MaxXMargin |
						NSViewResizingMask.MinYMargin | NSViewResizingMask.HeightSizable | NSViewResizingMask.MaxYMargin,
					MaxNumberOfColumns = 1,
					MaxNumberOfRows = Model.Children.Count,
					Selectable = false,
					ItemPrototype = new DownloadItemChildViewController(),

				};
				scrollView.HasVerticalScroller = true;
				// The collection view copies the prototype once per element; for example, three
				// children give three stacked rows in the single column.
				collectionView.Content = (Model.Children.ToArray()); 
				scrollView.DocumentView = collectionView;
				// Flexible width, height and margins on both views make the list follow the window
				// as it is resized.
				scrollView.AutoresizingMask = NSViewResizingMask.MinXMargin | NSViewResizingMask.WidthSizable | NSViewResizingMask.MaxXMargin |
					NSViewResizingMask.MinYMargin | NSViewResizingMask.HeightSizable | NSViewResizingMask.MaxYMargin;
				Window.ContentView.AddSubview(scrollView);
			}
        }
        #region NSWindow delegate methods

        [Export("windowShouldClose:")]
        public virtual bool WindowShouldClose(NSObject sender)
        {
            // Returning true lets the close go ahead after the modal session has been stopped.
            HandleWindowClose(sender);
            return true;
            
        }
        private void HandleWindowClose(NSObject sender)
        {
            Window.OrderOut(sender);
            Window.Close();
            NSApplication.SharedApplication.StopModal();
			Log.Debug("Child files download window closed");
        }

        #endregion

        private void ReleaseDesignerOutlets()
        {

        }

    }
}
