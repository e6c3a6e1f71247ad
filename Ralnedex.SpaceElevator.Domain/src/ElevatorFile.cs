/*
 * Tracks the download of one remote file and turns its outcome into a display state. Download
 * clears old files and starts the client's download on a background task that writes to a .temp
 * path. A continuation then checks cancellation and sizes before renaming the temp file to the
 * final path. The client's progress events are filtered to this file's id, and this file's
 * notifications are held back while its parent project runs a project-level action, so
 * ParentElevatorProject must be set before downloads or cancels. Cancel and RetryDownload share
 * the replaceable token source that decides whether a continuation still applies, and subclasses
 * add a parent resource's name and id for path shortening or fix the path inside the base folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralnedex.BaseSpace.SDK;
using Ralnedex.BaseSpace.SDK.Types;
using log4net;

namespace Ralnedex.SpaceElevator.Domain
{
    public class ElevatorFile : ElevatorEntityBase
    {
        /// <summary>
        /// The SDK record behind this entity; the reference is readonly, but the Set* methods
        /// replace its parent fields and the subclasses read their parent resources through it.
        /// </summary>
        protected readonly V1pre3FileCompact _file;
        /// <summary>
        /// Replaced by RetryDownload; Download captures the current instance so that a continuation
        /// from an earlier attempt can tell it is stale.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        private double _progress;
        private double _bitRate;
        /// <summary>
        /// Text that DownloadDetails shows in the Failed state; Download clears it at the start of
        /// each attempt.
        /// </summary>
        private string _failureReason = String.Empty;
        private long _bytesDownloaded;

        /// <summary>
        /// This is a list of Id/Name pairs for all resources which contain this file.
        /// Their name / id pairs would be used to come up with the shortest path for a given file.
        /// </summary>
        public List<Tuple<string, string>> NameIdPairsForDownloadPath { get; set; }

        public static readonly ILog Log = LogManager.GetLogger(typeof (ElevatorFile));

        /// <summary>
        /// Builds the status line from TransferState, and a state with no case here yields an empty
        /// string. For example, while Downloading at 42 percent it reads Progress: 42%, followed by
        /// the completed and rate strings from the base class.
        /// </summary>
        public override string DownloadDetails
        {
            get
            {
                string details = String.Empty;
                switch (TransferState)
                {
                    case TransferState.None:
                        details = "Waiting...";
                        break;
                    case TransferState.Downloading:
                        details = String.Format("Progress: {0}%, Completed: {1}, TransferRate: {2}",
                                                Progress, CompletedString, MegaByteRateString);
                        break;
                    case TransferState.Canceled:
                        details = "Canceled";
                        break;
                    case TransferState.Failed:
                        details = _failureReason;
                        break;
                    case TransferState.Finished:
                        details = String.Format("Progress: {0}%  Completed: {1}", Progress, CompletedString);
                        break;
                }
                return details;
            }
        }

        /// <summary>
        /// The download is written here and renamed to the actual path only after
        /// HandleFinishedTask has checked its size, so the final name appears only once that check
        /// passes.
        /// </summary>
        public string AbsoluteDownloadPathToTempFile
        {
            get { return AbsoluteDownloadPathToActualFile+".temp"; }
        }

        /// <summary>
        /// full path on disk which will be used as destination for downloaded file.
        /// </summary>
        public string AbsoluteDownloadPathToActualFile { get; set; }

        public string RelativePathToActualFile { get { return _file.Path; } }

        /// <summary>
        /// Raises notifications for both Progress and DownloadDetails because the details text
        /// embeds the percentage; unlike BitRate and BytesDownloaded, it notifies even when the
        /// value is unchanged.
        /// </summary>
        public override double Progress
        {
            get { return _progress; }
            protected set
            {
                _progress = value;
                OnPropertyChanged(() => Progress);
                OnPropertyChanged(() => DownloadDetails);
            }
        }

        public override double BitRate
        {
            get { return _bitRate; }
            protected set
            {
                // Uses Equals rather than == so that a repeated NaN also counts as unchanged and
                // raises nothing.
                if (value.Equals(_bitRate))
                {
                    return;
                }
                _bitRate = value;
                OnPropertyChanged(() => BitRate);
            }
        }

        public override long BytesDownloaded
        {
            get { return _bytesDownloaded; }
            protected set
            {
                if (value == _bytesDownloaded)
                {
                    return;
                }
                _bytesDownloaded = value;
                OnPropertyChanged(() => BytesDownloaded);
            }
        }

        public override long Size { get { return _file.Size; } }

        public DateTime DateCreated
        {
            get { return _file.DateCreated; }
        }

        /// <summary>
        /// Directory of the actual download path; FileInfo throws for a null, empty or malformed
        /// path, which yields an empty string instead.
        /// </summary>
        public override string Path
        {
            get
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(AbsoluteDownloadPathToActualFile);
                    return fileInfo.DirectoryName;
                }
                catch (Exception)
                {
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// A file with no parent projects counts as an orphan, and ProjectId returns null in that
        /// case.
        /// </summary>
        public bool IsOrphan
        {
           get { return _file.ParentProjects.Count == 0; }
        }

        public string ProjectName
        {
            get { return _file.ParentProjects[0].Name; }
        }

        public string ProjectId
        {
            get
            {
                return !_file.ParentProjects.Any() ?  null : _file.ParentProjects[0].Id;
            }
        }

        public string AppSessionId
        {
            get { return _file.ParentAppSession?.Id; }
        }

        public string DatasetId
        {
            get { return _file.ParentDataset?.Id; }
        }

        public string RunId
        {
            get { return _file.ParentRun?.Id; }
        }

        public override string Id
        {
            get { return _file.Id; }
        }

        protected IBaseSpaceClient Client { get; private set; }

        public ElevatorProject ParentElevatorProject { get; set; }
        
        /// <summary>
        /// Protected, so only the subclasses below create instances. Each instance subscribes to
        /// the client's progress event, which is why client_FileDownloadProgressChanged filters by
        /// file id. ParentElevatorProject is not set here, but Cancel, the notification overrides
        /// and the progress handler all dereference it.
        /// </summary>
        protected ElevatorFile(IBaseSpaceClient client, V1pre3FileCompact file, string baseDownloadPath="NotSet") : base(baseDownloadPath)
        {
            Client = client;
            _file = file;
            Name = _file.Name;
            _tokenSource = new CancellationTokenSource();
            Client.FileDownloadProgressChanged += client_FileDownloadProgressChanged;
            NameIdPairsForDownloadPath = new List<Tuple<string, string>>();
        }
        
        public override void Cancel()
        {
            base.Cancel();
            // Canceling the token makes the running download's continuation report Canceled,
            // because HandleFinishedTask checks cancellation before anything else.
            _tokenSource?.Cancel();
            // if not part of a Project download, cancel will immediately update title in UI
            // otherwise we do not want to update the UI
            if (!ParentElevatorProject.IsProjectLevelActionGoingOn)
            {
                // Passes an empty id and zero counts straight to OnFileDownloadProgressChanged,
                // bypassing the id filter in client_FileDownloadProgressChanged.
                OnFileDownloadProgressChanged(new FileDownloadProgressChangedEventArgs("",0,0,0,false));
            }
        }

        public override void RetryDownload()
        {
            Log.Debug("-----------------------------------------------------------");
            base.RetryDownload();
            // A fresh source is needed because the old one stays canceled; it also makes the
            // earlier task's continuation see a different source and skip HandleFinishedTask. It
            // is created before RetryTriggered fires, so handlers that start a new download get
            // the new token.
            _tokenSource=new CancellationTokenSource();
            RetryTriggered?.Invoke();
        }

        public override bool Download()
        {
            // Reset for each attempt so that a previous failure text does not carry into the new
            // one; Progress is zeroed for the same reason.
            _failureReason = string.Empty;
            bool triggered=false;
            Log.DebugFormat("About to download [{0}]{1}", Id, AbsoluteDownloadPathToTempFile);
            Progress = 0;
            // When the base class declines the download, nothing is started and false is returned.
            if (base.Download())
            {
                OnFileDownloadProgressChanged(new FileDownloadProgressChangedEventArgs("",0,0,0,false));
                try
                {
                    // Old files are removed first because File.Move in HandleFinishedTask fails if
                    // the actual file already exists.
                    DeleteOldTemporaryAndActualFiles();
                    string localDir = System.IO.Path.GetDirectoryName(AbsoluteDownloadPathToTempFile);
                    // GetDirectoryName returns null for a root and an empty string for a bare file
                    // name; in either case no folder is created.
                    if (!string.IsNullOrEmpty(localDir) && !Directory.Exists(localDir))
                    {
                        Directory.CreateDirectory(localDir);
                    }

                    // The download runs in the background, and HandleFinishedTask runs whether it
                    // completed, faulted or was canceled, unless a retry has replaced its token
                    // source since. The return value only means the download was started, not
                    // that it succeeded.
                    var tokenSource = _tokenSource;
                    Task.Factory.StartNew(() => { Client.DownloadFile(_file, AbsoluteDownloadPathToTempFile, tokenSource.Token); })
                        .ContinueWith(task => { if (tokenSource == _tokenSource) HandleFinishedTask(task); });
                    triggered=true;
                }
                catch (Exception exception)
                {
                    // Any setup failure, such as being unable to create the folder, marks the file
                    // Failed and leaves triggered false.
                    MarkFileTransferAsFailed(exception.Message);
                }
            }
            return triggered;
        }

        /// <summary>
        /// Each delete has its own try block, so a failure on the temp file still lets the actual
        /// file be removed; errors are only logged, and Download carries on.
        /// </summary>
        private void DeleteOldTemporaryAndActualFiles()
        {
            try
            {
                // remove the temp file
                if (File.Exists(AbsoluteDownloadPathToTempFile))
                {
                    File.Delete(AbsoluteDownloadPathToTempFile);
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception when trying to delete file {0} : {1}", AbsoluteDownloadPathToTempFile, e);
            }

            try
            {
                // remove the actual file, in case a Retry has been clicked by the user
                if (File.Exists(AbsoluteDownloadPathToActualFile))
                {
                    File.Delete(AbsoluteDownloadPathToActualFile);
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception when trying to delete file {0} : {1}", AbsoluteDownloadPathToActualFile, e);
            }
        }

        /// <summary>
        /// Runs as the continuation after the download task ends, and the task's own status is not
        /// used to decide the outcome. Cancellation is checked first and sizes second, so a
        /// canceled transfer is reported as Canceled here rather than as Failed.
        /// </summary>
        private void HandleFinishedTask(Task task)
        {
            Log.DebugFormat("HandleFinishedTask({2},{3}) for [{0}]{1}", Id, Name, task.IsCanceled, _tokenSource.IsCancellationRequested);
            var finalDownloadFile = new FileInfo(AbsoluteDownloadPathToTempFile);
            if (_tokenSource.IsCancellationRequested)
            {
                TransferState = TransferState.Canceled;
            }
            else if (BytesDownloaded == Size && finalDownloadFile.Exists && finalDownloadFile.Length == Size)
            {
                // State is set to Finished before the rename; if the move throws,
                // MarkFileTransferAsFailed overwrites it with Failed.
                TransferState = TransferState.Finished;
                try
                {
                    Log.DebugFormat("Renaming {0} to {1}.", AbsoluteDownloadPathToTempFile, AbsoluteDownloadPathToActualFile);
                    File.Move(AbsoluteDownloadPathToTempFile, AbsoluteDownloadPathToActualFile);
                }
                catch (Exception exception)
                {
                    var failureReason = string.Format("Failed to rename the partially download file {0}.", exception.Message);
                    MarkFileTransferAsFailed(failureReason);
                    Log.ErrorFormat(failureReason);
                }
            }
            else
            {
                Log.ErrorFormat("[{2}]FileSizeMismatch: It was reported as {1}bytes but we got {0}bytes.", BytesDownloaded, Size, Id);
                MarkFileTransferAsFailed("Download Failed");

            }
        }

        /// <summary>
        /// Sets the state and records the reason that DownloadDetails shows; it is used both for
        /// setup errors in Download and for outcomes in HandleFinishedTask.
        /// </summary>
        private void MarkFileTransferAsFailed(string reason)
        {
            TransferState = TransferState.Failed;
            Log.ErrorFormat("Marking file [{0}]{1} as Failed because {2}", Id, Name, reason);
            _failureReason = reason;
        }

        public event Action RetryTriggered;

        /// <summary>
        /// Passes on only events for this file's id, and only while no project-level action is
        /// running and the file is not canceled, so events that arrive after Cancel are dropped.
        /// </summary>
        void client_FileDownloadProgressChanged(object sender, FileDownloadProgressChangedEventArgs e)
        {
            if (e.FileId == _file.Id && !ParentElevatorProject.IsProjectLevelActionGoingOn && TransferState!=TransferState.Canceled)
            {
                OnFileDownloadProgressChanged(e);
            }
        }

        /// <summary>
        /// While the parent project runs a project-level action, this file's state-change and
        /// property-change notifications are withheld; both overrides dereference
        /// ParentElevatorProject.
        /// </summary>
        protected override void OnTransferStateChanged(TransferStateChangedEventArgs e)
        {
            if (!ParentElevatorProject.IsProjectLevelActionGoingOn)
            {
                base.OnTransferStateChanged(e);
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            if (!ParentElevatorProject.IsProjectLevelActionGoingOn)
            {
                base.OnPropertyChanged(propertyName);
            }
        }
        /// <summary>
        /// With no path yet, builds one from the parent name/id pairs, the base folder and the
        /// file's relative path. With a path already set, such as the one ElevatorDatasetFile
        /// assigns, it adjusts that path and also passes the file id. Either way the result
        /// replaces AbsoluteDownloadPathToActualFile, which Download uses.
        /// </summary>
        public void ShortenPathsIfNeeded()
        {
            if (string.IsNullOrEmpty(AbsoluteDownloadPathToActualFile))
            {
                AbsoluteDownloadPathToActualFile = ShortenFilePathStringForWindows.MakePathWithinWindowsPathLimits(NameIdPairsForDownloadPath, BaseDownloadPath, RelativePathToActualFile);
            }
            else
            {
                AbsoluteDownloadPathToActualFile = ShortenFilePathStringForWindows.MakePathWithinWindowsPathLimits(AbsoluteDownloadPathToActualFile, BaseDownloadPath, RelativePathToActualFile, _file.Id);
            }
        }

        /// <summary>
        /// The Set* methods write into the file record and ignore null, keeping any earlier parent;
        /// the dataset and app session are stored as new objects holding only Id and Name.
        /// </summary>
        public void SetDataset(V2DatasetCompact dataset)
        {
            if (dataset == null)
            {
                return;
            }

            _file.ParentDataset = new V2DatasetCompact { Id = dataset.Id, Name = dataset.Name };
        }

        public void SetAppSession(V2AppSessionCompact appSession)
        {
            if (appSession == null)
            {
                return;
            }

            _file.ParentAppSession = new AppSessionCompact { Id = appSession.Id, Name = appSession.Name };
        }

        /// <summary>
        /// Replaces the whole parent list with this single project, so IsOrphan becomes false and
        /// ProjectName and ProjectId read that project.
        /// </summary>
        public void SetProject(ProjectCompact project)
        {
            if (project == null)
            {
                return;
            }

            _file.ParentProjects = new List<ProjectCompact>() {project};
        }

        /// <summary>
        /// Besides storing the run, replaces the parent projects with one built from it, using the
        /// run id and the experiment name unless that is blank. For example, an ExperimentName of
        /// only spaces gives the run's Name instead.
        /// </summary>
        public void SetRun(V1pre3RunCompact run)
        {
            if (run == null)
            {
                return;
            }

            _file.ParentRun = run;
            var project = new ProjectCompact
            {
                Id = run.Id,
                Name = string.IsNullOrWhiteSpace(run.ExperimentName) ? run.Name : run.ExperimentName
            };

            _file.ParentProjects = new List<ProjectCompact>() { project };
        }
    }



    /// <summary>
    /// Adds its app result's name and id to the download path pairs; the base constructor has
    /// already created the list. The session name and id come from ToAppSession on the parent app
    /// result.
    /// </summary>
    class ElevatorAppResultFile : ElevatorFile
    {
        public string AppResultName
        {
            get { return _file.ParentAppResult.Name; }
        }

        public string AppResultId
        {
            get { return _file.ParentAppResult.Id; }
        }

        public string SessionName
        {
            get { return _file.ParentAppResult.ToAppSession().Name; }
        }

        public string SessionId
        {
            get { return _file.ParentAppResult.ToAppSession().Id; }
        }

        public ElevatorAppResultFile(IBaseSpaceClient client, AppResultFileCompact file, string baseDownloadPath = "NotSet") : base(client, file, baseDownloadPath)
        {
            NameIdPairsForDownloadPath.Add(new Tuple<string, string>(AppResultName, AppResultId));
        }
    }

    /// <summary>
    /// Through SampleName and SampleId, adds the pair (ParentSample.SampleId, ParentSample.Id) to
    /// the download path pairs, in that order.
    /// </summary>
    public class ElevatorSampleFile : ElevatorFile
    {
        public string SampleName
        {
            get { return _file.ParentSample.SampleId; }
        }

        public string SampleId
        {
            get { return _file.ParentSample.Id; }
        }

        public ElevatorSampleFile(IBaseSpaceClient client, SampleFileCompact file, string baseDownloadPath = "NotSet") : base(client, file, baseDownloadPath)
        {
            NameIdPairsForDownloadPath.Add(new Tuple<string, string>(SampleName, SampleId));
        }
    }

    /// <summary>
    /// Sets the actual path at construction, so ShortenPathsIfNeeded takes its adjusting branch;
    /// the constructor throws ArgumentException if the file's path leads outside baseDownloadPath.
    /// </summary>
    public class ElevatorDatasetFile : ElevatorFile
    {
        public ElevatorDatasetFile(IBaseSpaceClient client, V1pre3FileCompact file, string baseDownloadPath)
            : base(client, file, baseDownloadPath)
        {
            AbsoluteDownloadPathToActualFile = CombineWithinBase(baseDownloadPath, file.Path);
        }

        /// <summary>
        /// Both paths are made absolute with a trailing separator before the prefix test. This
        /// means a sibling such as C:\dl2 cannot pass for C:\dl, and .. segments or a rooted
        /// relative path (which Path.Combine returns as is) are caught. For example, base C:\dl
        /// with a\b.txt gives C:\dl\a\b.txt\, which starts with C:\dl\, while ..\x gives C:\x\ and
        /// throws. Empty inputs become . because GetFullPath rejects empty strings, and the
        /// combined path is returned rather than the normalized one.
        /// </summary>
        private static string CombineWithinBase(string basePath, string relativePath)
        {
            string combined = System.IO.Path.Combine(basePath, relativePath);
            char[] separators = { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
            string baseFull = System.IO.Path.GetFullPath(basePath.Length == 0 ? "." : basePath)
                .TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(combined.Length == 0 ? "." : combined)
                .TrimEnd(separators) + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(String.Format("The file path {0} is outside of the download folder.", relativePath), "file");
            }
            return combined;
        }
    }

}
