// Stand-in for the service's web API: answers, on 127.0.0.1 only, the calls that the SDK stand-in
// makes, computed from a data folder (layout in the README). It is not the service.
namespace BaseSpaceApi
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Web;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class ApiServer
    {
        private readonly string _dataFolder;
        private readonly string _token;
        private readonly ConcurrentDictionary<string, bool> _codes;
        private readonly HttpListener _listener = new HttpListener();

        public ApiServer(string dataFolder, string token, IEnumerable<string> codes)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            _token = token;
            _codes = new ConcurrentDictionary<string, bool>(codes.Select(code => new KeyValuePair<string, bool>(code, true)));
        }

        public string BaseUrl { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1 at the port, or at a free one when the port is 0.
        /// </summary>
        public void Start(int port)
        {
            if (port == 0)
            {
                port = FreeLoopbackPort();
            }
            BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _listener.BeginGetContext(OnContext, null);
        }

        /// <summary>
        /// A port on 127.0.0.1 that nothing listens on now.
        /// </summary>
        public static int FreeLoopbackPort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                Answer(context);
            }
            catch (Exception exception)
            {
                Reply(context, 500, new JObject { ["ErrorMessage"] = exception.Message });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            if (path == "/v1pre3/oauthv2/token" && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                bool unused;
                // Only the one-time code is checked, and it is removed so it works once. Unlike an
                // OAuth 2.0 token endpoint, this stub ignores grant_type and does not authenticate
                // the client id and secret sent in the form.
                if (form["code"] != null && _codes.TryRemove(form["code"], out unused))
                {
                    Reply(context, 200, new JObject { ["access_token"] = _token });
                }
                else
                {
                    Reply(context, 400, new JObject { ["error"] = "invalid_grant" });
                }
                return;
            }
            if (request.Headers["Authorization"] != "Bearer " + _token)
            {
                Reply(context, 401, new JObject { ["ErrorMessage"] = "Unauthorized" });
                return;
            }

            string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (path == "/v2/resourcemanifest")
            {
                var manifest = Manifest(query);
                if (manifest == null)
                {
                    Reply(context, 404, new JObject { ["ErrorMessage"] = "Not found" });
                    return;
                }
                Reply(context, 200, Page(manifest, (JArray)manifest["Items"], query));
            }
            else if (parts.Length == 4 && parts[0] == "v2" && (parts[1] == "datasets" || parts[1] == "runs") && parts[3] == "files")
            {
                string kind = parts[1] == "datasets" ? "dataset" : "run";
                var items = ScanFiles((k, container) => k == kind && container.Id == parts[2]).ToList();
                if (!items.Any() && !ContainerExists(kind, parts[2]))
                {
                    Reply(context, 404, new JObject { ["ErrorMessage"] = "Not found" });
                    return;
                }
                Reply(context, 200, Page(new JObject(), new JArray(items.Select(f => f.ToJson())), query));
            }
            else if (path == "/v1pre3/search")
            {
                string[] words = (query["query"] ?? string.Empty).ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var found = ScanFiles((k, container) => k == "sample" || k == "appresult")
                    .Where(f => words.All(w => f.DataPath.ToLowerInvariant().Contains(w)))
                    .Select(f => new JObject { [f.Kind == "sample" ? "SampleFile" : "AppResultFile"] = f.ToJson() });
                var page = Page(new JObject(), new JArray(found), query);
                Reply(context, 200, new JObject { ["Response"] = new JObject { ["Items"] = page["Items"], ["TotalCount"] = page["Paging"]["TotalCount"] } });
            }
            else if (parts.Length == 4 && parts[0] == "v1pre3" && parts[1] == "files" && parts[3] == "content")
            {
                var file = ScanFiles((k, container) => true).FirstOrDefault(f => f.Id == parts[2]);
                if (file == null)
                {
                    Reply(context, 404, new JObject { ["ErrorMessage"] = "Not found" });
                    return;
                }
                SendContent(context, file.FullPath);
            }
            else
            {
                Reply(context, 404, new JObject { ["ErrorMessage"] = "Not found" });
            }
        }

        /// <summary>
        /// A selection (projects=..&amp;runs=..) points to one manifest per project and run; a
        /// project's manifest lists its datasets, a run's manifest carries the run and its files.
        /// </summary>
        private JObject Manifest(System.Collections.Specialized.NameValueCollection query)
        {
            var items = new JArray();
            if (query["project"] != null)
            {
                var project = Folders(Path.Combine(_dataFolder, "projects")).FirstOrDefault(p => p.Id == query["project"]);
                if (project == null)
                {
                    return null;
                }
                foreach (var dataset in Folders(Path.Combine(project.FullPath, "datasets")))
                {
                    items.Add(new JObject
                    {
                        ["Dataset"] = new JObject { ["Id"] = dataset.Id, ["Name"] = dataset.Name, ["Project"] = project.ToJson() },
                        ["HrefFiles"] = BaseUrl + "v2/datasets/" + dataset.Id + "/files?recursive=true"
                    });
                }
                return new JObject { ["Items"] = items };
            }
            if (query["run"] != null)
            {
                var run = Folders(Path.Combine(_dataFolder, "runs")).FirstOrDefault(r => r.Id == query["run"]);
                if (run == null)
                {
                    return null;
                }
                items.Add(new JObject { ["HrefFiles"] = BaseUrl + "v2/runs/" + run.Id + "/files?recursive=true" });
                return new JObject { ["Run"] = run.ToJson(), ["Items"] = items };
            }
            foreach (string kind in new[] { "project", "run" })
            {
                foreach (string id in (query[kind + "s"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    items.Add(new JObject { ["HrefResourceManifest"] = BaseUrl + "v2/resourcemanifest?" + kind + "=" + id });
                }
            }
            return new JObject { ["Items"] = items };
        }

        private bool ContainerExists(string kind, string id)
        {
            return kind == "run"
                ? Folders(Path.Combine(_dataFolder, "runs")).Any(r => r.Id == id)
                : Folders(Path.Combine(_dataFolder, "projects")).Any(p => Folders(Path.Combine(p.FullPath, "datasets")).Any(d => d.Id == id));
        }

        private static JObject Page(JObject container, JArray items, System.Collections.Specialized.NameValueCollection query)
        {
            int offset = int.TryParse(query["offset"], out offset) ? Math.Max(0, offset) : 0;
            int limit = int.TryParse(query["limit"], out limit) ? Math.Max(0, limit) : 1000;
            container["Items"] = new JArray(items.Skip(offset).Take(limit));
            container["Paging"] = new JObject { ["TotalCount"] = items.Count, ["Offset"] = offset, ["Limit"] = limit };
            return container;
        }

        /// <summary>
        /// The file, or the bytes of its Range, read from disk: only the asked-for part is read.
        /// </summary>
        private static void SendContent(HttpListenerContext context, string fullPath)
        {
            using (var file = File.OpenRead(fullPath))
            {
                long from = 0, to = file.Length - 1;
                string range = context.Request.Headers["Range"];
                int status = 200;
                if (range != null && range.StartsWith("bytes="))
                {
                    string[] bounds = range.Substring(6).Split('-');
                    from = long.Parse(bounds[0]);
                    to = bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1]), file.Length - 1) : file.Length - 1;
                    if (from >= file.Length)
                    {
                        context.Response.StatusCode = 416;
                        context.Response.Close();
                        return;
                    }
                    status = 206;
                    context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, to, file.Length));
                }
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = to - from + 1;
                file.Seek(from, SeekOrigin.Begin);
                var buffer = new byte[81920];
                int read;
                for (long left = to - from + 1; left > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0; left -= read)
                {
                    context.Response.OutputStream.Write(buffer, 0, read);
                }
                context.Response.Close();
            }
        }

        private static void Reply(HttpListenerContext context, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The "Name-Id" folders in a folder; the text after the last '-' is the id.
        /// </summary>
        private static IEnumerable<NamedFolder> Folders(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<NamedFolder>();
            }
            return Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal).Select(d => new NamedFolder(d));
        }

        /// <summary>
        /// The files of every container (dataset, sample, app result or run) that the filter takes.
        /// </summary>
        private IEnumerable<ServedFile> ScanFiles(Func<string, NamedFolder, bool> filter)
        {
            foreach (var project in Folders(Path.Combine(_dataFolder, "projects")))
            {
                foreach (string kind in new[] { "dataset", "sample", "appresult" })
                {
                    foreach (var container in Folders(Path.Combine(project.FullPath, kind + "s")).Where(c => filter(kind, c)))
                    {
                        string prefix = kind == "dataset" ? project.Folder + "/" + container.Folder + "/" : string.Empty;
                        foreach (var file in FilesIn(container, kind, prefix, project))
                        {
                            yield return file;
                        }
                    }
                }
            }
            foreach (var run in Folders(Path.Combine(_dataFolder, "runs")).Where(r => filter("run", r)))
            {
                foreach (var file in FilesIn(run, "run", run.Folder + "/", null))
                {
                    yield return file;
                }
            }
        }

        private IEnumerable<ServedFile> FilesIn(NamedFolder container, string kind, string pathPrefix, NamedFolder project)
        {
            return Directory.GetFiles(container.FullPath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new ServedFile
                {
                    FullPath = f,
                    DataPath = f.Substring(_dataFolder.Length + 1).Replace('\\', '/'),
                    Path = pathPrefix + f.Substring(container.FullPath.Length + 1).Replace('\\', '/'),
                    Kind = kind,
                    Container = container,
                    Project = project
                });
        }

        private class NamedFolder
        {
            public NamedFolder(string fullPath)
            {
                FullPath = fullPath;
                Folder = System.IO.Path.GetFileName(fullPath);
                int dash = Folder.LastIndexOf('-');
                Name = dash < 0 ? Folder : Folder.Substring(0, dash);
                Id = dash < 0 ? Folder : Folder.Substring(dash + 1);
            }

            public string FullPath { get; private set; }
            public string Folder { get; private set; }
            public string Name { get; private set; }
            public string Id { get; private set; }

            public JObject ToJson()
            {
                return new JObject { ["Id"] = Id, ["Name"] = Name };
            }
        }

        private class ServedFile
        {
            public string FullPath { get; set; }
            /// <summary>The path under the data folder, which a search query is matched against.</summary>
            public string DataPath { get; set; }
            public string Path { get; set; }
            public string Kind { get; set; }
            public NamedFolder Container { get; set; }
            public NamedFolder Project { get; set; }

            public string ContainerId { get { return Container.Id; } }

            /// <summary>Stable for a given data folder: taken from the file's path in it.</summary>
            public string Id
            {
                get
                {
                    using (var md5 = MD5.Create())
                    {
                        return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(DataPath))).Replace("-", string.Empty).Substring(0, 16).ToLowerInvariant();
                    }
                }
            }

            public JObject ToJson()
            {
                var info = new FileInfo(FullPath);
                var json = new JObject
                {
                    ["Id"] = Id,
                    ["Name"] = info.Name,
                    ["Path"] = Path,
                    ["Size"] = info.Length,
                    ["DateCreated"] = info.CreationTimeUtc
                };
                if (Project != null)
                {
                    json["ParentProjects"] = new JArray(Project.ToJson());
                }
                if (Kind == "sample")
                {
                    json["ParentSample"] = new JObject { ["Id"] = Container.Id, ["Name"] = Container.Name, ["SampleId"] = Container.Name };
                }
                if (Kind == "appresult")
                {
                    json["ParentAppResult"] = Container.ToJson();
                }
                return json;
            }
        }
    }
}
