namespace Ralnedex.SpaceElevator.Domain
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Ralnedex.BaseSpace.SDK;
    using log4net;

    /// <summary>
    /// Turns a launch link into downloading projects. Each question on the way is raised as an
    /// event for the client to answer: the download folder, a new link during a search, files
    /// already on disk, too little disk space, and errors.
    /// </summary>
    public class ElevatorEntityManager
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(ElevatorEntityManager));

        /// <summary>
        /// The base folder offered for downloads.
        /// </summary>
        public static string DownloadPath { get; set; }

        /// <summary>
        /// Bytes asked for by each ranged request of a file download.
        /// </summary>
        public static uint MaxChunkSize { get; set; } = 5242880;

        public event EventHandler<PickDownloadFolderEventArgs> PickDownloadFolderPrompt;

        public event EventHandler<SearchQueryPromptEventArgs> SearchQueryPrompt;

        public event EventHandler<BulkFileOverwritePromptEventArgs> BulkFileOverwritePrompt;

        public event EventHandler<NoDiskSpaceMessageEventArgs> NoDiskSpaceMessage;

        public event EventHandler<ErrorMessagePromptEventArgs> ErrorMessagePrompt;

        /// <summary>
        /// Made anew for each link, so the progress window of a link hears only its own search.
        /// </summary>
        public ISearchExecuter SearchExecuter { get; private set; } = new SearchExecuter();

        public IResourceManifestLogic ResourceManifestLogic { get; private set; } = new ResourceManifestLogic();

        /// <summary>
        /// Asked when a link arrives while a search is going on: a yes stops that search, a no
        /// drops the new link. True when the new link may go ahead.
        /// </summary>
        public bool MayHandleNewLink()
        {
            if (!SearchExecuter.IsASearchGoingOn)
            {
                return true;
            }
            var prompt = new SearchQueryPromptEventArgs();
            SearchQueryPrompt?.Invoke(this, prompt);
            if (prompt.DoWeProceed)
            {
                SearchExecuter.CanIContinueWithSearch = false;
                SearchExecuter.Abort();
            }
            return prompt.DoWeProceed;
        }

        /// <summary>
        /// The options of the link, or null after its error has been raised.
        /// </summary>
        public ElevatorOptions ReadLink(string link, string clientId, string clientSecret)
        {
            try
            {
                var options = new ElevatorOptions(link, clientId, clientSecret);
                SearchExecuter = new SearchExecuter();
                ResourceManifestLogic = new ResourceManifestLogic();
                return options;
            }
            catch (Exception exception)
            {
                RaiseError("Link error", exception.Message);
                return null;
            }
        }

        /// <summary>
        /// The folder chosen for this link, or null when the choice was canceled.
        /// </summary>
        public string PickDownloadFolder()
        {
            var prompt = new PickDownloadFolderEventArgs { SelectedFolder = DownloadPath };
            PickDownloadFolderPrompt?.Invoke(this, prompt);
            return prompt.Cancel || string.IsNullOrEmpty(prompt.SelectedFolder) ? null : prompt.SelectedFolder;
        }

        /// <summary>
        /// Finds the link's files, through its resource manifest or its query, grouped in projects.
        /// Runs long: call it off the main thread. A failure raises its error and ends the search
        /// progress with an abort.
        /// </summary>
        public List<ElevatorProject> FindProjects(ElevatorOptions options, string folder)
        {
            try
            {
                var settings = new BaseSpaceClientSettings { BaseSpaceApiUrl = options.Api, FileDownloadChunkSize = MaxChunkSize };
                var authentication = new AccessTokenAuthentication(options.Token);
                var client = new BaseSpaceClient(settings, authentication);
                if (options.ResourceManifestApiUri != null)
                {
                    ResourceManifestLogic.Initialize(new JsonWebClient(settings, authentication), client, options, folder);
                    return ResourceManifestLogic.GetElevatorFileContainersFromResourceManifest().ToList();
                }
                if (options.SearchRequest == null)
                {
                    throw new ArgumentException("The link names neither a resource manifest nor a query.");
                }
                return SearchExecuter.ExecuteSearch(client, options.SearchRequest)
                    .Select(group => new ElevatorProject(group.Key, folder, group.Value, ElevatorProjectType.Project))
                    .ToList();
            }
            catch (Exception exception)
            {
                Log.Error("Finding the files failed", exception);
                RaiseError("Query error", exception.Message);
                SearchExecuter.Abort();
                return new List<ElevatorProject>();
            }
        }

        /// <summary>
        /// Asks about files already on disk and about disk space. False when nothing is left to
        /// download or the downloads were canceled.
        /// </summary>
        public bool PrepareDownloads(List<ElevatorProject> projects)
        {
            int existing = FileManager.HowManyFilesAlreadyExist(projects);
            if (existing > 0)
            {
                var prompt = new BulkFileOverwritePromptEventArgs
                {
                    ExistingFileCount = existing,
                    TotalFileCount = projects.Sum(project => project.Files.Count)
                };
                BulkFileOverwritePrompt?.Invoke(this, prompt);
                FileManager.DoBulkOverwrite = prompt.Overwrite ?? FileManager.DoBulkOverwrite;
                if (!FileManager.DoBulkOverwrite)
                {
                    projects.ForEach(project => project.RemoveExistingFilesFromList());
                }
            }
            projects.RemoveAll(project => project.Files.Count == 0);
            if (projects.Count == 0)
            {
                return false;
            }

            long required = projects.Sum(project => project.Size);
            long available = AvailableFreeSpace(projects[0].BaseDownloadPath);
            if (required > available)
            {
                var message = new NoDiskSpaceMessageEventArgs
                {
                    RequiredSize = Utils.FileSizeToHumanReadableString(required),
                    AvailableSize = Utils.FileSizeToHumanReadableString(available)
                };
                NoDiskSpaceMessage?.Invoke(this, message);
                return !message.CancelDownloads;
            }
            return true;
        }

        public void StartDownloads(IEnumerable<ElevatorProject> projects)
        {
            foreach (var project in projects)
            {
                project.Download();
            }
        }

        /// <summary>
        /// Free bytes on the drive that holds the folder: the drive with the longest root that
        /// starts the folder's full path.
        /// </summary>
        private static long AvailableFreeSpace(string folder)
        {
            string fullPath = Path.GetFullPath(folder);
            var drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && fullPath.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            return drive == null ? long.MaxValue : drive.AvailableFreeSpace;
        }

        private void RaiseError(string type, string message)
        {
            ErrorMessagePrompt?.Invoke(this, new ErrorMessagePromptEventArgs { ErrorType = type, ErrorMessage = message });
        }
    }
}
