/*
 * Gives each test a fresh temporary root holding a data folder and a downloads folder, starts an
 * ApiServer over the data folder with the fixed token and any one-time codes passed in, and builds
 * launch links that point at that server's BaseUrl. Tests lay files out with Add, read links
 * through the client code, and then poll with WaitFor or WaitUntilDone until the downloads settle.
 * Dispose stops the server and deletes the whole root.
 */
namespace SpaceElevator.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using BaseSpaceApi;
    using Ralnedex.SpaceElevator.Domain;
    using Xunit;

    /// <summary>
    /// A data folder made by the test, served by the API stand-in on a free loopback port, and an
    /// empty download folder.
    /// </summary>
    public sealed class ApiFixture : IDisposable
    {
        /// <summary>
        /// Links carry this token, and the server is built with it; tests replace it in a link's
        /// text to get a code link or a wrong token.
        /// </summary>
        public const string Token = "test-token";

        public ApiFixture(params string[] codes)
        {
            string root = Path.Combine(Path.GetTempPath(), "se-tests-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(root, "data");
            Downloads = Path.Combine(root, "downloads");
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Downloads);
            // These settings are process-wide and stay in force for every later test: up to 20
            // simultaneous HTTP connections per host and 64 ready pool threads, so parallel
            // requests to the one loopback server are not held back.
            System.Net.ServicePointManager.DefaultConnectionLimit = 20;
            System.Threading.ThreadPool.SetMinThreads(64, 64);
            Server = new ApiServer(Data, Token, codes);
            // The server is started with port 0, and links read its BaseUrl afterwards.
            Server.Start(0);
        }

        public string Data { get; private set; }

        public string Downloads { get; private set; }

        public ApiServer Server { get; private set; }

        /// <summary>
        /// Any folders in the relative path are created first. The full path is returned so a test
        /// can later delete or resize the file behind the server's back.
        /// </summary>
        public string Add(string path, string content)
        {
            string full = Path.Combine(Data, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, content);
            return full;
        }

        /// <summary>
        /// A launch link as the service's web site makes it, with the token or the given parameters.
        /// </summary>
        public string Link(string parameters, bool withToken = true)
        {
            return "spaceelevator://start?" + (withToken ? "token=" + Token + "&" : string.Empty) + "api=" + Server.BaseUrl + "&" + parameters;
        }

        public string ManifestLink(string selection)
        {
            // The manifest address is escaped as a whole, so its own ? and & do not split the
            // outer link's parameters.
            return Link("resourceManifestUri=" + Uri.EscapeDataString(Server.BaseUrl + "v2/resourcemanifest?" + selection));
        }

        /// <summary>
        /// The condition is checked before any sleep, so a condition that already holds returns at
        /// once; otherwise it is polled every 20 ms until the assertion fails at the deadline.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        public static void WaitUntilDone(ElevatorProject project)
        {
            // Settled means the project has left None and Downloading, and every file that reads
            // Finished is actually present at its final path, so reading the file right afterwards
            // cannot miss it.
            WaitFor(() => project.TransferState != TransferState.Downloading && project.TransferState != TransferState.None
                          && project.Files.Where(f => f.TransferState == TransferState.Finished)
                                 .All(f => File.Exists(f.AbsoluteDownloadPathToActualFile)));
        }

        public void Dispose()
        {
            Server.Stop();
            // The parent of Data is the root, so this removes Downloads as well.
            Directory.Delete(Path.GetDirectoryName(Data), true);
        }
    }
}
