/*
 * Groups file entries into one downloadable project whose size, bytes downloaded, rate, progress
 * and file counts are all computed live from its files rather than stored. The constructor splits
 * the sanitized name at its last '-' into name and id, pushes that pair onto each file's path
 * list, links each file back to this project and subscribes to its state and retry events.
 * Download starts the first waiting file. Whenever a file reaches a state other than Downloading
 * or None, the handler starts the next waiting file unless a cancel was requested, then recomputes
 * the project state from all files. Cancel and RetryDownload fan out to the files and then raise
 * ProjectLevelChangeEvent.
 */
namespace Ralnedex.SpaceElevator.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;

    public class ElevatorProject : ElevatorEntityBase
    {
        /// <summary>
        /// Stays "Unknown" when the name contains no '-'.
        /// </summary>
        private readonly string _id = "Unknown";

        /// <summary>
        /// List of files in the project (no multibaseproject concept) that have names and Ids prepended folder structure and files have names with prepended folder structure 
        /// </summary>
        public ObservableCollection<ElevatorFile> Files { get; private set; }

        public override string DownloadDetails
        {
            get
            {
                if (TransferState == TransferState.Downloading)
                {
                    return string.Format("Files: {0}, Progress: {1:0.00}%, Completed: {2}, TransferRate: {3}", Files.Count, Progress, CompletedString,
                               MegaByteRateString);
                }

                return string.Format("Files: {0}, Progress: {1:0.00}%  Completed: {2}", Files.Count, Progress, CompletedString);
            }
        }

        /// <summary>
        /// Overrides the base setter without its end-state guard, so UpdateProgressAndState can
        /// move the project to any state it computes from the files.
        /// </summary>
        public override TransferState TransferState
        {
            get
            {
                return _transferState;
            }
            protected set
            {
                if (_transferState != value)
                {
                    TransferState lastState = _transferState;
                    _transferState = value;

                    Log.DebugFormat(
                        "StateChanged: {0} to {1} : [{2}]{3}",
                        lastState,
                        _transferState,
                        Id,
                        Name);

                    OnPropertyChanged(() => TransferState);
                    OnPropertyChanged(() => StateString);

                    OnTransferStateChanged(new TransferStateChangedEventArgs(lastState, value));
                }
            }
        }

        public bool IsProjectLevelActionGoingOn { get; set; }

        public override double Progress
        {
            get
            {
                // Derived from the byte totals, which is why the setter is empty. Example: 50 of
                // 200 bytes gives 25. A zero Size yields 0 instead of dividing by zero.
                return Size > 0 ? ((double)BytesDownloaded / Size) * 100 : 0;
            }
            protected set
            {
            }
        }

        public override string Path
        {
            get
            {
                // If the files name list of the 2 files are in the project level folder {PROJECT_NAME-ID} then they are 
                // "file1.name" and "aload.gz"
                // else "RUN_NAME-ID/file1.name" and "RUN_NAME-ID/aload.gz"
                // which is "DOWNLOAD PATH"/{PROJECTNAME}/{PROJECT_NAME-ID}
                // or "DOWNLOAD PATH"/{PROJECTNAME}/{RUN_NAME-ID}
                // With no files left, the project's own name is its folder.
                string[] baseFolders = (Files.FirstOrDefault()?.RelativePathToActualFile ?? Name).Split('/');
                // Only the first segment is kept, so deeper folders below it do not change the
                // project path.
                return System.IO.Path.Combine(BaseDownloadPath, baseFolders.First());
            }
        }

        public override string Id
        {
            get
            {
                return _id;
            }
        }

        public override long Size
        {
            get
            {
                // Canceled and failed files do not count toward Size.
                return Files.Where(file => file.TransferState != TransferState.Canceled && file.TransferState != TransferState.Failed).Sum(file => file.Size);
            }
        }

        public override double BitRate
        {
            get
            {
                // CDOWN-1362, we should only care about the speed of the files that are downloading.
                return Files.Sum(file => file.TransferState == TransferState.Downloading ? file.BitRate : 0);
            }
            protected set
            {
            }
        }

        public override long BytesDownloaded
        {
            get
            {
                // Uses the same filter as Size, so a canceled or failed file leaves both the
                // numerator and the denominator of Progress.
                return Files.Where(file => file.TransferState != TransferState.Canceled && file.TransferState != TransferState.Failed).Sum(file => file.BytesDownloaded);
            }
            protected set
            {
            }
        }

        public int DownloadCount
        {
            get
            {
                return Files.Count(file => file.TransferState == TransferState.Downloading);
            }
        }

        public int CompletedFiles
        {
            get
            {
                return Files.Count(file => file.TransferState == TransferState.Finished);
            }
        }

        public int CanceledFiles
        {
            get
            {
                return Files.Count(file => file.TransferState == TransferState.Canceled);
            }
        }

        public int FailedFiles
        {
            get
            {
                return Files.Count(file => file.TransferState == TransferState.Failed);
            }
        }

        public ElevatorProjectType ElevatorFileContainerType { get; }

        internal ElevatorProject(string projectNameId, string baseDownloadPath, IEnumerable<ElevatorFile> files, ElevatorProjectType elevatorFileContainerType)
            : base(baseDownloadPath)
        {
            ElevatorFileContainerType = elevatorFileContainerType;
            Name = Utils.RemoveIllegalPathChars(projectNameId);
            Files = new ObservableCollection<ElevatorFile>(files);

            // Splitting at the last '-' keeps dashes inside the name: "My-Run-42" gives name
            // "My-Run" and id "42". Without a '-', the id stays "Unknown" and the name part is
            // empty.
            int lastIndexOf = Name.LastIndexOf('-');
            string nameWithoutId = string.Empty;
            if (lastIndexOf != -1)
            {
                _id = Name.Substring(lastIndexOf + 1);
                nameWithoutId = Name.Substring(0, lastIndexOf);
            }
            
            IsProjectLevelActionGoingOn = false;
            

            foreach (ElevatorFile file in Files)
            {
                // Inserted at index 0 so the project pair comes before any pairs the file already
                // holds.
                file.NameIdPairsForDownloadPath.Insert(0, new Tuple<string, string>(nameWithoutId, _id));
                file.BaseDownloadPath = BaseDownloadPath;
                file.ParentElevatorProject = this;
                file.ShortenPathsIfNeeded(); //must be called before assignment of DownloadFile
                file.TransferStateChanged += File_TransferStateChanged;
                file.RetryTriggered += File_RetryTriggered;
            }
        }

        private void File_RetryTriggered()
        {
            // If File level retry is called
            // we should make sure that CancelRequested is false so that
            // the project (and the files indexed 1 ) could resume downloading
            CancelRequested = false;
        }

        public override void Cancel()
        {
            // True while the files are being changed, so observers of per-file events can check
            // whether a project-wide action is under way.
            IsProjectLevelActionGoingOn = true;
            // base.Cancel sets CancelRequested first. As each file's cancel reaches
            // File_TransferStateChanged, the handler then does not start another waiting file.
            base.Cancel();
            foreach (ElevatorFile file in Files)
            {
                file.Cancel();
            }

            IsProjectLevelActionGoingOn = false;
            RaiseProjectLevelChangeEvent();
        }

        public override void RetryDownload()
        {
            IsProjectLevelActionGoingOn = true;
            // Calls base.Download, not base.RetryDownload, so CancelRequested is not reset here.
            // While it is still set from an earlier Cancel, this call leaves the project state
            // unchanged. File_RetryTriggered is what clears the flag.
            base.Download();

            foreach (ElevatorFile file in Files)
            {
                // Only canceled or failed files are retried; finished and waiting ones are left as
                // they are.
                if (file.TransferState == TransferState.Canceled || file.TransferState == TransferState.Failed)
                {
                    file.RetryDownload();
                }
            }

            IsProjectLevelActionGoingOn = false;
            RaiseProjectLevelChangeEvent();
        }

        public override bool Download()
        {
            bool DownloadStarted = false;
            // Its result is ignored. The returned value reports whether a waiting file was
            // started, and it is false when no file is waiting.
            base.Download();

            ElevatorFile file = Files.FirstOrDefault(f => f.TransferState == TransferState.None);
            if (file != null)
            {
                DownloadStarted = file.Download();
            }

            return DownloadStarted;
            //Let the files under this project take care of 
            //the DownloadStatus change
        }

        public void Update()
        {
            // Both properties are computed, so listeners must be told to re-read them after any
            // file change.
            OnPropertyChanged(() => DownloadDetails);
            OnPropertyChanged(() => Progress);
        }

        /// <summary>
        /// Called right after download begins to remove files that already exist locally.
        /// </summary>
        public void RemoveExistingFilesFromList()
        {
            // Existence is checked at each file's absolute target path. The collection is cleared
            // and refilled, not edited in place, so observers of Files see a reset followed by one
            // add per remaining file.
            var existingFiles = Files.Where(file => File.Exists(file.AbsoluteDownloadPathToActualFile)).ToList();
            var remainingFiles = Files.Except(existingFiles).ToList();
            Files.Clear();
            foreach (var remainingFile in remainingFiles)
            {
                Files.Add(remainingFile);
            }
        }
       

        public event EventHandler ProjectLevelChangeEvent;

        private void RaiseProjectLevelChangeEvent()
        {
            if (ProjectLevelChangeEvent != null)
            {
                // Passes null instead of EventArgs.Empty, so handlers must not dereference the
                // args.
                ProjectLevelChangeEvent(this, null);
            }
        }

        public void UpdateProgressAndState()
        {
            // Priority order: any Downloading wins, then any waiting (None), then Failed, then
            // Canceled. Example: one Failed file and one None file give None, because a waiting
            // file outranks the failure.
            if (Files.Any(f => f.TransferState == TransferState.Downloading))
            {
                TransferState = TransferState.Downloading;
            }
            else if (Files.Any(f => f.TransferState == TransferState.None))
            {
                TransferState = TransferState.None;
            }
            else if (Files.Any(f => f.TransferState == TransferState.Failed))
            {
                TransferState = TransferState.Failed;
            }
            else if (Files.Any(f => f.TransferState == TransferState.Canceled))
            {
                TransferState = TransferState.Canceled;
            }
            else if (Files.All(f => f.TransferState == TransferState.Finished))
            {
                TransferState = TransferState.Finished;
            }
            else
            {
                // Reached only when some file is in a state outside the five checked. The project
                // state is left as it was, and every file's state is logged.
                Log.ErrorFormat("Project State Change Error, current state:{0}", TransferState);
                foreach (var file in Files)
                {
                    Log.ErrorFormat("Project:{0}File:{1} State:{2}", Id, file.Id, file.TransferState);
                }
            }
        }

        private void File_TransferStateChanged(object sender, TransferStateChangedEventArgs e)
        {
            // When a file ends, the next waiting file starts, unless the project was canceled.
            if (e.NewState != TransferState.Downloading && e.NewState != TransferState.None && !CancelRequested)
            {
                // Whether that file actually starts is decided by its own Download.
                Files.FirstOrDefault(f => f.TransferState == TransferState.None)?.Download();
            }
            // Runs on every file change, including moves to None that do not start another file.
            UpdateProgressAndState();
            Update();
        }
    }
}
