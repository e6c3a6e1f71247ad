/*
 * Declares the two ways ElevatorEntityManager finds a link's files: a query search and a
 * resource-manifest walk. Each reports progress by event, and the manager calls Initialize before
 * asking for the manifest's projects.
 */
namespace Ralnedex.SpaceElevator.Domain
{
    using System;
    using System.Collections.Generic;
    using Ralnedex.BaseSpace.SDK;
    using Ralnedex.BaseSpace.SDK.ServiceModels;

    public interface ISearchExecuter
    {
        bool IsASearchGoingOn { get; }

        /// <summary>
        /// ElevatorEntityManager sets this to false just before Abort when a new link replaces the
        /// running search.
        /// </summary>
        bool CanIContinueWithSearch { get; set; }

        Dictionary<string, List<ElevatorFile>> ExecuteSearch(IBaseSpaceClient client, SearchRequest searchRequest);

        void Abort();

        event EventHandler<SearchQueryProgressEventArgs> SearchQueryProgressEvent;
    }

    public interface IResourceManifestLogic
    {
        void Initialize(JsonWebClient v2Client, IBaseSpaceClient client, ElevatorOptions options, string baseDownloadPath, uint maxRetries = 5, int maxDegreesOfParallelism = 8);

        IEnumerable<ElevatorProject> GetElevatorFileContainersFromResourceManifest();

        event EventHandler<SearchQueryProgressEventArgs> SearchQueryProgressEvent;
    }
}
