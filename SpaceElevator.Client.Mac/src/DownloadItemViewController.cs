/*
 * Shows one project download as a collection view row with file name, details, pre-download info,
 * a progress bar and buttons for cancel, retry, the folder and the child files. Setting the
 * represented object or Model hands this row's view to the view model and hooks PropertyChanged on
 * the model and on each child it has at that moment. The handlers switch on the property name:
 * text properties update single labels on the main thread, while transfer state and progress rerun
 * SetProgressBar. SetProgressBar queues the full redraw on the main thread. It moves the bar by
 * the difference from the last progress and picks the visible controls from the parent item's
 * transfer state.
 */
using System;
using log4net;
using AppKit;
using Foundation;
using SpaceElevator.Client.Mac.ViewModels;
using Ralnedex.SpaceElevator.Domain;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// Register makes the class known to the Objective-C runtime under this name, so the nib can
	/// create it.
	/// </summary>
	[Register("DownloadItemViewController")]
	public class DownloadItemViewController : NSCollectionViewItem
	{
		public static readonly ILog Log = LogManager.GetLogger(typeof(DownloadItemViewController));
		/// <summary>
		/// Records whether the bar was last told to animate, so AnimateProgressBar sends
		/// StartAnimation or StopAnimation only when the wanted state changes.
		/// </summary>
		bool _isProgressBarAnimating = false;
		/// <summary>
		/// Progress last applied to the bar; IncrementBy is relative. Example: last 0, now 20, the
		/// bar moves by 20 and this becomes 20.
		/// </summary>
		double _lastProgress = 0;
		/// <summary>
		/// Null until a represented object or Model is set; SetProgressBar does nothing while it is
		/// null.
		/// </summary>
		ProjectEntityViewModel _model = null;

		#region Outlets

		[Outlet]
		NSButton CancelDownloadButtonOutlet { get; set; }

		[Outlet]
		NSProgressIndicator CompletedProgressBarOutlet { get; set; }

		[Outlet]
		NSTextField DownloadDetailsOutlet { get; set; }

		[Outlet]
		NSTextField DownloadStateOutlet { get; set; }

		[Outlet]
		NSTextField FileNameOutlet { get; set; }

		[Outlet]
		NSTextField PreDownloadInfoOutlet { get; set; }

		[Outlet]
		NSTextField ProgressLabelOutlet { get; set; }

		[Outlet]
		NSButton RetryDownloadButtonOutlet { get; set; }

		[Outlet]
		NSButton ShowChildrenOutlet { get; set; }

		[Outlet]
		NSButton ShowInFolderOutlet { get; set; }

		/// <summary>
		/// Disposes each native outlet wrapper and clears the property; a null progress bar outlet
		/// makes later queued redraws do nothing.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (CancelDownloadButtonOutlet != null)
			{
				CancelDownloadButtonOutlet.Dispose();
				CancelDownloadButtonOutlet = null;
			}
			if (CompletedProgressBarOutlet != null)
			{
				CompletedProgressBarOutlet.Dispose();
				CompletedProgressBarOutlet = null;
			}
			if (DownloadDetailsOutlet != null)
			{
				DownloadDetailsOutlet.Dispose();
				DownloadDetailsOutlet = null;
			}
			if (DownloadStateOutlet != null)
			{
				DownloadStateOutlet.Dispose();
				DownloadStateOutlet = null;
			}
			if (FileNameOutlet != null)
			{
				FileNameOutlet.Dispose();
				FileNameOutlet = null;
			}
			if (PreDownloadInfoOutlet != null)
			{
				PreDownloadInfoOutlet.Dispose();
				PreDownloadInfoOutlet = null;
			}
			if (ProgressLabelOutlet != null)
			{
				ProgressLabelOutlet.Dispose();
				ProgressLabelOutlet = null;
			}
			if (RetryDownloadButtonOutlet != null)
			{
				RetryDownloadButtonOutlet.Dispose();
				RetryDownloadButtonOutlet = null;
			}
			if (ShowChildrenOutlet != null)
			{
				ShowChildrenOutlet.Dispose();
				ShowChildrenOutlet = null;
			}
			if (ShowInFolderOutlet != null)
			{
				ShowInFolderOutlet.Dispose();
				ShowInFolderOutlet = null;
			}
		}
		#endregion

		#region Constructors

		// Called when created from unmanaged code
		public DownloadItemViewController(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public DownloadItemViewController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Call to load from the XIB/NIB file
		public DownloadItemViewController() : base("DownloadItemView", NSBundle.MainBundle)
		{
			Initialize();
		}

		// Shared initialization code
		void Initialize()
		{
		}
		#endregion

		//strongly typed view accessor
		public new DownloadItemView View
		{
			get
			{
				// A plain cast, so a nib whose root view is of another type throws
				// InvalidCastException here.
				return (DownloadItemView)base.View;
			}
		}

		/// <summary>
		/// SetProgressBar only queues its work, so the tooltips below are already set when the
		/// redraw runs.
		/// </summary>
		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			SetProgressBar();
			CancelDownloadButtonOutlet.ToolTip = String.Format("Cancel Download");
			ShowInFolderOutlet.ToolTip = String.Format("Open download folder");
			ShowChildrenOutlet.ToolTip = String.Format("Show child files");
		}

		public override NSObject RepresentedObject
		{
			get
			{
				return base.RepresentedObject;
			}
			set
			{
				if (value == null)
				{
					// A null value stores an empty NSString and leaves Model as it was, so the row
					// keeps showing the previous view model.
					base.RepresentedObject = new NSString(String.Empty);
				}
				else
				{
					base.RepresentedObject = value;
					// A value of another type gives null here, which clears _model and adds no
					// handlers.
					Model = value as ProjectEntityViewModel;
				}
			}
		}


		public ProjectEntityViewModel Model
		{
			get
			{
				return _model;
			}
			set
			{
				_model = value;
				if (null != _model)
				{
					// Gives the view model a reference to this row's view.
					_model.DownloadItemView = View;
					_model.PropertyChanged += Entity_PropertyChanged;
					// Only children present now are hooked; a child added to Children later
					// triggers no redraw from here.
					foreach(var child in _model.Children)
					{
						child.PropertyChanged += Child_PropertyChanged;
					}
				}
			}
		}

		/// <summary>
		/// sender is not used: a child's DownloadDetails change copies the parent item's
		/// DownloadDetails, and a child's Progress change redraws from the parent item's progress.
		/// </summary>
		void Child_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "DownloadDetails":
					BeginInvokeOnMainThread(
						()=>
						{
							DownloadDetailsOutlet.StringValue = _model.DownloadingItem.DownloadDetails;
						});
					break;
				case "Progress":
					SetProgressBar();
					break;
			}
		}

		void Entity_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Property names are matched as exact strings; any other name is ignored.
			switch (e.PropertyName)
			{
				case "Name":
					BeginInvokeOnMainThread(()=>
					{
						FileNameOutlet.StringValue = _model.DownloadingItem.Name;
					});
					break;
				case "DownloadDetails":
					BeginInvokeOnMainThread(
						()=>
						{
							DownloadDetailsOutlet.StringValue = _model.DownloadingItem.DownloadDetails;
							// The details also become the file name's tooltip.
							FileNameOutlet.ToolTip = _model.DownloadingItem.DownloadDetails;
						});
					break;
				// Transfer state and progress both go through the full redraw, since visibility,
				// animation and the bar depend on them.
				case "TransferState":
					SetProgressBar();
					break;
				case "Progress":
					SetProgressBar();
					break;
			}
		}

		void SetProgressBar()
		{
			// The body is queued and runs later on the main thread, reading _model as it is then.
			BeginInvokeOnMainThread(()=>
			{
				// Before the nib loads, the progress bar outlet is null and the update is skipped;
				// the other outlets are used unchecked.
				if (null != CompletedProgressBarOutlet && null != _model)
				{
					FileNameOutlet.StringValue = _model.DownloadingItem.Name;
					// The state text is set for every state but stays visible only for Finished,
					// Failed and Canceled.
					DownloadStateOutlet.StringValue = _model.DownloadingItem.TransferState.ToString();
					CompletedProgressBarOutlet.IncrementBy(_model.DownloadingItem.Progress - _lastProgress);
					CompletedProgressBarOutlet.Indeterminate = false;
					_lastProgress = _model.DownloadingItem.Progress;
					// Downloading shows the bar and cancel button and animates; Finished hides all
					// but the state label; Failed and Canceled show retry and the state label;
					// None also shows the pre-download info.
					if (_model.DownloadingItem.TransferState == TransferState.Downloading)
					{
						PreDownloadInfoOutlet.Hidden = true;
						CancelDownloadButtonOutlet.Hidden = false;
						CompletedProgressBarOutlet.Hidden = false;
						RetryDownloadButtonOutlet.Hidden = true;
						DownloadStateOutlet.Hidden = true;
						AnimateProgressBar(true);
					}
					else if (_model.DownloadingItem.TransferState == TransferState.Finished)
					{
						PreDownloadInfoOutlet.Hidden = true;
						CancelDownloadButtonOutlet.Hidden = true;
						CompletedProgressBarOutlet.Hidden = true;
						RetryDownloadButtonOutlet.Hidden = true;
						AnimateProgressBar(false);
						DownloadStateOutlet.Hidden = false;
					}
					else if (_model.DownloadingItem.TransferState == TransferState.Failed || _model.DownloadingItem.TransferState == TransferState.Canceled)
					{
						PreDownloadInfoOutlet.Hidden = true;
						CancelDownloadButtonOutlet.Hidden = true;
						CompletedProgressBarOutlet.Hidden = true;
						RetryDownloadButtonOutlet.Hidden = false;
						RetryDownloadButtonOutlet.ToolTip = String.Format("Retry");
						AnimateProgressBar(false);
						DownloadStateOutlet.Hidden = false;
					}
					else if (_model.DownloadingItem.TransferState == TransferState.None)
					{
						// Pre-download info is shown only while the item is waiting.
						PreDownloadInfoOutlet.Hidden = false;
						CompletedProgressBarOutlet.Hidden = false;
						CancelDownloadButtonOutlet.Hidden = false;
						RetryDownloadButtonOutlet.Hidden = true;
						DownloadStateOutlet.Hidden = true;
						AnimateProgressBar(true);
					}
					else
					{
						// Any other state only stops the animation and leaves visibility as the
						// last redraw set it.
						AnimateProgressBar(false);
					}
				}
			});
		}

		/// <summary>
		/// Called only from the queued main-thread body of SetProgressBar, so the flag is read and
		/// written on one thread.
		/// </summary>
		void AnimateProgressBar(bool animate)
		{

			if(animate)
			{
				if(!_isProgressBarAnimating)
				{
					CompletedProgressBarOutlet.StartAnimation(this);
				}
			}
			else
			{
				if(_isProgressBarAnimating)
				{
					CompletedProgressBarOutlet.StopAnimation(this);
				}
			}
			_isProgressBarAnimating = animate;
		}
		#region Custom Actions
		/// <summary>
		/// CanExecute is asked with null but Execute is given the view model; the log line runs
		/// whether or not the command ran.
		/// </summary>
		[Action("CancelDownloadAction:")]
		void CancelDownloadAction (Foundation.NSObject sender)
		{
			if(null != _model && _model.CancelDownloadCommand.CanExecute(null))
			{
				_model.CancelDownloadCommand.Execute(_model);
			}
			Log.DebugFormat("Cancel Download button of {0} has been pressed", _model.DownloadingItem.Id);
		}

		[Action("RetryDownloadAction:")]
		void RetryDownloadAction (Foundation.NSObject sender)
		{
			if(null != _model && _model.RetryDownloadCommand.CanExecute(null))
			{
				_model.RetryDownloadCommand.Execute(_model);
			}
			Log.DebugFormat("Retry download {0} has been pressed", _model.DownloadingItem.Id);
		}

		[Action("ShowChildrenAction:")]
		void ShowChildrenAction (Foundation.NSObject sender)
		{
			// A new window controller is made on each click and given the same view model.
			DownloadChildItemsWindowController win = new DownloadChildItemsWindowController();
			win.Model = Model;

			// RunModalForWindow keeps this action from returning until the modal session is
			// stopped or aborted.
			NSApplication.SharedApplication.RunModalForWindow(win.Window);
		}

		/// <summary>
		/// Asks the view model to reveal the download in its folder; the log line follows in either
		/// case.
		/// </summary>
		[Action("ShowInFolderAction:")]
		void ShowInFolderAction (Foundation.NSObject sender)
		{
			if (null != _model)
			{
				_model.ExecuteShowInFolder();
			}
			Log.DebugFormat("ShowInFolder button {0} has been pressed", _model.DownloadingItem.Id);
		}
		#endregion
	}
}
