/*
 * Checks the Norvetra client against the in-process TestServer. It covers connecting with good,
 * wrong and missing credentials, listing pages, queue types and queues, and resolving or creating
 * queues by name. It also covers uploading a file with metadata and notes, reading the upload
 * field definitions, and creating a DFA form. Client results carry Success, Value and
 * ErrorMessage. The tests also read the server's stored Documents and Forms as JSON to see exactly
 * what was sent. Each test has its own server, so changes such as created queues do not leak
 * between tests.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PriraTor.Connectors.Norvetra.Client;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.WebApps.Metadata;
using PriraTor.WebApps.Metadata.Values;
using PriraTor.WebApps.Pages.Indexing;
using Xunit;

namespace PriraTor.Connectors.Norvetra.Tests
{
    public class ConnectionTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose() => _server.Dispose();

        [Fact]
        public void KnownKeyConnectsAndUnknownKeyIsNotVerified()
        {
            // Connect uses the demo key, and the log records the connected user.
            Assert.Equal(_server.Url, _server.Connect().ConnectionParams.ServerUrl);
            Assert.Contains("Connection successful using Demo User", _server.Log.ToString());

            // A wrong key does reach the server and fails verification; CreateClient reports this
            // by returning false and a null client.
            var wrong = new ConnectionParamsBase { ServerUrl = _server.Url, ApiKey = "wrong" };
            var result = new NorvetraClient(new Context(_server.Log)).ConnectAsync(wrong).Result;
            Assert.False(result.Success);
            Assert.Equal("User credentials could not be verified.", result.ErrorMessage);
            Assert.False(new Connector().CreateClient(new Context(_server.Log), wrong, out var client));
            Assert.Null(client);
        }

        [Theory]
        [InlineData(false, "demo-key")]
        [InlineData(true, null)]
        [InlineData(true, "")]
        public void MissingServerUrlOrKeyIsRefusedBeforeAnyCall(bool with_url, string api_key)
        {
            // Rows cover a missing url, a null key and an empty key.
            var connection = new ConnectionParamsBase { ServerUrl = with_url ? _server.Url : null, ApiKey = api_key };
            Assert.False(new Connector().CreateClient(new Context(_server.Log), connection, out var client));
            Assert.Null(client);
            Assert.Contains("Connection settings are invalid", _server.Log.ToString());
            // The log holds the validation message but not the server's verification error.
            Assert.DoesNotContain("could not be verified", _server.Log.ToString());
        }

        [Fact]
        public void PagesQueueTypesAndQueues()
        {
            var client = _server.Connect();
            // Pages are listed by id, queue types by page id, and queues by the queue type guid as
            // a string.
            Assert.Equal(new[] { "invoices", "claims" }, client.GetRiaPagesAsync().Result.Value.Select(p => p.Id));
            Assert.Equal(new[] { "Approval", "Intake" }, client.GetQueueTypesAsync("invoices").Result.Value.Select(t => t.Name));
            Assert.Equal(new[] { "Inbox", "Escalated" }, client.GetQueuesAsync(TestServer.APPROVAL).Result.Value.Select(q => q.Name));

            // An unknown page yields a failed result carrying the server's message instead of
            // throwing.
            var missing = client.GetQueueTypesAsync("nope").Result;
            Assert.False(missing.Success);
            Assert.Equal("Page 'nope' was not found.", missing.ErrorMessage);
        }

        [Fact]
        public void GetOrCreateQueueByName()
        {
            var client = _server.Connect();
            // Helpers: Queue takes an optional queue type id and returns the resolved queue's id;
            // Error passes no type and returns the error text.
            Guid Queue(Guid? type_id, string name) => client.GetOrCreateQueueByNameAsync(type_id, "invoices", name).Result.Value.Id;
            string Error(string name) => client.GetOrCreateQueueByNameAsync(null, "invoices", name).Result.ErrorMessage;

            // By type id: found whatever the case, else created once.
            Assert.Equal(new Guid(TestServer.INBOX), Queue(new Guid(TestServer.APPROVAL), "INBOX"));
            // An unknown name creates a queue; asking again returns the same id, and the new queue
            // is listed under Approval.
            var created = Queue(new Guid(TestServer.APPROVAL), "Month End");
            Assert.Equal(created, Queue(new Guid(TestServer.APPROVAL), "Month End"));
            Assert.Contains("Month End", client.GetQueuesAsync(TestServer.APPROVAL).Result.Value.Select(q => q.Name));

            // "Type || Queue" on the page, found or created under that type.
            Assert.Equal(new Guid(TestServer.ESCALATED), Queue(null, "Approval || Escalated"));
            // Spaces around both parts are trimmed, so " Approval ||Fresh " creates "Fresh" under
            // Approval.
            var fresh = Queue(null, " Approval ||Fresh ");
            Assert.Equal(fresh, client.GetQueuesAsync(TestServer.APPROVAL).Result.Value.Single(q => q.Name == "Fresh").Id);

            // A bare name is a shared queue type, whose "default" queue is taken.
            Assert.Equal(new Guid(TestServer.INTAKE_DEFAULT), Queue(null, "Intake"));
            // Approval is a queue type of the page but is not found as a shared type, so the
            // bare-name form fails.
            Assert.Equal("Could not locate shared queue type with name 'Approval'.", Error("Approval"));
            Assert.Equal("Could not locate queue type with name 'Nowhere'.", Error("Nowhere || Inbox"));
            // Three parts are refused with a count error.
            Assert.Equal("Unexpected number of results when trying to determine queue type name and queue name.", Error("A || B || C"));
        }

        [Fact]
        public void UploadStoresTheFileWithItsMetadataAndNotes()
        {
            var client = _server.Connect();
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "scanned page");
            // Metadata is one single item plus a collection holding one Tag; there is one
            // high-priority sticky note.
            var tags = new CollectionMetadataItem("Tags", new IMetaDataItem[] { new SingleMetadataItem("Tag", "a") });
            var metadata = new MetadataCollection(new IMetaDataItem[] { new SingleMetadataItem("InvoiceNumber", "INV-1"), tags });
            var notes = new[] { new Note { Title = "T", Message = "M", Priority = Priority.High, Sticky = true } };

            // After the page id come no queue type, the Inbox queue, two nulls, then the file
            // path, metadata and notes.
            var result = client.UploadAsync("invoices", null, new Guid(TestServer.INBOX), null, null, path, metadata, notes).Result;

            var document = _server.Server.Documents.Single();
            Assert.Equal(result.Value.ToString(), (string)document["id"]);
            Assert.Equal(Path.GetFileName(path), (string)document["fileName"]);
            // The stored size is the byte count of "scanned page", 12 in ASCII.
            Assert.Equal(12, (int)document["size"]);
            Assert.Equal(TestServer.INBOX, (string)document["target"]["QueueId"]);
            Assert.Equal("INV-1", (string)document["metadata"][0]["value"]);
            Assert.Equal("a", (string)document["metadata"][1]["items"][0]["value"]);
            // Notes are stored with Priority as its name and a null Icon when none was given.
            Assert.Equal(JObject.Parse("{'Title':'T','Message':'M','Icon':null,'Priority':'High','Sticky':true}"), document["notes"][0]);

            // Guid.Empty names no queue, so this upload fails and the server still holds a single
            // document.
            var unknown = client.UploadAsync("invoices", null, Guid.Empty, null, null, path, metadata).Result;
            Assert.Equal($"Queue '{Guid.Empty}' was not found.", unknown.ErrorMessage);
            Assert.Single(_server.Server.Documents);
        }

        [Fact]
        public void UploadFieldsAndDfaForm()
        {
            var client = _server.Connect();
            // The invoices page defines, in order, a single field, a collection whose member is
            // Tag, and an object with members Name and Phones.
            var definitions = client.GetUploadFieldsAsync("invoices").Result.Value.ToList();
            Assert.IsType<SingleMetadataDefinitionModel>(definitions[0]);
            Assert.Equal("Tag", ((CollectionMetadataDefinitionModel)definitions[1]).Member.Id);
            Assert.Equal(new[] { "Name", "Phones" }, ((ObjectMetadataDefinitionModel)definitions[2]).Members.Select(m => m.Id));

            var campaign = Guid.NewGuid();
            var metadata = new MetadataCollection(new IMetaDataItem[] { new SingleMetadataItem("ClaimNumber", "CL-1") });
            // Takes the page id, metadata, campaign id and notification address, and returns the
            // token the server stored.
            var form = client.CreateDfaFormAsync("claims", metadata, campaign, "a@example.com").Result.Value;

            var stored = _server.Server.Forms.Single();
            Assert.Equal(form.Token, (string)stored["token"]);
            Assert.Equal("claims", (string)stored["pageId"]);
            Assert.Equal(campaign, (Guid)stored["campaignId"]);
            Assert.Equal("a@example.com", (string)stored["notificationAddress"]);
            Assert.Equal("CL-1", (string)stored["metadata"][0]["value"]);
        }
    }
}
