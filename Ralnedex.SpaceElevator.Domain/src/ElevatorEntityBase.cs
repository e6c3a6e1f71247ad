/*
 * Common base for downloadable items. It holds the name, paths, transfer state and cancel flag,
 * and derives display strings from abstract size, progress and rate values that subclasses supply.
 * The TransferState setter acts as a guard: some moves between the Canceled, Failed and Finished
 * end states are rejected, and each accepted change raises property-change notifications and then
 * TransferStateChanged. Download and Cancel share a private lock, so the check-then-start in
 * Download cannot interleave with a cancel. Progress reports arrive through
 * OnFileDownloadProgressChanged, which copies the figures, forwards them to listeners and marks
 * the item Failed when the report says so.
 */
namespace Ralnedex.SpaceElevator.Domain
{
    using Ralnedex.BaseSpace.SDK;
    using log4net;

    using System;

    public abstract class ElevatorEntityBase : NotifyPropertyChangedBase
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(ElevatorEntityBase));

        /// <summary>
        /// Protected so a derived class can override the TransferState setter and write the state
        /// without the guard below.
        /// </summary>
        protected TransferState _transferState;

        /// <summary>
        /// Taken by Download and Cancel only; RetryDownload changes state and flag without it.
        /// </summary>
        private object _downloadLock; 

        #region properties

        public abstract string Id { get; }

        public string Name { get; protected set; }

        public string BaseDownloadPath { get; set; }

        public abstract double Progress { get; protected set; }

        public string MegaByteRateString
        {
            get
            {
                // BitRate is divided by 1024 twice, so 2,097,152 formats as "2.00 MB/s".
                return string.Format("{0:0.00} MB/s", BitRate / 1024 / 1024); // megabytes per second
            }
        }

        public abstract double BitRate { get; protected set; }

        public bool CancelRequested { get; protected set; }

        public virtual TransferState TransferState
        {
            get
            {
                return _transferState;
            }
            protected set
            {
                if (_transferState != value)
                {
                    Log.DebugFormat(
                        "Attempting to change state from {0} to {1} for [{2}]{3}",
                        _transferState,
                        value,
                        Id,
                        Name);

                    // Rejected changes return silently, with no log of success, notification or
                    // event. A canceled item cannot later become Finished or Failed, a failed one
                    // cannot become Finished or Canceled, and a finished one cannot become
                    // Canceled. Moves back to None or Downloading are never blocked.
                    if (value == TransferState.Finished && _transferState == TransferState.Canceled)
                    {
                        return;
                    }

                    if (value == TransferState.Failed && _transferState == TransferState.Canceled)
                    {
                        return;
                    }

                    if (value == TransferState.Finished && _transferState == TransferState.Failed)
                    {
                        return;
                    }

                    if (value == TransferState.Canceled && _transferState == TransferState.Finished)
                    {
                        return;
                    }

                    if (value == TransferState.Canceled && _transferState == TransferState.Failed)
                    {
                        return;
                    }

                    // Captured before the assignment so the event can report both old and new
                    // values.
                    TransferState lastState = _transferState;
                    _transferState = value;

                    Log.DebugFormat(
                        "StateChanged: {0} to {1} for [{2}]{3}",
                        lastState,
                        _transferState,
                        Id,
                        Name);

                    // StateString is computed from TransferState, so it is notified along with it.
                    OnPropertyChanged("TransferState");
                    OnPropertyChanged("StateString");

                    // Raised after the field is updated, so handlers that read TransferState see
                    // the new value.
                    OnTransferStateChanged(new TransferStateChangedEventArgs(lastState, value));
                }
            }
        }

        public string StateString
        {
            get
            {
                // Downloading has no case of its own and falls to the empty default.
                switch (TransferState)
                {
                    case TransferState.None:
                        return "Waiting...";
                    case TransferState.Canceled:
                        return "Canceled";
                    case TransferState.Finished:
                        return "Finished"; 
                    case TransferState.Failed:
                        return "Failed";
                    default:
                        return string.Empty;
                }
            }
        }

        public string CompletedString
        {
            get
            {
                return string.Format("{0}/{1}", Utils.FileSizeToHumanReadableString(BytesDownloaded),
                        Utils.FileSizeToHumanReadableString(Size));
            }
        }

        public abstract long BytesDownloaded { get; protected set; }

        public abstract long Size { get; }

        public abstract string Path { get; }

        public abstract string DownloadDetails { get; }
        #endregion

        #region events

        public event EventHandler<TransferStateChangedEventArgs> TransferStateChanged;

        public event FileDownloadProgressChangedEventHandler FileDownloadProgressChanged;

        #endregion

        #region constructors
        /// <summary>
        /// Every item starts in None with no cancel pending.
        /// </summary>
        protected ElevatorEntityBase(string baseDownloadPath)
        {
            _downloadLock = new object();
            _transferState = TransferState.None;
            BaseDownloadPath = baseDownloadPath;
        }

        #endregion


        #region methods
        public virtual void Cancel()
        {
            // State and flag are set under the download lock, so a Download on another thread
            // sees both or neither. The state guard can reject this change, for example for a
            // file that is already Finished, but CancelRequested is still set.
            lock (_downloadLock)
            {
                TransferState = TransferState.Canceled;
                CancelRequested = true;
            }
            Log.DebugFormat(
                "Cancel operation on [{0}]{1}",
                Id,
                Name);
        }

        public virtual bool Download()
        {
            bool DownloadStarted = false;
            lock (_downloadLock)
            {
                // Starts only when the item is not already downloading and no cancel is pending.
                // The return value tells the caller whether this call began the transfer. A
                // Finished, Failed or Canceled item passes the guard here and can move back to
                // Downloading.
                if (TransferState != TransferState.Downloading && !CancelRequested)
                {
                    Log.DebugFormat(
                        "Download operation on [{0}]{1}",
                        Id,
                        Name);
                    TransferState = TransferState.Downloading;
                    DownloadStarted = true;
                }
            }

            return DownloadStarted;
        }

        public virtual void RetryDownload()
        {
            // None is never rejected by the guard. Together with the cleared flag, this makes the
            // item eligible for Download again.
            TransferState = TransferState.None;
            CancelRequested = false;
            Log.DebugFormat(
                "RetryDownload operation on [{0}]{1}",
                Id,
                Name);
        }
        #endregion


        #region handlers

        protected virtual void OnTransferStateChanged(TransferStateChangedEventArgs e)
        {
            if (TransferStateChanged != null)
            {
                TransferStateChanged(this, e);
            }
        }

        protected virtual void OnFileDownloadProgressChanged(FileDownloadProgressChangedEventArgs e)
        {
            // The report is copied into the item's own properties before listeners run, and Failed
            // is set only after they return.
            this.Progress = e.ProgressPercentage;
            this.BitRate = e.BitRate;
            this.BytesDownloaded = e.BytesDownloaded;
            Log.DebugFormat(
                "OnFileDownloadProgressChanged Progress:{2}%, Bitrate:{3}, BytesDownloaded:{4} [{0}]{1} IsFailed:{5}",
                Id,
                Name,
                this.Progress,
                this.BitRate,
                this.BytesDownloaded,
                e.IsFailed);
            if (FileDownloadProgressChanged != null)
            {
                FileDownloadProgressChanged(this, e);
            }
            if (e.IsFailed)
            {
                this.TransferState = TransferState.Failed;
            }
        }
        #endregion
    }
}
