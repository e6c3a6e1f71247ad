/*
 * Checks the client's domain layer against the API fixture. Each test lays out files, builds an
 * ElevatorEntityManager, turns a launch link into options with ReadLink, and lists projects with
 * FindProjects. Some tests then run PrepareDownloads and StartDownloads and wait for them to
 * settle. Results are checked on disk and through the manager's events: error messages, search
 * progress, disk space and overwrite prompts, and the question asked when a new link arrives
 * during a search. Static settings such as ElevatorOptions.TrustedApiServer and
 * ElevatorEntityManager.MaxChunkSize persist from test to test; the assembly turns off parallel
 * test runs, so tests never overlap while changing them.
 */
namespace SpaceElevator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Ralnedex.SpaceElevator.Domain;
    using Xunit;

    /// <summary>
    /// The domain's jobs as the app joins them, through ElevatorEntityManager, against the API
    /// stand-in.
    /// </summary>
    public class DomainJobsTests
    {
        /// <summary>
        /// A link that ReadLink refuses gives null options, and the NotNull check fails here,
        /// before FindProjects is reached.
        /// </summary>
        private static List<ElevatorProject> Find(ApiFixture api, ElevatorEntityManager manager, string link)
        {
            var options = manager.ReadLink(link, "client", "secret");
            Assert.NotNull(options);
            return manager.FindProjects(options, api.Downloads);
        }

        /// <summary>
        /// PrepareDownloads must report true, meaning no disk space prompt stopped the downloads.
        /// The link must yield exactly one project, which both Single calls require.
        /// </summary>
        private static ElevatorProject DownloadOne(ApiFixture api, ElevatorEntityManager manager, string link)
        {
            var projects = Find(api, manager, link);
            Assert.True(manager.PrepareDownloads(projects));
            manager.StartDownloads(projects);
            ApiFixture.WaitUntilDone(projects.Single());
            return projects.Single();
        }

        [Fact]
        public void CodeIsExchangedForTheTokenOnceThenTheLinkHasExpired()
        {
            using (var api = new ApiFixture("code-1"))
            {
                var manager = new ElevatorEntityManager();
                var errors = new List<string>();
                manager.ErrorMessagePrompt += (s, e) => errors.Add(e.ErrorMessage);
                string link = api.Link("code=code-1&query=x", withToken: false);

                // With the default server as the trusted one, a code link naming the fixture's
                // server is refused: ReadLink returns null and raises exactly one error.
                ElevatorOptions.TrustedApiServer = ElevatorOptions.DefaultApiServer;
                Assert.Null(manager.ReadLink(link, "client", "secret"));
                Assert.Contains("is not the trusted API server", errors.Single());

                ElevatorOptions.TrustedApiServer = api.Server.BaseUrl;
                // The first read exchanges code-1 for the fixture's token; the second read of the
                // same code gets null and the expired message.
                Assert.Equal(ApiFixture.Token, manager.ReadLink(link, "client", "secret").Token);
                Assert.Null(manager.ReadLink(link, "client", "secret"));
                Assert.Contains("one-time-use-only and has now expired", errors.Last());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedManifestWalkOrSearchRaisesItsErrorAndEndsTheProgress(bool search)
        {
            using (var api = new ApiFixture())
            {
                api.Add("projects/P-5/samples/S-6/a.fastq", "a");
                var manager = new ElevatorEntityManager();
                var errors = new List<string>();
                manager.ErrorMessagePrompt += (s, e) => errors.Add(e.ErrorMessage);
                string link = search ? api.Link("query=fastq") : api.ManifestLink("projects=5");
                // With the wrong token the server answers 401. Both the manifest walk and the
                // search must then raise exactly that one error, return no projects and send a
                // progress event with Abort set.
                var options = manager.ReadLink(link.Replace(ApiFixture.Token, "wrong"), "client", "secret");
                bool aborted = false;
                manager.SearchExecuter.SearchQueryProgressEvent += (s, e) => aborted |= e.Abort;

                Assert.Empty(manager.FindProjects(options, api.Downloads));
                Assert.Contains("401", errors.Single());
                Assert.True(aborted);
            }
        }

        [Fact]
        public void ManifestWalkOverSeveralPagesGivesProjectsAndRuns()
        {
            using (var api = new ApiFixture())
            {
                // Each of the 1001 datasets holds one file, so the single project must end with
                // 1001 files however the walk pages through them.
                for (int i = 0; i < 1001; i++)
                {
                    api.Add(string.Format("projects/Proj-11/datasets/DS{0}-{0}/r.txt", i), "d" + i);
                }
                // The run folder "Run A-22" gives run id 22. Its two files sit in different
                // subfolders, and both must be listed.
                api.Add("runs/Run A-22/Data/a.bcl", "run file");
                api.Add("runs/Run A-22/Logs/b.log", "run log");

                var projects = Find(api, new ElevatorEntityManager(), api.ManifestLink("projects=11&runs=22"));

                var project = projects.Single(p => p.ElevatorFileContainerType == ElevatorProjectType.Project);
                Assert.Equal("Proj-11", project.Name);
                Assert.Equal(1001, project.Files.Count);
                Assert.Equal(Path.Combine(api.Downloads, "Proj-11"), project.Path);
                var run = projects.Single(p => p.ElevatorFileContainerType == ElevatorProjectType.Run);
                Assert.Equal("22", run.Id);
                Assert.Equal(new[] { "a.bcl", "b.log" }, run.Files.Select(f => f.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void ManifestItemWhoseFilesAreGoneIsSkipped()
        {
            using (var api = new ApiFixture())
            {
                api.Add("projects/P-5/datasets/D-6/a.txt", "stays");
                // The service's manifest still lists dataset 7, which it no longer has.
                string manifest = "{\"Items\":[{\"HrefFiles\":\"" + api.Server.BaseUrl + "v2/datasets/7/files?recursive=true\"},"
                    + "{\"Dataset\":{\"Id\":\"6\",\"Project\":{\"Id\":\"5\",\"Name\":\"P\"}},\"HrefFiles\":\"" + api.Server.BaseUrl + "v2/datasets/6/files?recursive=true\"}],"
                    + "\"Paging\":{\"TotalCount\":2}}";
                string manifestUrl = "http://127.0.0.1:" + BaseSpaceApi.ApiServer.FreeLoopbackPort() + "/";
                // This listener answers every request with the same manifest body; only the
                // manifest address points here, while the file lists and files still come from the
                // fixture.
                using (var listener = new System.Net.HttpListener())
                {
                    listener.Prefixes.Add(manifestUrl);
                    listener.Start();
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        while (listener.IsListening)
                        {
                            var context = listener.GetContext();
                            byte[] body = System.Text.Encoding.UTF8.GetBytes(manifest);
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    });

                    var projects = Find(api, new ElevatorEntityManager(), api.Link("resourceManifestUri=" + Uri.EscapeDataString(manifestUrl + "manifest?x=1")));

                    Assert.Equal("a.txt", projects.Single().Files.Single().Name);
                }
            }
        }

        [Fact]
        public void SearchGroupsSampleAndAppResultFilesByProject()
        {
            using (var api = new ApiFixture())
            {
                api.Add("projects/Alpha-1/samples/S1-100/s1_R1.fastq", "reads");
                api.Add("projects/Alpha-1/appresults/Align-200/out.bam", "bam");
                api.Add("projects/Beta-2/samples/S2-300/s2_R1.fastq", "other");

                // The query "alpha" matches only the Alpha-1 project. Its sample file must come
                // back as an ElevatorSampleFile and its app result file as a plain file.
                var projects = Find(api, new ElevatorEntityManager(), api.Link("query=alpha"));

                var project = projects.Single();
                Assert.Equal("Alpha-1", project.Name);
                Assert.Contains(project.Files, f => f is ElevatorSampleFile);
                Assert.Contains(project.Files, f => f.Name == "out.bam" && !(f is ElevatorSampleFile));

                // Files removed on the service while the search pages end it with those found.
                var manager = new ElevatorEntityManager();
                // limit=1 is passed with the query. On each progress event the Beta-2 folder is
                // deleted if it still exists, so Beta-2's file is gone by the time the search
                // could reach it.
                var options = manager.ReadLink(api.Link("query=fastq&limit=1"), "client", "secret");
                string beta = Path.Combine(api.Data, "projects", "Beta-2");
                manager.SearchExecuter.SearchQueryProgressEvent += (s, e) => { if (Directory.Exists(beta)) Directory.Delete(beta, true); };
                // The search runs on a task with a 20 s limit, so a search that never ends fails
                // the test instead of hanging it.
                var search = System.Threading.Tasks.Task.Run(() => manager.FindProjects(options, api.Downloads));
                Assert.True(search.Wait(TimeSpan.FromSeconds(20)), "the search did not end");
                Assert.Equal("s1_R1.fastq", search.Result.Single().Files.Single().Name);
            }
        }

        [Fact]
        public void ProjectDownloadsEachFileToItsPathAndFinishes()
        {
            using (var api = new ApiFixture())
            {
                api.Add("projects/P-5/datasets/D-6/a.txt", "first file");
                api.Add("projects/P-5/datasets/D-6/sub/b.txt", new string('b', 3000));
                // With a chunk size of 1024, the 3000-byte b.txt would take three chunks of 1024,
                // 1024 and 952 bytes.
                ElevatorEntityManager.MaxChunkSize = 1024;

                var project = DownloadOne(api, new ElevatorEntityManager(), api.ManifestLink("projects=5"));

                Assert.Equal(TransferState.Finished, project.TransferState);
                Assert.Equal("first file", File.ReadAllText(Path.Combine(api.Downloads, "P-5", "D-6", "a.txt")));
                Assert.Equal(new string('b', 3000), File.ReadAllText(Path.Combine(api.Downloads, "P-5", "D-6", "sub", "b.txt")));
                // The file is compared whole, and no *.temp file may be left anywhere under the
                // downloads.
                Assert.Empty(Directory.GetFiles(api.Downloads, "*.temp", SearchOption.AllDirectories));
                Assert.Equal(100, project.Progress);
            }
        }

        [Fact]
        public void CanceledProjectIsCanceledAndARetryFinishesIt()
        {
            using (var api = new ApiFixture())
            {
                // 256 << 10 is 262144 bytes, that is 256 chunks of 1024, so there is time to
                // cancel while the download is running.
                api.Add("projects/P-5/datasets/D-6/big.bin", new string('x', 256 << 10));
                api.Add("projects/P-5/datasets/D-6/small.txt", "small");
                ElevatorEntityManager.MaxChunkSize = 1024;
                var manager = new ElevatorEntityManager();
                var project = Find(api, manager, api.ManifestLink("projects=5")).Single();
                manager.StartDownloads(new[] { project });
                ApiFixture.WaitFor(() => project.BytesDownloaded > 0);

                project.Cancel();
                ApiFixture.WaitFor(() => project.Files.All(f => f.TransferState == TransferState.Canceled));
                Assert.Equal(TransferState.Canceled, project.TransferState);
                // A person's retry comes after the canceled chunk has ended.
                System.Threading.Thread.Sleep(500);

                // The retry must rebuild the complete 262144-byte file, not keep only the part
                // that arrived before the cancel.
                project.RetryDownload();
                project.Download();
                ApiFixture.WaitUntilDone(project);
                Assert.Equal(TransferState.Finished, project.TransferState);
                Assert.Equal(256 << 10, new FileInfo(Path.Combine(api.Downloads, "P-5", "D-6", "big.bin")).Length);
            }
        }

        [Fact]
        public void FileWhoseContentFailsIsFailedAndTheProjectFailsAfterTheOthers()
        {
            using (var api = new ApiFixture())
            {
                string gone = api.Add("projects/P-5/datasets/D-6/a.txt", "will be removed");
                api.Add("projects/P-5/datasets/D-6/b.txt", "stays");
                var manager = new ElevatorEntityManager();
                var project = Find(api, manager, api.ManifestLink("projects=5")).Single();
                // a.txt is deleted after FindProjects has listed it, so only its content request
                // fails. b.txt must still finish, and the project then reads Failed.
                File.Delete(gone);

                manager.StartDownloads(new[] { project });
                ApiFixture.WaitUntilDone(project);

                var failed = project.Files.Single(f => f.Name == "a.txt");
                Assert.Equal(TransferState.Failed, failed.TransferState);
                Assert.Equal("Download Failed", failed.DownloadDetails);
                Assert.Equal(TransferState.Finished, project.Files.Single(f => f.Name == "b.txt").TransferState);
                Assert.Equal(TransferState.Failed, project.TransferState);
            }
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 40)]
        public void NewLinkDuringASearchAsksAndAYesStopsTheSearch(bool proceed, int filesFound)
        {
            using (var api = new ApiFixture())
            {
                // 40 samples, one file each, with limit=1 passed in the link, keep the search
                // going long enough to ask during it.
                for (int i = 0; i < 40; i++)
                {
                    api.Add(string.Format("projects/P-1/samples/S{0}-{0}/many.fastq", i), "m");
                }
                var manager = new ElevatorEntityManager();
                manager.SearchQueryPrompt += (s, e) => e.DoWeProceed = proceed;
                bool aborted = false;
                var options = manager.ReadLink(api.Link("query=many&limit=1"), "client", "secret");
                manager.SearchExecuter.SearchQueryProgressEvent += (s, e) => aborted |= e.Abort;
                var search = System.Threading.Tasks.Task.Run(() => manager.FindProjects(options, api.Downloads));
                // The question is asked only once the search is running, so MayHandleNewLink has a
                // search to weigh.
                ApiFixture.WaitFor(() => manager.SearchExecuter.IsASearchGoingOn);

                // A yes returns true and aborts the search, which then yields 0 files. A no
                // returns false and lets the search find all 40.
                Assert.Equal(proceed, manager.MayHandleNewLink());

                Assert.Equal(filesFound, search.Result.Sum(p => p.Files.Count));
                Assert.Equal(proceed, aborted);
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void TooLittleDiskSpaceIsAskedAbout(bool cancel, bool prepared)
        {
            using (var api = new ApiFixture())
            {
                string huge = api.Add("projects/P-5/datasets/D-6/huge.bin", string.Empty);
                using (var file = File.OpenWrite(huge))
                {
                    // 10L << 40 is 10995116277760 bytes. The file is only resized, not written,
                    // and the prompt must show it as "10.00 TB".
                    file.SetLength(10L << 40);
                }
                var manager = new ElevatorEntityManager();
                NoDiskSpaceMessageEventArgs asked = null;
                manager.NoDiskSpaceMessage += (s, e) => { asked = e; e.CancelDownloads = cancel; };

                // Setting CancelDownloads to true makes PrepareDownloads return false; leaving it
                // false lets preparation succeed despite the prompt.
                Assert.Equal(prepared, manager.PrepareDownloads(Find(api, manager, api.ManifestLink("projects=5"))));
                Assert.Equal("10.00 TB", asked.RequiredSize);
                Assert.EndsWith("B", asked.AvailableSize);
            }
        }

        [Theory]
        [InlineData(false, "old")]
        [InlineData(true, "new")]
        public void ExistingFilesRaiseTheOverwritePromptAndItsAnswerIsKept(bool overwrite, string expected)
        {
            using (var api = new ApiFixture())
            {
                api.Add("projects/P-5/datasets/D-6/a.txt", "new");
                api.Add("projects/P-5/datasets/D-6/b.txt", "other");
                string existing = Path.Combine(api.Downloads, "P-5", "D-6", "a.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(existing));
                // One of the two files already exists, so the prompt must report 1 existing file
                // out of 2. The answer decides whether "old" survives, while b.txt is downloaded
                // either way.
                File.WriteAllText(existing, "old");
                var manager = new ElevatorEntityManager();
                BulkFileOverwritePromptEventArgs asked = null;
                manager.BulkFileOverwritePrompt += (s, e) => { asked = e; e.Overwrite = overwrite; };

                var project = DownloadOne(api, manager, api.ManifestLink("projects=5"));

                Assert.Equal(1, asked.ExistingFileCount);
                Assert.Equal(2, asked.TotalFileCount);
                Assert.Equal(expected, File.ReadAllText(existing));
                Assert.Equal("other", File.ReadAllText(Path.Combine(api.Downloads, "P-5", "D-6", "b.txt")));
            }
        }
    }
}
