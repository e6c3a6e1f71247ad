namespace Ralnedex.SpaceElevator.Domain
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	using Ralnedex.BaseSpace.SDK;
	using Ralnedex.BaseSpace.SDK.Types;

	using log4net.Core;

	using Common.Logging;

	/// <summary>
	/// Querying the manifest for all the files in a project containers
	/// </summary>
	public class ResourceManifestLogic : IResourceManifestLogic
	{
		#region Static Fields

		public static readonly ILog Log = LogManager.GetLogger(typeof(ResourceManifestLogic));

		#endregion

		#region Fields

		/// <summary>
		/// Private storage for v2 API client
		/// </summary>
		JsonWebClient _v2Client;

		/// <summary>
		/// Private storage for SDK client
		/// </summary>
		IBaseSpaceClient _legacyClient;

		/// <summary>
		/// Private storage for options
		/// </summary>
		ElevatorOptions _elevatorOptions;

		string _baseDownloadPath;

		uint _maxRetries;

		int _maxDegreesOfParallelism;

		const int MaxLimit = 1000;

		const int MaxLimitForFiles = 10000;

		Action<ElevatorFile[]> _fetchedFilesAction;

		// query progress event
		public event EventHandler<SearchQueryProgressEventArgs> SearchQueryProgressEvent;
		int v2FileCounter;
		object lockV2FileCounter = new object();
		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the ResourceManifestLogic class.
		/// </summary>
		public ResourceManifestLogic()
		{}

		/// <summary>
		/// Initializes a new instance of the ResourceManifestLogic class.
		/// </summary>
		/// <param name="v2Client">V2 API Client</param>
		/// <param name="client">SDK Client</param>
		/// <param name="options">Options</param>
		/// <param name="baseDownloadPath">Base Download Path</param>
		/// <param name="maxRetries">Maximum number of retries performed per file</param>
		public ResourceManifestLogic(JsonWebClient v2Client, IBaseSpaceClient client, ElevatorOptions options, string baseDownloadPath, uint maxRetries = 5, int maxDegreesOfParallelism = 8)
		{
			this.Initialize(v2Client, client, options, baseDownloadPath, maxRetries, maxDegreesOfParallelism);
		}

		#endregion

		public void Initialize(JsonWebClient v2Client, IBaseSpaceClient client, ElevatorOptions options, string baseDownloadPath, uint maxRetries = 5, int maxDegreesOfParallelism = 8)
		{
			_v2Client = v2Client;
			_legacyClient = client;
			_elevatorOptions = options;
			_baseDownloadPath = baseDownloadPath;
			_maxRetries = maxRetries;
			_maxDegreesOfParallelism = maxDegreesOfParallelism;
		}
		#region Methods

		/// <summary>
		/// Get all the Elevator Project : All files in the Resource Manifest grouped by RunId/ProjectId
		/// </summary>
		/// <returns>an enumerable of ElevatorProject, grouped by type (Run or Project) and Id</returns>
		public IEnumerable<ElevatorProject> GetElevatorFileContainersFromResourceManifest()
		{
			// reset counter
			this.v2FileCounter = 0;

			// Filled from several Parallel.ForEach workers at once, so a concurrent queue is
			// needed here; a plain List would lose or corrupt entries.
			var allElevatorFiles = new ConcurrentQueue<ElevatorFile>();

			Action<ElevatorFile[]> fetchedFilesAction = elevatorFiles =>
			{
				foreach (var f in elevatorFiles)
				{
					// add to queue
					allElevatorFiles.Enqueue(f);
				}

				// Count is read after enqueuing, so the progress reports cumulative files found,
				// not the size of this batch.
				var count = allElevatorFiles.Count;
				this.InvokeQueryProgressEvent(new SearchQueryProgressEventArgs(){TotalFiles = v2FileCounter, QueriedFiles = count, Phase = "Step 1 of 2", Completed = false});
			};

			this.GetFilesFromResourceManifest(fetchedFilesAction);

			// Files with a ProjectId but no RunId form Project containers; files with neither id
			// are in no container.
			var projectContainers = allElevatorFiles.Where(f => f.ProjectId != null && f.RunId == null)
				.GroupBy(f => f.ProjectName + "-" + f.ProjectId)
				.Select(g => new
				{
					Id = g.Key,
					ContainerType = ElevatorProjectType.Project,
					Files = g.ToArray()
				});

			// Run files are keyed by their run's id, so two runs under one project get a
			// container each.
			var runContainers = allElevatorFiles.Where(f => f.RunId != null)
				.GroupBy(f => f.ProjectName + "-" + f.RunId)
				.Select(g => new
				{
					Id = g.Key,
					ContainerType = ElevatorProjectType.Run,
					Files = g.ToArray()
				});

			var resultCount = allElevatorFiles.Count;
			this.InvokeQueryProgressEvent(new SearchQueryProgressEventArgs(){QueriedFiles = resultCount, TotalFiles = resultCount, Phase = "Step 2 of 2", Completed = true});

			// Union compares the anonymous objects by value, and each holds a distinct Files
			// array, so no containers are merged. The projection is lazy and builds new
			// ElevatorProject objects on each enumeration.
			return runContainers.Union(projectContainers)
				.Select(x => new ElevatorProject(x.Id, _baseDownloadPath, x.Files, x.ContainerType));
		}

		/// <summary>
		/// Get all files from the resource manifest.
		/// </summary>
		internal void GetFilesFromResourceManifest(Action<ElevatorFile[]> fetchedFilesAction)
		{
			_fetchedFilesAction = fetchedFilesAction;
			CollectFilesFromManifest(_elevatorOptions.ResourceManifestApiUri.ToString());
		}

		private void InvokeQueryProgressEvent(SearchQueryProgressEventArgs e)
		{
			this.SearchQueryProgressEvent?.Invoke(this, e);
		}
		
		V2ResourceManifest GetResourceManifest(string hrefResourceManifest, int? offset = null, int? limit = null)
		{
			return CallApiWithRetry<V2ResourceManifest>(hrefResourceManifest, limit, offset);
		}

		void GetFiles(V2ResourceManifestCompact parentManifest)
		{
			// get first page
			var href = parentManifest.HrefFiles.ToString();
			// A one-item probe gives only Paging.TotalCount; a null list (a 404 or 410 swallowed in
			// CallApiWithRetry) or a null count is read as zero, and the method returns early.
			var totalFiles = CallApiWithRetry<V2FilesList>(href, 1)?.Paging?.TotalCount ?? 0;
			if (totalFiles == 0)
				return;
			lock (lockV2FileCounter)
			{
				v2FileCounter += totalFiles;
			}

			// Ceiling division, e.g. 25000 files at 10000 per page gives 2 + 1 = 3 pages, at
			// offsets 0, 10000 and 20000.
			var numBatches = totalFiles / MaxLimitForFiles + (totalFiles % MaxLimitForFiles > 0 ? 1 : 0);
			foreach (var page in Enumerable.Range(0, numBatches))
			{
				var offset = page * MaxLimitForFiles;
				var elevatorFiles = (CallApiWithRetry<V2FilesList>(href, MaxLimitForFiles, offset)?.Items ?? new List<V1pre3FileCompact>())
					.Select(x =>
					{
						ElevatorFile file = new ElevatorDatasetFile(_legacyClient, x, _baseDownloadPath);
						SetParents(parentManifest, file);
						return file;
					}).ToArray();
				// Runs on the Parallel.ForEach worker thread that called GetFiles, so the callback
				// must tolerate concurrent calls.
				_fetchedFilesAction.Invoke(elevatorFiles);
			}
		}

		void CollectFilesFromManifest(string hrefResourceManifest)
		{
			// Iterative depth-first walk, so deeply nested manifests cannot overflow the call
			// stack. Stack<T> is not thread-safe, so pushes from parallel workers are locked.
			Stack<string> hrefManifests = new Stack<string>();
			hrefManifests.Push(hrefResourceManifest);
			// Any() reads the stack without the lock; this is sound only because the ForEach
			// finishes before the next check.
			while (hrefManifests.Any())
			{
				var href = hrefManifests.Pop();
				// Reads offset 0 with limit 1, only to learn the total item count before paging.
				var manifest = GetResourceManifest(href,0,1);
				if (manifest == null)
					continue;
				// A null manifest or a zero or missing count (for example a 404 or 410 swallowed
				// in CallApiWithRetry) skips this href.
				var totalItems = manifest.Paging?.TotalCount ?? 0;
				if (totalItems == 0)
					continue;
				// Ceiling division, e.g. 2500 items at 1000 per page gives 3 pages.
				var numBatches = totalItems / MaxLimit + (totalItems % MaxLimit > 0 ? 1 : 0);

				foreach (var page in Enumerable.Range(0, numBatches))
				{
					var offset = page * MaxLimit;
					var parentManifest = GetResourceManifest(href, offset, MaxLimit);
					if (parentManifest == null)
						continue;
					// Items are processed 20 at a time, separate from _maxDegreesOfParallelism;
					// each item may fetch its files and queue a child manifest.
					Parallel.ForEach(parentManifest.Items
						, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 20 }
						, item => {
							// copy the run from parent
							item.Run = parentManifest.Run;
							if (item.HrefFiles != null)
							{
								GetFiles(item);
							}
							if (item.HrefResourceManifest != null)
							{
								lock (hrefManifests)
								{
									hrefManifests.Push(item.HrefResourceManifest.ToString());
								}
							}
						}
					);
				}	
			}
		}

		void SetParents(V2ResourceManifestCompact manifest, ElevatorFile file)
		{
			file.SetDataset(manifest.Dataset);
			file.SetAppSession(manifest.Dataset?.AppSession);
			file.SetProject(manifest.Dataset?.Project);
			file.SetRun(manifest.Run);
		}

		TReturn CallApiWithRetry<TReturn>(string uri, int? limit = null, int? offset = null)
		{
			// add the paging query string if necessary
			if (limit != null)
			{
				// Appends with "&", so the uri must already contain a query string or the paging
				// parameters will be malformed.
				uri += $"&limit={limit}";
			}

			if (offset != null)
			{
				uri += $"&offset={offset}";
			}
			
			TReturn response = default(TReturn);

			try
			{
				response = _v2Client.Send<TReturn>(uri, HttpMethods.Get, new RequestOptions(6u) { RetryAttempts = _maxRetries });
			}
			catch (Ralnedex.BaseSpace.SDK.BaseSpaceException ex)
			{
				Log.Error("Api error for uri[" + uri + "] with error code[" + ex.ErrorCode + "]");

				// Certain errors usually lead to empty lists
				if (ex.ErrorCode == "404" || //Not Found
					ex.ErrorCode == "410") //Gone
				{
					//do nothing
				}
				else
				{
					// Anything else fails
					throw ex;
				}
			}
			return response;
		}
		#endregion
	}

	#region Event Args

	public class SearchQueryProgressEventArgs : EventArgs
	{
		public int? TotalFiles { get; set; } = null;

		public int QueriedFiles { get; set; } = 0;

		public string Phase { get; set; } = null;

		public bool Completed { get; set; } = false;

		public string ProgressText
		{
			get
			{
				// Without a known total, any found files read as 100% so the display does not
				// stall at zero.
				if (TotalFiles != null && TotalFiles > 0)
				{
					return $"{Phase}: Processing {QueriedFiles} of {TotalFiles} files";
				}
				else if (QueriedFiles > 0)
				{
					return $"Found {QueriedFiles} files so far, continuing to load files, please wait...";
				}
				else
				{
					return "Please wait...";
				}
			}
		}

		public int Progress
		{
			get
			{
				if (TotalFiles != null && TotalFiles > 0)
				{
					// Scaled in double before the cast, e.g. 37 of 120 gives 30.83, shown as 30.
					return (int) (100.0 * QueriedFiles / TotalFiles.Value) ;
				}
				else if (QueriedFiles > 0)
				{
					return 100;
				}
				else
				{
					return 0;
				}
			}
		}

		public bool Abort { get; set; }
	}

	public class SearchQueryPromptEventArgs : EventArgs
	{
		public bool DoWeProceed { get; set; }
	}
	#endregion
}
