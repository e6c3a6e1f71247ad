/*
 * Shows search progress as a label and a bar in a window. The constructor that takes a search
 * executer and resource manifest logic hooks one handler to both sources'
 * SearchQueryProgressEvent, so either source can move the bar or end the window. Each event is
 * queued to the main thread. Completion or abort closes the window and stops the application's
 * modal session, ending a RunModalForWindow call that is showing it.
 */
using System;
using Foundation;
using AppKit;
using SpaceElevator.Client.Mac.ViewModels;
using Ralnedex.SpaceElevator.Domain;
using log4net;
using SpaceElevator.Client.Mac.Properties;

namespace SpaceElevator.Client.Mac
{
	[Register("SearchQueryProgressWindowController")]
	public class SearchQueryProgressWindowController : NSWindowController
	{
		/// <summary>
		/// Progress last applied; IncrementBy is relative, so each event moves the bar by the
		/// difference only.
		/// </summary>
		double _lastProgress = 0;

		#region Outlets

		[Outlet]
		NSTextField ProgressLabelOutlet { get; set; }

		[Outlet]
		NSProgressIndicator QueryProgressBarOutlet { get; set; }

		void ReleaseDesignerOutlets()
		{
			if (ProgressLabelOutlet != null)
			{
				ProgressLabelOutlet.Dispose();
				ProgressLabelOutlet = null;
			}
			if (QueryProgressBarOutlet != null)
			{
				QueryProgressBarOutlet.Dispose();
				QueryProgressBarOutlet = null;
			}
		}
		#endregion

		#region Constructors
		// Called when created from unmanaged code
		public SearchQueryProgressWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public SearchQueryProgressWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		public SearchQueryProgressWindowController(ISearchExecuter searchExecuter, IResourceManifestLogic resourceManifestLogic) : base("SearchQueryProgressWindow")
		{			
			Initialize ();
			searchExecuter.SearchQueryProgressEvent+= searchExecuter_SearchQueryProgressEvent;
			// Both sources share one handler and one _lastProgress, so their reports move the same
			// bar.
			resourceManifestLogic.SearchQueryProgressEvent += searchExecuter_SearchQueryProgressEvent;
		}
		
		// Call to load from the XIB/NIB file
		public SearchQueryProgressWindowController () : base ("SearchQueryProgressWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}
		#endregion

		void searchExecuter_SearchQueryProgressEvent (object sender, SearchQueryProgressEventArgs e)
		{
			//Use BeginInvokeOnMainThread instead of InvokeOnMainThread to avoid synchronication blocking when calling StopModal
			BeginInvokeOnMainThread(
				() =>
				{
					// Completed or Abort takes precedence over any progress in the same event; the
					// window closes before StopModal ends the modal loop.
					if (e.Completed || e.Abort)
					{
						Window.Close();
						NSApplication.SharedApplication.StopModal();
					}
					else
					{
						ProgressLabelOutlet.StringValue = e.ProgressText;
						// Example: last 40, now 55, the bar moves by 15 and _lastProgress becomes
						// 55.
						QueryProgressBarOutlet.IncrementBy(e.Progress -_lastProgress);
						// While progress is 0 the bar shows no value and is marked indeterminate;
						// the first nonzero report makes it determinate.
						QueryProgressBarOutlet.Indeterminate = e.Progress == 0;
						_lastProgress = e.Progress;
					}
				}
			);
		}

		//strongly typed window accessor
		public new SearchQueryProgressWindow Window
		{
			get
			{
				return (SearchQueryProgressWindow)base.Window;
			}
		}
	}
}
