// Stand-in for the indexing server's client library: the clients and models that src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using PriraTor.WebApps.Api;
using PriraTor.WebApps.Metadata;
using PriraTor.WebApps.Pages.Indexing;
using PriraTor.WebApps.SDK.Pages.Forms;

namespace PriraTor.WebApps.Account
{
    public class User
    {
        public bool Authenticated { get; set; }
        public string Name { get; set; }
    }

    public class AccountClient : ApiClient
    {
        public AccountClient(string server_url, string api_key, string client_name, string client_version, HttpMessageHandler handler)
            : base(server_url, api_key, client_name, client_version, handler)
        {
        }

        public async Task<User> CurrentUser(CancellationToken cancellation_token = default)
        {
            return (await GetAsync("api/account/current-user", cancellation_token).ConfigureAwait(false)).ToObject<User>();
        }
    }
}

namespace PriraTor.WebApps.Pages
{
    public class Page
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class PageClient : ApiClient
    {
        public PageClient(string server_url, string api_key, string client_name, string client_version, HttpMessageHandler handler)
            : base(server_url, api_key, client_name, client_version, handler)
        {
        }

        public async Task<IEnumerable<MetadataDefinitionModel>> GetMetadataDefinitions(string page_id, CancellationToken cancellation_token = default)
        {
            var json = await GetAsync($"api/pages/{Escape(page_id)}/metadata-definitions", cancellation_token).ConfigureAwait(false);
            return json.Select(MetadataDefinitionModel.FromJson).ToList();
        }
    }
}

namespace PriraTor.WebApps.Pages.Indexing
{
    public class IndexingPage : Page
    {
    }

    public class QueueType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Queue
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public enum Priority { Information, Low, Medium, High }

    public class Note
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Icon { get; set; }
        public Priority Priority { get; set; }
        public bool Sticky { get; set; }
    }

    public class Target
    {
        public Target(Guid? stage_id, Guid? queue_id, Guid? type_id, string page_id, Guid? item_id)
        {
            StageId = stage_id;
            QueueId = queue_id;
            TypeId = type_id;
            PageId = page_id;
            ItemId = item_id;
        }

        public Guid? StageId { get; }
        public Guid? QueueId { get; }
        public Guid? TypeId { get; }
        public string PageId { get; }
        public Guid? ItemId { get; }
    }

    public class IndexingClient : ApiClient
    {
        public IndexingClient(string server_url, string api_key, string client_name, string client_version, HttpMessageHandler handler)
            : base(server_url, api_key, client_name, client_version, handler)
        {
        }

        public async Task<IEnumerable<IndexingPage>> GetPages(CancellationToken cancellation_token = default)
        {
            return (await GetAsync("api/pages", cancellation_token).ConfigureAwait(false)).ToObject<List<IndexingPage>>();
        }

        /// <summary>All queue types of the page, or only the shared ones when filter is "shared".</summary>
        public async Task<IEnumerable<QueueType>> GetQueueTypes(string page_id, string filter, CancellationToken cancellation_token = default)
        {
            var path = $"api/pages/{Escape(page_id)}/queue-types" + (filter == null ? "" : "?filter=" + Escape(filter));
            return (await GetAsync(path, cancellation_token).ConfigureAwait(false)).ToObject<List<QueueType>>();
        }

        /// <summary>The queues of a queue type, only those of that name when a name is given.</summary>
        public async Task<IEnumerable<Queue>> GetQueues(string page_id, Guid? type_id, string name, CancellationToken cancellation_token = default)
        {
            var path = $"api/queue-types/{type_id}/queues" + (name == null ? "" : "?name=" + Escape(name));
            return (await GetAsync(path, cancellation_token).ConfigureAwait(false)).ToObject<List<Queue>>();
        }

        public async Task<Queue> CreateQueue(Guid type_id, string name, CancellationToken cancellation_token = default)
        {
            var json = await PostAsync($"api/queue-types/{type_id}/queues", new JObject { ["name"] = name }, cancellation_token).ConfigureAwait(false);
            return json.ToObject<Queue>();
        }

        public async Task<Guid> UploadFile(Target target, string file_name, Stream content, CancellationToken cancellation_token, IMetadataCollection metadata = null, string content_type = null, IEnumerable<Note> notes = null)
        {
            var bytes = new MemoryStream();
            await content.CopyToAsync(bytes).ConfigureAwait(false);
            var body = new JObject
            {
                ["target"] = JObject.FromObject(target),
                ["fileName"] = file_name,
                ["content"] = Convert.ToBase64String(bytes.ToArray()),
                ["metadata"] = MetadataCollection.ToJson(metadata),
                ["notes"] = JArray.FromObject(notes ?? Enumerable.Empty<Note>(), JsonSerializer.Create(new JsonSerializerSettings { Converters = { new StringEnumConverter() } }))
            };
            return (Guid)(await PostAsync("api/documents", body, cancellation_token).ConfigureAwait(false))["id"];
        }
    }
}

namespace PriraTor.WebApps.SDK.Pages.Forms
{
    public class SavedForm
    {
        public string Token { get; set; }
    }

    public class FormsClient : ApiClient
    {
        public FormsClient(string server_url, string api_key, string client_name, string client_version, HttpMessageHandler handler)
            : base(server_url, api_key, client_name, client_version, handler)
        {
        }

        public async Task<SavedForm> CreatedSavedForm(string page_id, string notification_address, CancellationToken cancellation_token, IMetadataCollection metadata = null, Guid? campaign_id = null)
        {
            var body = new JObject
            {
                ["pageId"] = page_id,
                ["notificationAddress"] = notification_address,
                ["campaignId"] = campaign_id,
                ["metadata"] = MetadataCollection.ToJson(metadata)
            };
            return (await PostAsync("api/forms", body, cancellation_token).ConfigureAwait(false)).ToObject<SavedForm>();
        }
    }
}
