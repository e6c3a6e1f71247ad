// Stand-in for the service's SDK (its clients): only the members that the domain and the app call,
// doing real HTTP against the service's API (or the API stand-in in stubs/BaseSpaceApi).
namespace Ralnedex.BaseSpace.SDK
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using Ralnedex.BaseSpace.SDK.ServiceModels;
    using Ralnedex.BaseSpace.SDK.Types;

    public enum HttpMethods
    {
        Get,
        Post
    }

    public class BaseSpaceClientSettings
    {
        public string BaseSpaceApiUrl { get; set; }

        /// <summary>
        /// Bytes asked for by each ranged request of a file download.
        /// </summary>
        public uint FileDownloadChunkSize { get; set; } = 5242880;
    }

    /// <summary>
    /// The access token sent with every call.
    /// </summary>
    public class AccessTokenAuthentication
    {
        public AccessTokenAuthentication(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; private set; }
    }

    public class RequestOptions
    {
        public RequestOptions(uint timeoutMinutes)
        {
            TimeoutMinutes = timeoutMinutes;
        }

        public uint TimeoutMinutes { get; private set; }

        /// <summary>
        /// How many times a call is tried in all; answers 400-499 are not tried again.
        /// </summary>
        public uint RetryAttempts { get; set; } = 3;
    }

    public class BaseSpaceException : Exception
    {
        public BaseSpaceException(string message, string errorCode, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// The HTTP status, such as "401" or "404"; empty when no answer came.
        /// </summary>
        public string ErrorCode { get; private set; }
    }

    public class FileDownloadProgressChangedEventArgs : EventArgs
    {
        public FileDownloadProgressChangedEventArgs(string fileId, int progressPercentage, double bitRate, long bytesDownloaded, bool isFailed)
        {
            FileId = fileId;
            ProgressPercentage = progressPercentage;
            BitRate = bitRate;
            BytesDownloaded = bytesDownloaded;
            IsFailed = isFailed;
        }

        public string FileId { get; private set; }
        public int ProgressPercentage { get; private set; }
        /// <summary>Bytes per second over the last chunk.</summary>
        public double BitRate { get; private set; }
        public long BytesDownloaded { get; private set; }
        public bool IsFailed { get; private set; }
    }

    public delegate void FileDownloadProgressChangedEventHandler(object sender, FileDownloadProgressChangedEventArgs e);

    public class JsonWebClient
    {
        private readonly BaseSpaceClientSettings _settings;
        private readonly AccessTokenAuthentication _authentication;

        public JsonWebClient(BaseSpaceClientSettings settings, AccessTokenAuthentication authentication)
        {
            _settings = settings;
            _authentication = authentication;
        }

        public T Send<T>(string uri, HttpMethods method, RequestOptions options)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Call(uri, method, options, null, null)));
        }

        internal byte[] Call(string uri, HttpMethods method, RequestOptions options, string form, Action<HttpWebRequest> prepare)
        {
            uint attempts = Math.Max(1u, options.RetryAttempts);
            for (uint attempt = 1; ; attempt++)
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(MakeAbsolute(uri));
                    request.Method = method.ToString().ToUpperInvariant();
                    request.Timeout = (int)Math.Max(1, options.TimeoutMinutes) * 60000;
                    if (_authentication != null)
                    {
                        request.Headers["Authorization"] = "Bearer " + _authentication.AccessToken;
                    }
                    prepare?.Invoke(request);
                    if (form != null)
                    {
                        var body = Encoding.UTF8.GetBytes(form);
                        request.ContentType = "application/x-www-form-urlencoded";
                        using (var stream = request.GetRequestStream())
                        {
                            stream.Write(body, 0, body.Length);
                        }
                    }
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var content = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(content);
                        return content.ToArray();
                    }
                }
                catch (WebException exception)
                {
                    var status = (exception.Response as HttpWebResponse)?.StatusCode;
                    string errorCode = status == null ? string.Empty : ((int)status).ToString();
                    exception.Response?.Close();
                    if (attempt >= attempts || (status != null && (int)status < 500))
                    {
                        throw new BaseSpaceException(string.Format("{0} {1} failed: {2}", method, uri, exception.Message), errorCode, exception);
                    }
                }
            }
        }

        private Uri MakeAbsolute(string uri)
        {
            Uri absolute;
            if (Uri.TryCreate(uri, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http"))
            {
                return absolute;
            }
            return new Uri(_settings.BaseSpaceApiUrl.TrimEnd('/') + "/" + uri.TrimStart('/'));
        }
    }

    public interface IBaseSpaceClient
    {
        event FileDownloadProgressChangedEventHandler FileDownloadProgressChanged;

        SearchResponse Search(SearchRequest request);

        void DownloadFile(V1pre3FileCompact file, string path, CancellationToken token);
    }

    public class BaseSpaceClient : IBaseSpaceClient
    {
        private readonly BaseSpaceClientSettings _settings;
        private readonly JsonWebClient _client;

        public BaseSpaceClient(BaseSpaceClientSettings settings, AccessTokenAuthentication authentication)
        {
            _settings = settings;
            _client = new JsonWebClient(settings, authentication);
        }

        public event FileDownloadProgressChangedEventHandler FileDownloadProgressChanged;

        public SearchResponse Search(SearchRequest request)
        {
            string uri = string.Format("v1pre3/search?query={0}&scope={1}&offset={2}&limit={3}&sortDir={4}&sortBy={5}",
                Uri.EscapeDataString(request.Query ?? string.Empty), Uri.EscapeDataString(request.Scope ?? string.Empty),
                request.Offset, request.Limit, request.SortDir, request.SortBy);
            return _client.Send<SearchResponse>(uri, HttpMethods.Get, new RequestOptions(6));
        }

        public OAuthV2AccessTokenResponse GetOAuthAccessToken(OAuthV2AccessTokenRequest request, RequestOptions options)
        {
            string form = string.Format("grant_type=authorization_code&code={0}&client_id={1}&client_secret={2}&redirect_uri={3}",
                Uri.EscapeDataString(request.Code), Uri.EscapeDataString(request.ClientId ?? string.Empty),
                Uri.EscapeDataString(request.ClientSecret ?? string.Empty), Uri.EscapeDataString(request.RedirectUri ?? string.Empty));
            var answer = _client.Call("v1pre3/oauthv2/token", HttpMethods.Post, options, form, null);
            return JsonConvert.DeserializeObject<OAuthV2AccessTokenResponse>(Encoding.UTF8.GetString(answer));
        }

        /// <summary>
        /// Downloads the file to path in ranged requests of the settings' chunk size, raising a
        /// progress event after each chunk, and one with IsFailed when a chunk fails after its retries.
        /// </summary>
        public void DownloadFile(V1pre3FileCompact file, string path, CancellationToken token)
        {
            long chunkSize = Math.Max(1, _settings.FileDownloadChunkSize);
            long done = 0;
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                while (done < file.Size)
                {
                    token.ThrowIfCancellationRequested();
                    long last = Math.Min(file.Size, done + chunkSize) - 1;
                    var watch = Stopwatch.StartNew();
                    byte[] chunk;
                    try
                    {
                        chunk = _client.Call("v1pre3/files/" + file.Id + "/content", HttpMethods.Get, new RequestOptions(6),
                            null, request => request.AddRange(done, last));
                    }
                    catch (BaseSpaceException)
                    {
                        OnProgress(new FileDownloadProgressChangedEventArgs(file.Id, Percent(done, file.Size), 0, done, true));
                        return;
                    }
                    if (chunk.Length == 0)
                    {
                        OnProgress(new FileDownloadProgressChangedEventArgs(file.Id, Percent(done, file.Size), 0, done, true));
                        return;
                    }
                    output.Write(chunk, 0, chunk.Length);
                    done += chunk.Length;
                    double seconds = Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                    OnProgress(new FileDownloadProgressChangedEventArgs(file.Id, Percent(done, file.Size), chunk.Length / seconds, done, false));
                }
            }
        }

        private static int Percent(long done, long size)
        {
            return size > 0 ? (int)(done * 100 / size) : 100;
        }

        private void OnProgress(FileDownloadProgressChangedEventArgs e)
        {
            FileDownloadProgressChanged?.Invoke(this, e);
        }
    }
}
