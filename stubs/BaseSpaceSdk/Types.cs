// Stand-in for the service's SDK (its data types): only the members that the domain and the app use.
namespace Ralnedex.BaseSpace.SDK.Types
{
    using System;
    using System.Collections.Generic;

    public class ProjectCompact
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class AppSessionCompact
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class V2AppSessionCompact : AppSessionCompact
    {
    }

    public class V2DatasetCompact
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public V2AppSessionCompact AppSession { get; set; }
        public ProjectCompact Project { get; set; }
    }

    public class V1pre3RunCompact
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ExperimentName { get; set; }
    }

    public class SampleCompact
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SampleId { get; set; }
    }

    public class AppResultCompact
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public AppSessionCompact AppSession { get; set; }

        public AppSessionCompact ToAppSession()
        {
            return AppSession ?? new AppSessionCompact();
        }
    }

    public class V1pre3FileCompact
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime DateCreated { get; set; }
        public List<ProjectCompact> ParentProjects { get; set; } = new List<ProjectCompact>();
        public AppSessionCompact ParentAppSession { get; set; }
        public V2DatasetCompact ParentDataset { get; set; }
        public V1pre3RunCompact ParentRun { get; set; }
        public SampleCompact ParentSample { get; set; }
        public AppResultCompact ParentAppResult { get; set; }
    }

    public class SampleFileCompact : V1pre3FileCompact
    {
    }

    public class AppResultFileCompact : V1pre3FileCompact
    {
    }

    public class SearchResult
    {
        public SampleFileCompact SampleFile { get; set; }
        public AppResultFileCompact AppResultFile { get; set; }
    }

    public class Paging
    {
        public int? TotalCount { get; set; }
    }

    public class V2ResourceManifestCompact
    {
        public V2DatasetCompact Dataset { get; set; }
        public V1pre3RunCompact Run { get; set; }
        public Uri HrefFiles { get; set; }
        public Uri HrefResourceManifest { get; set; }
    }

    public class V2ResourceManifest
    {
        public V1pre3RunCompact Run { get; set; }
        public List<V2ResourceManifestCompact> Items { get; set; } = new List<V2ResourceManifestCompact>();
        public Paging Paging { get; set; }
    }

    public class V2FilesList
    {
        public List<V1pre3FileCompact> Items { get; set; } = new List<V1pre3FileCompact>();
        public Paging Paging { get; set; }
    }

    public enum SortDirection
    {
        Asc,
        Desc
    }

    public enum SearchResultSortByParameters
    {
        DateCreated,
        Name
    }
}

namespace Ralnedex.BaseSpace.SDK.ServiceModels
{
    using System.Collections.Generic;
    using Ralnedex.BaseSpace.SDK.Types;

    public class SearchRequest
    {
        public SearchRequest(string query, string scope, int? offset, int? limit, SortDirection? sortDir, SearchResultSortByParameters? sortBy)
        {
            Query = query;
            Scope = scope;
            Offset = offset;
            Limit = limit;
            SortDir = sortDir;
            SortBy = sortBy;
        }

        public string Query { get; set; }
        public string Scope { get; set; }
        public int? Offset { get; set; }
        public int? Limit { get; set; }
        public SortDirection? SortDir { get; set; }
        public SearchResultSortByParameters? SortBy { get; set; }
    }

    public class SearchResultList
    {
        public List<SearchResult> Items { get; set; } = new List<SearchResult>();
        public int? TotalCount { get; set; }
    }

    public class SearchResponse
    {
        public SearchResultList Response { get; set; }
    }

    public class OAuthV2AccessTokenRequest
    {
        public OAuthV2AccessTokenRequest(string clientId, string clientSecret, string redirectUri, string code)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            RedirectUri = redirectUri;
            Code = code;
        }

        public string ClientId { get; private set; }
        public string ClientSecret { get; private set; }
        public string RedirectUri { get; private set; }
        public string Code { get; private set; }
    }

    public class OAuthV2AccessTokenResponse
    {
        [Newtonsoft.Json.JsonProperty("access_token")]
        public string AccessToken { get; set; }
    }
}
