/*
 * Parses the launch argument string into connection settings. It reads the query parameters after
 * the first question mark and enforces a minimum application version. When a one-time code is
 * present, it exchanges the code for an access token, but only with the configured API server.
 * After that an API and a token must both be present, and the optional manifest and search
 * settings are built. Every failure is logged with its inner exception and rethrown from the
 * constructor, so a constructed instance always has Api and Token set.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Web;
using log4net;
using Ralnedex.BaseSpace.SDK;
using Ralnedex.BaseSpace.SDK.ServiceModels;
using Ralnedex.BaseSpace.SDK.Types;
using System.Web.Util;
using Version = System.Version;

namespace Ralnedex.SpaceElevator.Domain
{
    /// <summary>
    /// A convience class for parsing the argument string that is passed
    /// to the Space Elevator from BaseSpace.
    /// </summary>
    public class ElevatorOptions
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(ElevatorOptions));
        public const string DefaultApiServer = "https://cloud-test-api.example";
        public const string DefaultServer = "http://basespace.ralnedex.com";

        /// <summary>
        /// The only API server that a one-time code is exchanged with, since the exchange sends the
        /// app's client id and secret: DefaultApiServer, or the SPACEELEVATOR_API_SERVER setting.
        /// </summary>
        public static string TrustedApiServer { get; set; } = Environment.GetEnvironmentVariable("SPACEELEVATOR_API_SERVER") ?? DefaultApiServer;

        public string Token { get; set; }

        public string Code { get; set; }

        public string Api { get; set; }

        public string MinVer { get; set; }

        /// <summary>
        /// Used to restrict the number of files that need to be downloaded.
        /// </summary>
        [Obsolete("this will be removed in future releases, only used to support v1 downloads at the moment.")]
        public SearchRequest SearchRequest { get; set; }

        public Uri ResourceManifestApiUri { get; set; }

        /// <summary>
        /// Parses the arguments and initializes the Token, Api and SearchRequest properties.
        /// </summary>
        /// <param name="arguments">Querystring which contains the required parameters.</param>
        public ElevatorOptions(string arguments, string clientId, string clientSecret)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(arguments))
                {
                    throw new ArgumentException("IsNullOrWhiteSpace");
                }

                // Everything up to and including the first ? is dropped; for example,
                // prefix?token=t&api=a leaves token=t&api=a. A string with no ? is rejected.
                int startIndex = arguments.IndexOf("?", StringComparison.Ordinal);
                if (startIndex < 0)
                {
                    throw new ArgumentException("The ? was not found in the arguments", "arguments");
                }

                arguments = arguments.Substring(startIndex + 1);
                // Sets the process-wide encoder that HttpUtility uses before the query string is
                // parsed.
                HttpEncoder.Current = HttpEncoder.Default;
                NameValueCollection queryString = HttpUtility.ParseQueryString(arguments);
                Token = queryString["token"];
                Code = queryString["code"];
                Api = queryString["api"];
                MinVer = queryString["minVer"];
                // Used only to build the redirect address sent with the code exchange, with a
                // fallback when baseUrl is absent.
                string baseUrl = queryString["baseUrl"] ?? "http://cloud-briefcase.example";

                int? searchOffset = Utils.ToNullable<int>(queryString["offset"]);
                // The limit falls back to 1000 when ToNullable yields null; the offset has no
                // default.
                int? searchLimit = Utils.ToNullable<int>(queryString["limit"]) ?? 1000;
                string searchQuery = queryString["query"];
                string resourceManifestApi = queryString["resourceManifestUri"];
                string scope = queryString["scope"];

                Log.DebugFormat("Passed Token = {0}, Code= {1} , Api = {2}",
                                String.IsNullOrEmpty(Token) ? "<none>" : "<hidden>",
                                String.IsNullOrEmpty(Code) ? "<none>" : "<hidden>", Api);
                Log.DebugFormat("SearchRequest <offset = {0} , limit = {1}, sortDir = {2}, sortBy = {3}>", searchOffset, searchLimit, SortDirection.Desc, SearchResultSortByParameters.DateCreated);

                var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                Version minVersion;
                if (Version.TryParse(MinVer, out minVersion))
                {
                    if (assemblyVersion < minVersion)
                    {
                        throw new Exception(String.Format("Your BaseSpace Sequence Hub Downloader (v{0}) is outdated, please update it to at least v{1}.  ", assemblyVersion, minVersion));
                    }
                }

                if (!String.IsNullOrWhiteSpace(Code))
                {
                    Uri apiUri;
                    // The code is exchanged only when api parses as an absolute URI whose scheme,
                    // host and port match TrustedApiServer, compared case-insensitively; the path
                    // and query are ignored.
                    if (!Uri.TryCreate(Api, UriKind.Absolute, out apiUri) ||
                        Uri.Compare(apiUri, new Uri(TrustedApiServer), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new ArgumentException(String.Format("The link's api {0} is not the trusted API server, so its code was not used.", Api), "arguments");
                    }
                    try
                    {
                        var settings = new BaseSpaceClientSettings() { BaseSpaceApiUrl = Api };
                        var tokenRequest = new OAuthV2AccessTokenRequest(clientId, clientSecret, baseUrl + "/launch/basespacedownloader/start", Code);
                        var client = new BaseSpaceClient(settings, null);
                        // Any failure of the exchange, including the server rejecting the code, is
                        // logged with details and replaced by an expiry message for the user.
                        OAuthV2AccessTokenResponse tokenResponse = client.GetOAuthAccessToken(tokenRequest, new RequestOptions(6) { RetryAttempts = 1 });
                        // The exchanged token overrides any token given directly in the arguments.
                        Token = tokenResponse.AccessToken;
                    }
                    catch (Exception exception)
                    {
                        var message = string.Format("{0} {1}", exception.Message, exception.InnerException);
                        Log.Error(message);
                        throw new Exception("The link you used to launch the BaseSpace Sequence Hub Downloader is one-time-use-only and has now expired, please close all popups and click download button again from BaseSpace.");
                    }
                }

                if (string.IsNullOrWhiteSpace(Api) || string.IsNullOrWhiteSpace(Token))
                {
                    throw new ArgumentException("Could not interpret Api or Token.", "arguments");
                }

                if (resourceManifestApi != null)
                {
                    // new Uri throws on a malformed value, which the outer catch logs and
                    // rethrows.
                    ResourceManifestApiUri = new Uri(resourceManifestApi);
                }

                if (searchQuery != null)
                {
                    // Built only when a query is given, and always sorted newest first by creation
                    // date.
                    SearchRequest = new SearchRequest(searchQuery, scope, searchOffset, searchLimit, SortDirection.Desc, SearchResultSortByParameters.DateCreated); 
                }
            }
            catch (Exception exception)
            {
                var message = string.Format("{0} {1}", exception.Message, exception.InnerException);
                Log.Error(message);
                // throw; keeps the original exception and stack trace, so callers see the specific
                // message, such as the outdated-version text.
                throw;
            }
        }
    }
}
