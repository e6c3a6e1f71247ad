/*
 * Runs a BaseSpace search in two phases: GetSearchResults pages through the hits into one
 * deduplicated list, then ExecuteSearch wraps each hit as a sample or app-result file and groups
 * the non-orphan files by project. Progress goes out through SearchQueryProgressEvent, tagged
 * "Step 1 of 2" while paging and "Step 2 of 2" while grouping, and ends with a Completed event.
 * CanIContinueWithSearch is shared state checked between pages and between files, so setting it
 * false stops work early. Until Initialize or a caller sets it back to true, later searches return
 * an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralnedex.BaseSpace.SDK;
using Ralnedex.BaseSpace.SDK.ServiceModels;
using Ralnedex.BaseSpace.SDK.Types;

namespace Ralnedex.SpaceElevator.Domain
{
    public class SearchExecuter : ISearchExecuter
    {
        #region Constructors

        public SearchExecuter()
        {
            Initialize();
        }

        #region Implementation of ISearchExecuter

        public bool IsASearchGoingOn { get; private set; }

        /// <summary>
        /// Public setter so code outside the search can act as the cancel signal.
        /// </summary>
        public bool CanIContinueWithSearch { get; set; }

        public void Initialize()
        {
            IsASearchGoingOn = false;
            CanIContinueWithSearch = true;
        }

        public Dictionary<string, List<ElevatorFile>> ExecuteSearch(IBaseSpaceClient client, SearchRequest searchRequest)
        {
            var groupedByProjectIdFile = new Dictionary<string, List<ElevatorFile>>();
            // Already cancelled: no events are raised and an empty dictionary is returned.
            if (CanIContinueWithSearch)
            {
                IsASearchGoingOn = true;
                Log.Debug("Entering ExecuteSearch");
                // Starts empty so the finally block can read files.Count even when
                // GetSearchResults throws, in which case the completion event reports 0 of 0.
                var files = new List<SearchResult>();
                try
                {
                    files = GetSearchResults(client, searchRequest);
                    if (CanIContinueWithSearch)
                    {
                        Log.DebugFormat("ExecuteSearch Found {0} files", files.Count);

                        for (var i = 0; i < files.Count && CanIContinueWithSearch; i++)
                        {
                            var searchResult = files[i];
                            // Reports at every hundredth file; 250 files give events at 0, 100 and
                            // 200, then the final Completed event with 250.
                            if (i % 100 == 0)
                            {
                                InvokeQueryProgressEvent(new SearchQueryProgressEventArgs
                                {
                                    QueriedFiles = i,
                                    TotalFiles = files.Count,
                                    Phase = "Step 2 of 2"
                                });
                            }
                            // A result with no SampleFile is treated as an app-result file.
                            ElevatorFile file = null == searchResult.SampleFile
                                                    ? (ElevatorFile) new ElevatorAppResultFile(client, searchResult.AppResultFile, "NotSet")
                                                    : new ElevatorSampleFile(client, searchResult.SampleFile, "NotSet");

                            if (!file.IsOrphan)
                            {
                                // The key joins name and id, so a project "Alpha" with id 12
                                // becomes "Alpha-12".
                                var key = string.Format("{0}-{1}", file.ProjectName, file.ProjectId);
                                List<ElevatorFile> projectFiles;
                                if (!groupedByProjectIdFile.TryGetValue(key, out projectFiles))
                                {
                                    projectFiles = new List<ElevatorFile>();
                                    groupedByProjectIdFile[key] = projectFiles;
                                }
                                projectFiles.Add(file);
                            }
                            else
                            {
                                // Orphan files are logged and left out of the grouping.
                                Log.ErrorFormat("Search found an orphan file [{0}]{1}", file.Id, file.Name);
                            }
                        }
                    }
                    else
                    {
                        Log.Debug("Getting out from middle of ExecuteSearch because of user cancel");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                    // Rethrowing keeps the stack trace; the finally block still sends the
                    // completion event and clears IsASearchGoingOn.
                    throw;
                }
                finally
                {
                    InvokeQueryProgressEvent(new SearchQueryProgressEventArgs
                    {
                        QueriedFiles = files.Count,
                        TotalFiles = files.Count,
                        Phase = "Step 2 of 2",
                        Completed = true
                    });
                    IsASearchGoingOn = false;
                    Log.Debug("Exiting ExecuteSearch ");
                }
            }
            // A cancel during grouping throws away the partial groups and returns an empty
            // dictionary.
            return CanIContinueWithSearch ? groupedByProjectIdFile : new Dictionary<string, List<ElevatorFile>>();
        }

        public List<SearchResult> GetSearchResults(IBaseSpaceClient client, SearchRequest searchRequest)
        {
            var result = new List<SearchResult>();
            // A one-item probe at offset 0 reads only TotalCount, with a missing count taken as 0;
            // using a new request leaves the caller's request untouched by the probe.
            var currentVisibleFiles = client.Search(new SearchRequest(searchRequest.Query, searchRequest.Scope, 0, 1, null, null)).Response.TotalCount.GetValueOrDefault();

            int counter = 0;
            do
            {
                //keep these stupid api calls in for loop to get the search object to re-execute
                searchRequest.Offset = counter;
                Log.DebugFormat("Fetching records {0} to {1} of {2}.", searchRequest.Offset, searchRequest.Offset + searchRequest.Limit, currentVisibleFiles);
                var pageItems = client.Search(searchRequest).Response.Items;
                result.AddRange(pageItems);
                InvokeQueryProgressEvent(new SearchQueryProgressEventArgs
                {
                    QueriedFiles = counter,
                    TotalFiles = currentVisibleFiles,
                    Phase = "Step 1 of 2",
                    Completed = false
                });

                // Advances by the items actually returned, not by Limit, so a short page does not
                // skip records.
                counter += pageItems.Count();
                // An empty page ends the paging: files removed after the probe would otherwise
                // keep the total above the counter for ever.
                if (!pageItems.Any())
                {
                    break;
                }
            } while (currentVisibleFiles > counter && CanIContinueWithSearch);

            // Even with a total of 0 the loop fetched one page; duplicates are removed using
            // SearchResult's own equality.
            return result.Distinct().ToList();
        }

        public event EventHandler<SearchQueryProgressEventArgs> SearchQueryProgressEvent;

        protected virtual void InvokeQueryProgressEvent(SearchQueryProgressEventArgs e)
        {
            // The local copy keeps a subscriber removed between the null check and the call from
            // causing a null invocation.
            var handler = SearchQueryProgressEvent;
            if (null != handler)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Only raises an event flagged Abort; it leaves both flags unchanged, so stopping depends
        /// on a subscriber.
        /// </summary>
        public void Abort()
        {
            InvokeQueryProgressEvent(new SearchQueryProgressEventArgs
                                                                {
                                                                    Abort = true
                                                                });
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// One logger shared by every instance.
        /// </summary>
        public static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof (SearchExecuter));

        #endregion

        #endregion
    }
}
