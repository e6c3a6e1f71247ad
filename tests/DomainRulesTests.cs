/*
 * Checks domain rules that the tests can exercise without a server. The checks cover launch links
 * parsed into options, shortening of download paths, refusal of paths that leave the download
 * folder, transfer-state guards, project size, the averaging buffer, search progress text,
 * property-change names and size formatting. The client that some tests build points at a local
 * address and is only passed into constructors.
 */
namespace SpaceElevator.Tests
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using Ralnedex.BaseSpace.SDK;
    using Ralnedex.BaseSpace.SDK.Types;
    using Ralnedex.SpaceElevator.Domain;
    using Xunit;

    /// <summary>
    /// The rules the jobs rest on, that need no server.
    /// </summary>
    public class DomainRulesTests
    {
        /// <summary>
        /// Appended to most links so the api part is present and each row can fail on a different
        /// rule.
        /// </summary>
        private const string Api = "api=http://127.0.0.1:9/";

        /// <summary>
        /// The rows cover a space in place of the '?', a missing token, a missing api, and a minVer
        /// of 99.0 that the running version is expected to fall below.
        /// </summary>
        [Theory]
        [InlineData("spaceelevator://start token=t&" + Api, "The ? was not found")]
        [InlineData("spaceelevator://start?" + Api, "Could not interpret Api or Token.")]
        [InlineData("spaceelevator://start?token=t", "Could not interpret Api or Token.")]
        [InlineData("spaceelevator://start?token=t&minVer=99.0&" + Api, "is outdated, please update it to at least v99.0")]
        public void ElevatorOptionsRefusesABadLinkWithItsMessage(string link, string message)
        {
            // ThrowsAny leaves the exception type open, so only the message text is pinned down.
            var exception = Assert.ThrowsAny<Exception>(() => new ElevatorOptions(link, "id", "secret"));
            Assert.Contains(message, exception.Message);
        }

        /// <summary>
        /// Without paging, or with values that are not numbers, the limit falls back to 1000 and
        /// the offset stays null; numeric values are read as given.
        /// </summary>
        [Theory]
        [InlineData("", 1000, null)]
        [InlineData("&limit=abc&offset=x", 1000, null)]
        [InlineData("&limit=50&offset=10", 50, 10)]
        public void ElevatorOptionsReadsTheQueryWithLimitDefaultingTo1000(string paging, int limit, int? offset)
        {
            // minVer=1.0 gets past the version check, and a%20b must come back URL-decoded as "a
            // b".
            var options = new ElevatorOptions("spaceelevator://start?token=t&minVer=1.0&" + Api + "&query=a%20b" + paging, "id", "secret");

            Assert.Equal("t", options.Token);
            Assert.Equal("a b", options.SearchRequest.Query);
            Assert.Equal(limit, options.SearchRequest.Limit);
            Assert.Equal(offset, options.SearchRequest.Offset);
        }

        [Fact]
        public void LongNameIdPathsAreTruncatedAndRefusedWhenStillTooLong()
        {
            // Both names are over 200 characters, which forces each folder to be shortened.
            var pairs = new List<Tuple<string, string>> { Tuple.Create("Project" + new string('p', 200), "1"), Tuple.Create("Sample" + new string('s', 200), "2") };

            string path = ShortenFilePathStringForWindows.MakePathWithinWindowsPathLimits(pairs, "/dl", "f.txt");
            // Each folder name is cut to its first six characters, then joined to its id with a
            // dash: "Project…" becomes "Projec-1".
            Assert.Equal(string.Join("/", "/dl", "Projec-1", "Sample-2", "f.txt"), path);
            // A 300-character file name still breaks the limit after the folders are shortened, so
            // the path is refused rather than returned too long.
            Assert.Throws<ArgumentException>(() => ShortenFilePathStringForWindows.MakePathWithinWindowsPathLimits(pairs, "/dl", new string('f', 300)));
        }

        [Fact]
        public void LongPathsAreShortenedStageByStage()
        {
            // Two folder names of about 155 characters each, so the full path is over the limit.
            string relative = string.Join("/", "Proj-1", "Run" + new string('r', 150) + "-2", "Res" + new string('x', 150) + "-3", "f.txt");
            string full = Path.Combine("/dl", relative);

            // First stage: only the last long folder is reduced to its id ("3"), which is enough
            // to fit, so "Run…-2" is kept whole.
            Assert.Equal(string.Join("/", "/dl", "Proj-1", "Run" + new string('r', 150) + "-2", "3", "f.txt"),
                ShortenFilePathStringForWindows.MakePathWithinWindowsPathLimits(full, "/dl", relative, "99"));
            // Inserting a 260-character folder means no folder-only shortening can fit.
            string deeper = relative.Replace("f.txt", new string('d', 260) + "/f.txt");
            // Final stage: every folder becomes its id and the file becomes the given id "99" with
            // its .txt extension kept; the long folder is dropped.
            Assert.Equal(string.Join("/", "/dl", "1", "2", "3", "99.txt"),
                ShortenFilePathStringForWindows.MakePathWithinWindowsPathLimits(Path.Combine("/dl", deeper), "/dl", deeper, "99"));
            // A path already within limits comes back unchanged.
            Assert.Equal("/dl/short.txt", ShortenFilePathStringForWindows.MakePathWithinWindowsPathLimits("/dl/short.txt", "/dl", "short.txt", "99"));
        }

        /// <summary>
        /// A climb to the parent, a climb that nets above the root, and an absolute path.
        /// </summary>
        [Theory]
        [InlineData("../outside.txt")]
        [InlineData("a/../../outside.txt")]
        [InlineData("/etc/passwd")]
        public void PathsThatLeaveTheDownloadFolderAreRefused(string relative)
        {
            Assert.Throws<ArgumentException>(() => ShortenFilePathStringForWindows.FormatPath(new List<Tuple<string, string>>(), "/dl", relative));
            // The dataset-file constructor applies the same refusal to the path it is given.
            Assert.Throws<ArgumentException>(() => new ElevatorDatasetFile(NewClient(), new V1pre3FileCompact { Id = "1", Name = "x", Path = relative }, "/dl"));
        }

        [Fact]
        public void EndStatesAreGuardedAgainstChanges()
        {
            var entity = new Entity();
            // Canceled is an end state: later Finished or Failed settings are ignored.
            entity.Cancel();
            entity.Set(TransferState.Finished);
            entity.Set(TransferState.Failed);
            Assert.Equal(TransferState.Canceled, entity.TransferState);

            // RetryDownload lifts the cancel, so Download succeeds once and a second call returns
            // false while it is already running.
            entity.RetryDownload();
            Assert.True(entity.Download());
            Assert.False(entity.Download());
            entity.Set(TransferState.Failed);
            // Failed is also an end state: Cancel and Finished leave it as it is, and Download
            // stays refused.
            entity.Cancel();
            entity.Set(TransferState.Finished);
            Assert.Equal(TransferState.Failed, entity.TransferState);
            Assert.False(entity.Download());

            // A finished entity ignores Cancel.
            var finished = new Entity();
            finished.Set(TransferState.Finished);
            finished.Cancel();
            Assert.Equal(TransferState.Finished, finished.TransferState);
        }

        [Fact]
        public void ProjectSizeLeavesCanceledFilesOut()
        {
            var client = NewClient();
            // Two files of 10 and 32 bytes, so the project size is 42.
            var files = new[] { 10, 32 }.Select(size => (ElevatorFile)new ElevatorDatasetFile(client,
                new V1pre3FileCompact { Id = "f" + size, Name = "f", Path = "P-1/f" + size, Size = size }, "/dl")).ToList();
            var project = new ElevatorProject("P-1", "/dl", files, ElevatorProjectType.Project);
            Assert.Equal(42, project.Size);

            // Canceling the project cancels its files, and canceled files drop out of Size, which
            // gives 0.
            project.Cancel();

            Assert.Equal(0, project.Size);
            Assert.Equal(TransferState.Canceled, project.TransferState);
            Assert.Equal(Path.Combine("/dl", "P-1"), project.Path);
            // Path still holds with no files, so it comes from the download folder and project
            // name.
            project.Files.Clear();
            Assert.Equal(Path.Combine("/dl", "P-1"), project.Path);
        }

        [Fact]
        public void DownloadAverageBufferAveragesItsLastValues()
        {
            // Holds the last three values; while empty it averages to 0.
            var buffer = new DownloadAverageBuffer(3);
            Assert.Equal(0, buffer.Average());
            foreach (var value in new double[] { 100, 1, 2, 3 })
            {
                buffer.Add(value);
            }
            // 100 is pushed out by the fourth value, leaving (1 + 2 + 3) / 3 = 2.
            Assert.Equal(2, buffer.Average());
        }

        /// <summary>
        /// Known total: 37 of 120 is 30.8%, truncated to 30. Unknown total: the "so far" text and
        /// 100. Zero of zero: "Please wait..." and 0.
        /// </summary>
        [Theory]
        [InlineData(120, 37, "Step 1 of 2: Processing 37 of 120 files", 30)]
        [InlineData(null, 5, "Found 5 files so far, continuing to load files, please wait...", 100)]
        [InlineData(0, 0, "Please wait...", 0)]
        public void SearchProgressTextAndPercent(int? total, int queried, string text, int percent)
        {
            var e = new SearchQueryProgressEventArgs { TotalFiles = total, QueriedFiles = queried, Phase = "Step 1 of 2" };
            Assert.Equal(text, e.ProgressText);
            Assert.Equal(percent, e.Progress);
        }

        [Fact]
        public void PropertyNoticesNameTheMember()
        {
            var names = new List<string>();
            var notifier = new Notifier();
            notifier.PropertyChanged += (s, e) => names.Add(e.PropertyName);

            notifier.RaiseAll();

            // A nested member expression is named by its dotted path, and a method call by the
            // method name.
            Assert.Equal(new[] { "Count", "Inner.Count", "ToString" }, names);
        }

        /// <summary>
        /// Sizes are divided by 1024 and shown with two decimals: 1536 / 1024 = 1.50 KB and 5242880
        /// / 1048576 = 5.00 MB; zero stays in bytes.
        /// </summary>
        [Theory]
        [InlineData(0, "0 B")]
        [InlineData(1536, "1.50 KB")]
        [InlineData(5242880, "5.00 MB")]
        public void SizesAreHumanReadable(long size, string text)
        {
            Assert.Equal(text, Utils.FileSizeToHumanReadableString(size));
        }

        /// <summary>
        /// Built only so constructors have a client; its local address is not meant to answer.
        /// </summary>
        private static BaseSpaceClient NewClient()
        {
            return new BaseSpaceClient(new BaseSpaceClientSettings { BaseSpaceApiUrl = "http://127.0.0.1:9/" }, null);
        }

        /// <summary>
        /// Minimal entity whose Set reaches the protected TransferState setter so tests can force
        /// any state.
        /// </summary>
        private class Entity : ElevatorEntityBase
        {
            public Entity() : base("/dl")
            {
            }

            public override string Id { get { return "1"; } }
            public override double Progress { get; protected set; }
            public override double BitRate { get; protected set; }
            public override long BytesDownloaded { get; protected set; }
            public override long Size { get { return 0; } }
            public override string Path { get { return "/dl"; } }
            public override string DownloadDetails { get { return string.Empty; } }

            public void Set(TransferState state)
            {
                TransferState = state;
            }
        }

        /// <summary>
        /// Raises notices for a plain property, a property on a nested object, and a method call.
        /// </summary>
        private class Notifier : NotifyPropertyChangedBase
        {
            public int Count { get; set; }

            public Notifier Inner { get; set; }

            public void RaiseAll()
            {
                OnPropertyChanged(() => Count);
                OnPropertyChanged(() => Inner.Count);
                OnPropertyChanged(() => ToString());
            }
        }
    }
}
