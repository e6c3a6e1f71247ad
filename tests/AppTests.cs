/*
 * Starts the built Mac client under mono, with HOME set to a folder the test chooses and any
 * launch link passed as an argument. Commands are written to its standard input, and its standard
 * output is gathered in a buffer as it arrives. Expect searches that buffer forward from just past
 * the previous match, so expectations must appear in the order given. ShowUntil polls the app's
 * state by typing show repeatedly. The first test checks that preferences are validated and then
 * read back in a second run; the second follows one code link through download, reuse and a wrong
 * token.
 */
namespace SpaceElevator.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The Mac app started as a user starts it, on the AppKit stand-in, driven by typed commands.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public void PreferencesRefuseBadChunkSizesAndAreKeptBetweenRuns()
        {
            string home = NewFolder();
            string folder = NewFolder();
            using (var app = new App(home))
            {
                app.Type("click About Space Elevator", "show");
                app.Expect("VersionOutlet: \"Version: 2.0.0.0\"");
                // "abc" is not a number, and 100 is a number below the range; each gets its own
                // alert text, checked in turn below.
                app.Type("click OK", "click Preferences", "type DownloadPathOutlet " + folder, "type MaxChunkSizeOutlet abc", "click OK");
                app.Expect("Please enter a valid number between 1048576 and 52428800");
                app.Type("Ok", "type MaxChunkSizeOutlet 100", "click OK");
                app.Expect("Maximum Chunk Size should be between 1048576 and 52428800");
                app.Type("Ok", "type MaxChunkSizeOutlet 2097152", "click OK", "click Space Elevator Help");
                app.Expect("Workspace opens http");
                app.Type("close");
                app.ExpectExit();
            }
            // The second run gets the same HOME, so the folder and chunk size seen here must have
            // been kept from the first run.
            using (var app = new App(home))
            {
                app.Type("click Preferences", "show");
                app.Expect("DownloadPathOutlet: \"" + folder + "\"");
                app.Expect("MaxChunkSizeOutlet: \"2097152\"");
                app.Type("click Cancel", "click Quit Space Elevator");
                app.ExpectExit();
            }
        }

        [Fact]
        public void ClickedLinkDownloadsItsProjectsThenAUsedCodeAndExistingFilesAreAskedAbout()
        {
            using (var api = new ApiFixture("code-1"))
            {
                api.Add("projects/P-5/datasets/D-6/a.txt", "first");
                api.Add("projects/P-5/datasets/D-6/sub/b.txt", "second");
                // The token parameter is swapped for a one-time code, so the app must first
                // exchange code-1 for the token.
                string link = api.ManifestLink("projects=5").Replace("token=" + ApiFixture.Token, "code=code-1");
                // App reads EnvironmentVariables only after this point, so the child process gets
                // this variable in its environment. It also stays set in the test process for
                // later tests.
                Environment.SetEnvironmentVariable("SPACEELEVATOR_API_SERVER", api.Server.BaseUrl);
                using (var app = new App(NewFolder(), link))
                {
                    app.Type("type DownloadPathOutlet " + api.Downloads, "click OK");
                    app.ShowUntil("[0] DownloadStateOutlet: \"Finished\"");
                    Assert.Equal("second", File.ReadAllText(Path.Combine(api.Downloads, "P-5", "D-6", "sub", "b.txt")));
                    // Row 0 is the project; showing its children is what makes b.txt appear as row
                    // 1.
                    app.Type("click ShowChildrenOutlet 0");
                    app.ShowUntil("[1] FilenameOutlet: \"b.txt\"");
                    app.Type("click ShowInFolderOutlet 1", "close");
                    app.Expect("Workspace opens " + Path.Combine(api.Downloads, "P-5", "D-6", "sub"));

                    // code-1 was used on launch, so the same link now gives the expired alert.
                    app.Type("open " + link);
                    app.Expect("one-time-use-only and has now expired");
                    // Both files from the first download are still in the folder, so the second
                    // download of that project asks about 2 of 2 existing files.
                    app.Type("Ok", "open " + api.ManifestLink("projects=5"), "type DownloadPathOutlet " + api.Downloads, "click OK");
                    app.Expect("2 of the 2 files already exist in the download folder");
                    app.Type("Skip", "open " + api.Link("query=b").Replace(ApiFixture.Token, "wrong"), "type DownloadPathOutlet " + api.Downloads, "click OK");
                    app.Expect("Query error");
                    app.Type("Ok", "close");
                    app.ExpectExit();
                }
            }
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "se-app-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Owns the child process; Dispose kills it if a failed assertion left it running.
        /// </summary>
        private sealed class App : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();
            private int _seen;

            public App(string home, params string[] arguments)
            {
                // Climbs three folders up from the test assembly's folder to reach the client's
                // Debug build output.
                string exe = Path.Combine(Path.GetDirectoryName(typeof(AppTests).Assembly.Location), "..", "..", "..", "SpaceElevator.Client.Mac", "bin", "Debug", "SpaceElevator.Client.Mac.exe");
                var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a + "\"")))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                // Each App gets the folder it is given as HOME.
                start.EnvironmentVariables["HOME"] = home;
                _process = Process.Start(start);
                // Output events arrive on another thread, so both the appends and the reads take
                // the lock.
                _process.OutputDataReceived += (s, e) => { lock (_output) { _output.AppendLine(e.Data); } };
                _process.BeginOutputReadLine();
                // The app prints its command list at start; waiting for it makes sure input is
                // read before the first line is typed.
                Expect("Commands:");
            }

            public void Type(params string[] lines)
            {
                foreach (string line in lines)
                {
                    _process.StandardInput.WriteLine(line);
                }
            }

            /// <summary>
            /// Waits for the text in what the app printed since the last text waited for.
            /// </summary>
            public void Expect(string text)
            {
                Assert.True(Seen(text, 30), "The app did not print " + text + " but:\n" + Output);
            }

            /// <summary>
            /// Up to 60 tries of about half a second each, roughly 30 s in all; on a miss the read
            /// position stays put, so the next try also searches the output of earlier show
            /// commands.
            /// </summary>
            public void ShowUntil(string text)
            {
                bool seen = false;
                for (int i = 0; i < 60 && !seen; i++)
                {
                    Type("show");
                    seen = Seen(text, 0.5);
                }
                Assert.True(seen, "The app did not show " + text + " but:\n" + Output);
            }

            public void ExpectExit()
            {
                Assert.True(_process.WaitForExit(30000), "The app did not quit:\n" + Output);
                Assert.Equal(0, _process.ExitCode);
            }

            private string Output
            {
                get { lock (_output) { return _output.ToString(); } }
            }

            /// <summary>
            /// The do-while checks at least once even when seconds is 0. A match moves _seen past
            /// it, so the same text must be printed again before it can match again.
            /// </summary>
            private bool Seen(string text, double seconds)
            {
                var end = DateTime.Now.AddSeconds(seconds);
                do
                {
                    lock (_output)
                    {
                        int at = _output.ToString().IndexOf(text, _seen, StringComparison.Ordinal);
                        if (at >= 0)
                        {
                            _seen = at + text.Length;
                            return true;
                        }
                    }
                    Thread.Sleep(50);
                }
                while (DateTime.Now < end);
                return false;
            }

            public void Dispose()
            {
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
        }
    }
}
