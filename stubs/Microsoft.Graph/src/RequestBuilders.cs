// Stand-in for the Microsoft.Graph 4.x request builders and requests the callers chain:
// Me.Drive.Root / Items[id], ItemWithPath(path), Children, Content, Request(), Top, Filter,
// GetAsync, AddAsync, UpdateAsync, DeleteAsync, PutAsync. Each builds the Graph REST URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class UserRequestBuilder
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal UserRequestBuilder(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        public DriveRequestBuilder Drive { get { return new DriveRequestBuilder(_Client, _Url + "/drive"); } }
    }

    public class DriveRequestBuilder
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal DriveRequestBuilder(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        public DriveItemRequestBuilder Root { get { return new DriveItemRequestBuilder(_Client, _Url + "/root"); } }

        public DriveItemsCollectionRequestBuilder Items { get { return new DriveItemsCollectionRequestBuilder(_Client, _Url + "/items"); } }
    }

    public class DriveItemsCollectionRequestBuilder
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal DriveItemsCollectionRequestBuilder(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        public DriveItemRequestBuilder this[string id]
        {
            get { return new DriveItemRequestBuilder(_Client, _Url + "/" + Uri.EscapeDataString(id)); }
        }
    }

    public class DriveItemRequestBuilder
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal DriveItemRequestBuilder(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        /// <summary>The item at a path below this one: .../root:/Pasta/Arquivo.xml:</summary>
        public DriveItemRequestBuilder ItemWithPath(string path)
        {
            // Empty segments are dropped and each segment is escaped, so "/Pasta//A b.xml" becomes
            // ":/Pasta/A%20b.xml:", whereas Graph 4.x inserts the path as given, adding only a
            // missing leading slash.
            string varPath = string.Join("/", (path ?? string.Empty).Split('/').Where(p => p.Length > 0).Select(Uri.EscapeDataString));
            return new DriveItemRequestBuilder(_Client, _Url + ":/" + varPath + ":");
        }

        public DriveItemChildrenCollectionRequestBuilder Children { get { return new DriveItemChildrenCollectionRequestBuilder(_Client, _Url + "/children"); } }

        public DriveItemContentRequestBuilder Content { get { return new DriveItemContentRequestBuilder(_Client, _Url + "/content"); } }

        public DriveItemRequest Request() { return new DriveItemRequest(_Client, _Url); }
    }

    public class DriveItemRequest
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal DriveItemRequest(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        public Task<DriveItem> GetAsync() { return _Client.funcSendJsonAsync<DriveItem>(HttpMethod.Get, _Url, null); }

        /// <summary>PATCH with the properties set in the item (a new ParentReference moves it).</summary>
        public Task<DriveItem> UpdateAsync(DriveItem driveItemToUpdate) { return _Client.funcSendJsonAsync<DriveItem>(new HttpMethod("PATCH"), _Url, driveItemToUpdate); }

        public async Task DeleteAsync() { (await _Client.funcSendAsync(HttpMethod.Delete, _Url, null)).Dispose(); }
    }

    public class DriveItemChildrenCollectionRequestBuilder
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal DriveItemChildrenCollectionRequestBuilder(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        public DriveItemChildrenCollectionRequest Request() { return new DriveItemChildrenCollectionRequest(_Client, _Url); }
    }

    public class DriveItemChildrenCollectionRequest
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        private readonly List<string> _Query = new List<string>();
        internal DriveItemChildrenCollectionRequest(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        /// <summary>$top: at most this many items in the page.</summary>
        public DriveItemChildrenCollectionRequest Top(int value) { _Query.Add("$top=" + value); return this; }

        /// <summary>$filter, an OData filter ("folder ne null").</summary>
        public DriveItemChildrenCollectionRequest Filter(string value) { _Query.Add("$filter=" + Uri.EscapeDataString(value)); return this; }

        /// <summary>The first page of children.</summary>
        public async Task<DriveItemChildrenCollectionPage> GetAsync()
        {
            string varUrl = _Query.Count > 0 ? _Url + "?" + string.Join("&", _Query) : _Url;
            clsPage varPage = await _Client.funcSendJsonAsync<clsPage>(HttpMethod.Get, varUrl, null);
            DriveItemChildrenCollectionPage varResult = new DriveItemChildrenCollectionPage();
            // Only the value array is read, and the @odata.nextLink that Graph sends when more
            // children remain is dropped, so callers get just the first page; in Graph 4.x the
            // page carries a NextPageRequest for the rest.
            if (varPage?.Value != null) varResult.AddRange(varPage.Value);
            return varResult;
        }

        /// <summary>POST: creates the item (a folder when Folder is set) under this one.</summary>
        public Task<DriveItem> AddAsync(DriveItem driveItem) { return _Client.funcSendJsonAsync<DriveItem>(HttpMethod.Post, _Url, driveItem); }

        private class clsPage
        {
            [JsonProperty("value")] public List<DriveItem> Value { get; set; }
        }
    }

    /// <summary>One page of children; it is itself the list of items, as in Graph 4.x.</summary>
    public class DriveItemChildrenCollectionPage : List<DriveItem>
    {
        public IList<DriveItem> CurrentPage { get { return this; } }
    }

    public class DriveItemContentRequestBuilder
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal DriveItemContentRequestBuilder(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        public DriveItemContentRequest Request() { return new DriveItemContentRequest(_Client, _Url); }
    }

    public class DriveItemContentRequest
    {
        private readonly GraphServiceClient _Client;
        private readonly string _Url;
        internal DriveItemContentRequest(GraphServiceClient pClient, string pUrl) { _Client = pClient; _Url = pUrl; }

        /// <summary>The file's content (Graph redirects to the download URL; HttpClient follows it).</summary>
        public async Task<Stream> GetAsync()
        {
            HttpResponseMessage varResponse = await _Client.funcSendAsync(HttpMethod.Get, _Url, null);
            return await varResponse.Content.ReadAsStreamAsync();
        }

        /// <summary>PUT: uploads the stream from its current position as the file's content; returns the item.</summary>
        public async Task<T> PutAsync<T>(Stream content)
        {
            StreamContent varContent = new StreamContent(content);
            varContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            HttpResponseMessage varResponse = await _Client.funcSendAsync(HttpMethod.Put, _Url, varContent);
            return JsonConvert.DeserializeObject<T>(await varResponse.Content.ReadAsStringAsync(), clsJson.Settings);
        }
    }
}
