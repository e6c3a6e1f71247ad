/*
 * Shows one download as a collection view row: file name, a progress bar, a state label, and
 * cancel, retry and show-in-folder buttons. The collection view's represented object is passed on
 * to Model, which moves the PropertyChanged subscription to the new view model; any later change
 * reruns SetProgressBar. SetProgressBar queues the whole redraw on the main thread. It moves the
 * bar by the difference from the last progress seen and picks the visible controls from the
 * transfer state. AnimateProgressBar keeps a flag so animation starts or stops only on a change,
 * and the button actions hand their work to the view model.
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
	[Register("DownloadItemChildViewController")]
	public class DownloadItemChildViewController : NSCollectionViewItem
	{
		public static readonly ILog Log = LogManager.GetLogger(typeof(DownloadItemChildViewController));
		/// <summary>
		/// Records whether the bar was last told to animate; AnimateProgressBar compares against it
		/// so StartAnimation and StopAnimation are sent only when the wanted state differs.
		/// </summary>
		bool _isProgressBarAnimating = false;
		/// <summary>
		/// Progress value last applied to the bar; IncrementBy is relative, so each redraw adds
		/// only the difference. Example: last 30, now 45, the bar moves by 15 and this becomes 45.
		/// </summary>
		double _lastProgress = 0;
		/// <summary>
		/// View model whose PropertyChanged is hooked; null until a represented object or Model is
		/// set, and SetProgressBar does nothing while it is null.
		/// </summary>
		EntityViewModelBase _model = null;

		#region Outlets

		[Outlet]
		NSButton CancelDownloadButtonOutlet { get; set; }

		[Outlet]
		NSProgressIndicator CompletedProgressBarOutlet { get; set; }

		[Outlet]
		NSTextField DownloadStateOutlet { get; set; }

		[Outlet]
		NSTextField FilenameOutlet { get; set; }

		[Outlet]
		NSButton RetryDownloadButtonOutlet { get; set; }

		[Outlet]
		NSButton ShowInFolderOutlet { get; set; }

		/// <summary>
		/// Disposes each native outlet wrapper and clears the property; once the progress bar
		/// outlet is null, queued SetProgressBar calls do nothing.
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
			if (DownloadStateOutlet != null)
			{
				DownloadStateOutlet.Dispose();
				DownloadStateOutlet = null;
			}
			if (FilenameOutlet != null)
			{
				FilenameOutlet.Dispose();
				FilenameOutlet = null;
			}
			if (RetryDownloadButtonOutlet != null)
			{
				RetryDownloadButtonOutlet.Dispose();
				RetryDownloadButtonOutlet = null;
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
		public DownloadItemChildViewController(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		// Called when created directly from a XIB file
		[Export("initWithCoder:")]
		public DownloadItemChildViewController(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		// Call to load from the XIB/NIB file
		public DownloadItemChildViewController() : base("DownloadItemChildView", NSBundle.MainBundle)
		{
			Initialize();
		}
		/// <summary>
		/// Empty; every constructor calls it.
		/// </summary>
		void Initialize()
		{
		}
		#endregion

		//strongly typed view accessor
		public new DownloadItemChildView View
		{
			get
			{
				// A plain cast, so a nib whose root view is of another type throws
				// InvalidCastException here.
				return (DownloadItemChildView)base.View;
			}
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();
			// String.Format with no arguments returns the text as given.
			CancelDownloadButtonOutlet.ToolTip = String.Format("Cancel Download");
			ShowInFolderOutlet.ToolTip = String.Format("Open download folder");
			// Brings the row, its file name included, into line with a model set before the nib
			// loaded; a model set later is brought into line by the Model setter.
			SetProgressBar();
		}

		public override NSObject RepresentedObject
		{
			get
			{
				return base.RepresentedObject;
			}
			set
			{
				// A null value stores an empty NSString and leaves Model as it was, so the row
				// keeps showing and listening to the previous view model.
				if (value == null)
				{
					base.RepresentedObject = new NSString(String.Empty);
				}
				else
				{
					base.RepresentedObject = value;
					// A value that is not an EntityViewModelBase gives null here, which unhooks
					// the old model and leaves the controls as they last were.
					Model = value as EntityViewModelBase;
				}
			}
		}


		public EntityViewModelBase Model
		{
			get
			{
				return _model;
			}
			set
			{
				// The handler leaves the old model before it joins the new one, so a model assigned
				// again runs SetProgressBar once per change.
				if (null != _model)
				{
					_model.PropertyChanged -= Entity_PropertyChanged;
				}
				_model = value;
				if (null != _model)
				{
					_model.PropertyChanged += Entity_PropertyChanged;
					// Brings the row into line with a model set after the nib woke.
					SetProgressBar();
				}
			}
		}

		/// <summary>
		/// The property name is not checked; every change redraws the whole row.
		/// </summary>
		void Entity_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			SetProgressBar();
		}

		void SetProgressBar()
		{
			// The body is queued and runs later on the main thread, so it reads _model and its
			// item as they are then, not as they were when the call was made.
			BeginInvokeOnMainThread(()=>
			{
				// Before the nib loads, the progress bar outlet is null and the whole update is
				// skipped; the other outlets are used unchecked.
				if (null != CompletedProgressBarOutlet && null != _model)
				{
					FilenameOutlet.StringValue = _model.DownloadingItem.Name;
					CompletedProgressBarOutlet.IncrementBy(_model.DownloadingItem.Progress - _lastProgress);
					CompletedProgressBarOutlet.Indeterminate = false;
					_lastProgress = _model.DownloadingItem.Progress;
					// Downloading and None show the bar and the cancel button, with the bar
					// animating; Finished hides everything but the state label; Failed and
					// Canceled show the retry button and the state label.
					if (_model.DownloadingItem.TransferState == TransferState.Downloading)
					{
						CancelDownloadButtonOutlet.Hidden = false;
						CompletedProgressBarOutlet.Hidden = false;
						RetryDownloadButtonOutlet.Hidden = true;
						DownloadStateOutlet.Hidden = true;
						AnimateProgressBar(true);
					}
					else if (_model.DownloadingItem.TransferState == TransferState.Finished)
					{
						CancelDownloadButtonOutlet.Hidden = true;
						CompletedProgressBarOutlet.Hidden = true;
						RetryDownloadButtonOutlet.Hidden = true;
						AnimateProgressBar(false);
						DownloadStateOutlet.Hidden = false;
						// The label shows the enum name, such as Finished.
						DownloadStateOutlet.StringValue = _model.DownloadingItem.TransferState.ToString();
					}
					else if (_model.DownloadingItem.TransferState == TransferState.Failed || _model.DownloadingItem.TransferState == TransferState.Canceled)
					{
						CancelDownloadButtonOutlet.Hidden = true;
						CompletedProgressBarOutlet.Hidden = true;
						RetryDownloadButtonOutlet.Hidden = false;
						RetryDownloadButtonOutlet.ToolTip = String.Format("Retry");
						AnimateProgressBar(false);
						DownloadStateOutlet.Hidden = false;
						DownloadStateOutlet.StringValue = _model.DownloadingItem.TransferState.ToString();
					}
					else if (_model.DownloadingItem.TransferState == TransferState.None)
					{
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
		/// CanExecute is asked with null but Execute is given the view model itself; the log line
		/// runs whether or not the command ran.
		/// </summary>
		[Action("CancelDownloadAction:")]
		void CancelDownloadAction (NSObject sender)
		{
			if(null != _model && _model.CancelDownloadCommand.CanExecute(null))
			{
				_model.CancelDownloadCommand.Execute(_model);
			}
			Log.DebugFormat("Cancel Download button of {0} has been pressed", _model.DownloadingItem.Id);
		}

		[Action("RetryDownloadAction:")]
		void RetryDownloadAction (NSObject sender)
		{
			if(null != _model && _model.RetryDownloadCommand.CanExecute(null))
			{
				_model.RetryDownloadCommand.Execute(_model);
			}
			Log.DebugFormat("Retry download {0} has been pressed", _model.DownloadingItem.Id);
		}

		/// <summary>
		/// Asks the view model to reveal the download in its folder; the log line follows in either
		/// case.
		/// </summary>
		[Action("ShowInFolderAction:")]
		void ShowInFolderAction (NSObject sender)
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
