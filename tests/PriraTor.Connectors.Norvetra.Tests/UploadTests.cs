/*
 * Covers the upload actions RiaUpload and DfaUpload, both through the example host and by calling
 * the providers directly. Host runs write settings text with [connection], [action] and [fields]
 * sections. They check the exit code, the output lines reporting returned references, and what the
 * server stored in Documents or Forms. Field keys use a path form: "Tags/Tag" and
 * "Tags#2:Multi/Tag" produce two items of one Tags collection, and "Notes/N1:Note/Title" names a
 * note instance. The direct tests build FieldSetDefinition and FieldSet objects. They pin down
 * which source connection parameters come from, how fields become metadata, and how custom
 * definitions are merged with the page's fields.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PriraTor.Connectors.Norvetra.Client;
using PriraTor.Connectors.Norvetra.Client.Actions;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.WebApps.Metadata.Values;
using Xunit;

namespace PriraTor.Connectors.Norvetra.Tests
{
    public class UploadTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();
        /// <summary>
        /// A 12-character file written in the constructor and deleted in Dispose.
        /// </summary>
        private readonly string _document = Path.GetTempFileName();

        public UploadTests()
        {
            File.WriteAllText(_document, "scanned page");
        }

        public void Dispose()
        {
            _server.Dispose();
            File.Delete(_document);
        }

        /// <summary>A RIA upload with the connection settings merged and these field values.</summary>
        private (int Code, string Output) RiaUpload(string fields)
        {
            // The key "{key}" is filled from [variables] with demo-key; MergeConnection lets the
            // page id in the fields combine with the connection's url and key.
            return _server.RunHost(_server.Connection("{key}") + "[variables]\nkey = demo-key\n[action]\nMergeConnection = true\n[fields]\nPageId = Invoices || invoices\n" + fields, "", "upload", "RiaUpload", _document);
        }

        [Fact]
        public void RiaUploadSendsTheDocumentWithMetadataAndNotes()
        {
            // The document is held open by a reader meanwhile.
            int code;
            string output;
            // The upload has to succeed while another handle holds the file open for reading.
            using (File.OpenRead(_document))
                (code, output) = RiaUpload("Queue By Name = Approval || Month End\nInvoiceNumber = INV-1\nTags/Tag = a\nTags#2:Multi/Tag = b\nSupplier/Name = Acme\nSupplier/Phones/Phone = 555\nNotes/N1:Note/Title = T\nNotes/N1:Note/Message = M\n");

            Assert.Equal(0, code);
            var document = _server.Server.Documents.Single();
            // Each returned reference is printed as code, label, value and kind, separated by
            // tabs.
            Assert.Contains($"DOCID\tDocument ID\t{document["id"]}\tReference", output);
            Assert.Equal(12, (int)document["size"]);
            var month_end = _server.Connect().GetQueuesAsync(TestServer.APPROVAL).Result.Value.Single(q => q.Name == "Month End");
            Assert.Equal(month_end.Id.ToString(), (string)document["target"]["QueueId"]);
            // Metadata keeps field order: both Tags entries merge into one collection, and
            // Supplier becomes an object whose Phones is a nested collection.
            Assert.Equal(JArray.Parse(@"[
                {'id':'InvoiceNumber','name':'InvoiceNumber','type':'single','value':'INV-1'},
                {'id':'Tags','name':'Tags','type':'collection','items':[
                    {'id':'Tag','name':'Tag','type':'single','value':'a'},{'id':'Tag','name':'Tag','type':'single','value':'b'}]},
                {'id':'Supplier','name':'Supplier','type':'object','items':[
                    {'id':'Name','name':'Name','type':'single','value':'Acme'},
                    {'id':'Phones','name':'Phones','type':'collection','items':[{'id':'Phone','name':'Phone','type':'single','value':'555'}]}]}]"),
                document["metadata"]);
            // With only a title and message, the note gets Information priority and is not sticky.
            Assert.Equal(new[] { "T M Information False" }, document["notes"].Select(n => $"{n["Title"]} {n["Message"]} {n["Priority"]} {n["Sticky"]}"));
        }

        [Fact]
        public void DfaUploadCreatesASavedForm()
        {
            // Here the page id is an action setting and the campaign is given as "Name || guid";
            // merging supplies the connection url and key.
            var ini = _server.Connection() + "[action]\nPageId = Claims || claims\nMergeConnection = true\n[fields]\nCampaignId = Spring || 5e0c2f7a-1b3d-4e5f-8a9b-0c1d2e3f4a5b\nNotificationAddress = a@example.com\nClaimNumber = CL-1\n";
            var (code, output) = _server.RunHost(ini, "", "upload", "DfaUpload", _document);

            Assert.Equal(0, code);
            var form = _server.Server.Forms.Single();
            // A DFA upload reports the form token with kind Modeless.
            Assert.Contains($"FORMTOKEN\tForm Token\t{form["token"]}\tModeless", output);
            Assert.Equal("claims", (string)form["pageId"]);
            Assert.Equal("5e0c2f7a-1b3d-4e5f-8a9b-0c1d2e3f4a5b", (string)form["campaignId"]);
            Assert.Equal("a@example.com", (string)form["notificationAddress"]);
            // Only the custom field becomes form metadata; campaign and notification address are
            // stored as properties of their own.
            Assert.Equal(new[] { "ClaimNumber=CL-1" }, form["metadata"].Select(m => $"{m["id"]}={m["value"]}"));
        }

        [Theory]
        [InlineData("RiaUpload", "ServerUrl ApiKey PageId QueueId QueueTypeId Queue By Name ItemId StageId Notes")]
        [InlineData("DfaUpload", "ServerUrl ApiKey PageId CampaignId NotificationAddress")]
        public void FieldsAreTheBuiltinsThenTheCustomFieldsOfThePage(string action, string builtins)
        {
            // The fields command prints the builtin fields, then the templates, then the page's
            // custom fields, indenting each line by its nesting depth.
            var (_, output) = _server.RunHost(_server.Connection() + "[action]\nMergeConnection = true\nPageId = Invoices || invoices\n", "", "fields", action);
            var lines = TestServer.Lines(output);

            Assert.Equal(new[] { "GetBuiltinUploadFields: Success", "GetCustomUploadFields: Success", "builtin:" }, lines.Take(3));
            // Keeps lines before "templates:" with exactly two leading spaces, the top-level
            // builtins, and cuts each at " =" or " (", so "  PageId = x" gives "PageId".
            Assert.Equal(builtins, string.Join(" ", lines.Skip(3).TakeWhile(l => l != "templates:").Where(l => l.StartsWith("  ") && !l.StartsWith("   ")).Select(l => l.Trim().Split(new[] { " =", " (" }, StringSplitOptions.None)[0])));
            var custom = lines.SkipWhile(l => l != "custom:").ToList();
            Assert.Contains("  InvoiceNumber = ", custom);
            // Collections and objects print as sets built from the Multi or Object template, with
            // their members one level deeper.
            Assert.Contains("  Tags (set from Multi)", custom);
            Assert.Contains("    Tag = ", custom);
            Assert.Contains("  Supplier (set from Object)", custom);
            Assert.Contains("    Phones (set from Multi)", custom);
        }

        [Theory]
        [InlineData("RiaUpload", "PageId", "RIA Pages\nClaims\nOK\n", "Claims || claims")]
        [InlineData("DfaUpload", "PageId", "RIA Pages\nInvoices\nOK\n", "Invoices || invoices")]
        [InlineData("RiaUpload", "QueueTypeId", "RIA Pages\nInvoices\nIntake\nOK\n", "Intake || " + TestServer.INTAKE)]
        [InlineData("RiaUpload", "QueueId", "RIA Pages\nInvoices\nApproval\nInbox\nOK\n", "Inbox || " + TestServer.INBOX)]
        [InlineData("RiaUpload", "Priority", "Urgent\nHigh\n", "High")]
        public void BrowseFieldGivesTheSerialisedPick(string action, string field, string input, string value)
        {
            // browse-field opens the browse for one field of the action and prints "Field =
            // value".
            var (code, output) = _server.RunHost(_server.Connection(), input, "browse-field", action, field);
            Assert.Equal(0, code);
            Assert.Contains("BrowseStaticFieldValue: Success", output);
            Assert.Contains($"{field} = {value}", output);
        }

        [Theory]
        [InlineData("RiaUpload")]
        [InlineData("DfaUpload")]
        public void BrowseSettingPageId(string action)
        {
            // PageId can also be browsed as an action setting of both upload actions.
            var (code, output) = _server.RunHost(_server.Connection(), "RIA Pages\nClaims\nOK\n", "browse-setting", action, "PageId");
            Assert.Equal(0, code);
            Assert.EndsWith("PageId = Claims || claims", output.Trim());
        }

        /// <summary>
        /// Rows: an explicit queue id wins over Queue By Name; a queue type id turns a bare name
        /// into a queue of that type, matched regardless of case; "Type || Queue" resolves on the
        /// page; a bare name alone takes the shared type's default queue.
        /// </summary>
        [Theory]
        [InlineData("QueueId = Inbox || " + TestServer.INBOX + "\nQueue By Name = Approval || Other\n", TestServer.INBOX)]
        [InlineData("QueueTypeId = Approval || " + TestServer.APPROVAL + "\nQueue By Name = escalated\n", TestServer.ESCALATED)]
        [InlineData("Queue By Name = Approval || Escalated\n", TestServer.ESCALATED)]
        [InlineData("Queue By Name = Intake\n", TestServer.INTAKE_DEFAULT)]
        public void QueueIsTakenFromTheIdThenByNameUnderTheTypeThenOnThePage(string fields, string queue_id)
        {
            Assert.Equal(0, RiaUpload(fields).Code);
            Assert.Equal(queue_id, (string)_server.Server.Documents.Single()["target"]["QueueId"]);
            // In the first row the by-name value must not create the queue "Other", because the id
            // is used instead.
            Assert.DoesNotContain("Other", _server.Connect().GetQueuesAsync(TestServer.APPROVAL).Result.Value.Select(q => q.Name));
        }

        [Fact]
        public void QueueByNameFailsWithItsMessage()
        {
            Assert.Equal(1, RiaUpload("Queue By Name = Nowhere || Inbox\n").Code);
            // Queue resolution errors end the run with code 1 and are logged as user errors.
            Assert.Contains("[User error] Could not locate queue type with name 'Nowhere'.", _server.Log.ToString());

            // Without merging, the page id in the fields is not used when they hold no server url.
            var (code, _) = _server.RunHost(_server.Connection() + "[fields]\nPageId = Invoices || invoices\nQueue By Name = Intake\n", "", "upload", "RiaUpload", _document);
            // Without MergeConnection the connection settings are taken and the fields' page id is
            // not, so a bare name has nothing to resolve against and no document is stored.
            Assert.Equal(1, code);
            Assert.Contains("[User error] A valid Queue Type Id or Page Id is required to find queues by name.", _server.Log.ToString());
            Assert.Empty(_server.Server.Documents);
        }

        [Fact]
        public void NotesDefaultsAndPriorityFallback()
        {
            // N1 has no message and is dropped; N2's invalid priority falls back to Information;
            // N3 keeps an empty message because its ignore flag is FALSE; N4 sets every property.
            RiaUpload("Queue By Name = Intake\n" +
                      "Notes/N1:Note/Title = No message, left out\n" +
                      "Notes/N2:Note/Message = Bad priority\nNotes/N2:Note/Priority = Urgent\n" +
                      "Notes/N3:Note/Title = Kept\nNotes/N3:Note/Ignore when Message is Empty = FALSE\n" +
                      "Notes/N4:Note/Message = Pinned\nNotes/N4:Note/Priority = High\nNotes/N4:Note/Sticky = True\nNotes/N4:Note/Icon = pin\n");

            // Each note renders as Title|Message|Priority|Sticky|Icon, with empty text for values
            // that are absent.
            Assert.Equal(new[] { "|Bad priority|Information|False|", "Kept||Information|False|", "|Pinned|High|True|pin" },
                _server.Server.Documents.Single()["notes"].Select(n => $"{n["Title"]}|{n["Message"]}|{n["Priority"]}|{n["Sticky"]}|{n["Icon"]}"));
            // The invalid priority is logged while the upload still stores its document.
            Assert.Contains("Urgent is not a valid value for a Note Priority", _server.Log.ToString());
        }

        /// <summary>A RIA provider with the connection and upload settings that it and the connector define.</summary>
        private (Context, RiaUploadProvider, Settings, Settings) Defined()
        {
            // Connection settings are defined by the connector and upload settings by the
            // provider, as the host prepares them.
            var context = new Context(_server.Log);
            var provider = new RiaUploadProvider(new Connector());
            var connection = new Settings();
            new Connector().SettingDefinitions(context, connection);
            var upload = new Settings();
            provider.SettingDefinitions(context, upload);
            return (context, provider, connection, upload);
        }

        [Fact]
        public void ConnectionParametersComeFromFieldsThenConnectionThenUploadSettingsOrAllMerged()
        {
            var (context, provider, connection, upload) = Defined();
            // ServerUrl, ApiKey and QueueTypeId are added to the upload settings so that each
            // source holds its own values.
            upload.AddTextSetting("ServerUrl", "", "", ConnectorTextBoxValidations.None, "upload-url", "", "");
            upload.AddTextSetting("ApiKey", "", "", ConnectorTextBoxValidations.None, "upload-key", "", "");
            upload.AddTextSetting("QueueTypeId", "", "", ConnectorTextBoxValidations.None, "Approval || " + TestServer.APPROVAL, "", "");
            ((Setting)upload["PageId"]).Value = "Claims || claims";
            var definition = new FieldSetDefinition("Upload");
            // The builtin definitions give the field set its ServerUrl and ApiKey fields and its
            // Notes set.
            provider.GetBuiltinUploadFields(context, connection, upload, definition);
            var fields = new FieldSet("Upload", definition);
            // merge chooses between taking a single source whole and combining sources value by
            // value.
            ConnectionParamsRia Params(bool merge) => (ConnectionParamsRia)provider.GetConnectionParams(merge, context, connection, upload, fields);

            // With empty fields and connection, the upload settings supply the url and key.
            Assert.Equal("upload-url upload-key", $"{Params(false).ServerUrl} {Params(false).ApiKey}");
            ((Setting)connection["ServerUrl"]).Value = "connection-url";
            ((Setting)connection["ApiKey"]).Value = "connection-key";
            ((Setting)connection["Ignore SSL Certificate Errors"]).Value = "true";
            // A connection url and key take precedence over the upload settings.
            Assert.Equal("connection-url connection-key", $"{Params(false).ServerUrl} {Params(false).ApiKey}");
            fields.SetValue("ServerUrl", "field-url");
            fields.SetValue("ApiKey", "field-key");
            // Field values come first; the page id is then empty because neither fields nor
            // connection have one, while the SSL flag still comes from the connection.
            Assert.Equal("field-url field-key  True", $"{Params(false).ServerUrl} {Params(false).ApiKey} {Params(false).PageId?.Id} {Params(false).IgnoreSSLCertificateErrors}");

            fields.SetValue("ApiKey", "");
            var merged = Params(true);
            // Merged, each value comes from the first source that has it: url from the fields, the
            // cleared key from the connection, page and queue type from the upload settings.
            Assert.Equal("field-url connection-key claims " + TestServer.APPROVAL, $"{merged.ServerUrl} {merged.ApiKey} {merged.PageId.Id} {merged.QueueTypeId.Id}");

            // Both providers read the connection fields of the root set from a nested set.
            var notes = fields.BuiltinFieldSets["Notes"];
            fields.SetValue("ApiKey", "field-key");
            // From the nested Notes set, both providers still find ServerUrl in the root set.
            Assert.Equal("field-url", provider.GetConnectionParams(false, context, connection, upload, notes).ServerUrl);
            Assert.Equal("field-url", new DfaUploadProvider(new Connector()).GetConnectionParams(false, context, connection, upload, notes).ServerUrl);
        }

        [Fact]
        public void ReadActionFieldsMergesMultiSetsByNameAndSkipsIgnored()
        {
            var definition = new FieldSetDefinition("Upload");
            // Fills the definition with the base fields and templates such as Multi and Object;
            // the other arguments are null here.
            BaseUploadProvider.BaseFields.BaseGetBuiltinUploadFields(null, null, null, definition);
            var templates = definition.Templates.FieldSets;
            var fields = new FieldSet("Upload", definition);
            fields.SetValue("Single", "1");
            fields.SetValue("Skipped", "x");
            ((TargetField)fields.Fields["Skipped"]).IsIgnored = true;
            // Two sets named Tags built from Multi merge into one collection; the second one also
            // holds an Object item.
            fields.AddFieldSet("Tags", templates["Multi"], true).SetValue("Tag", "a");
            var second = fields.AddFieldSet("Tags", templates["Multi"], true);
            second.SetValue("Tag", "b");
            second.AddFieldSet("Item", ((FieldSetDefinition)templates["Multi"]).Templates.FieldSets["Object"], false).SetValue("Name", "c");
            var supplier = fields.AddFieldSet("Supplier", templates["Object"], true);
            // Item10 is added before Item2, yet the result lists Item2 first.
            supplier.AddFieldSet("Item10", templates["Object"], false).SetValue("N", "10");
            supplier.AddFieldSet("Item2", templates["Object"], false).SetValue("N", "2");
            fields.AddFieldSet("Ignored", templates["Object"], true).IsIgnored = true;

            var metadata = new BaseUploadProvider.BaseFields(fields).ReadActionFields().ToList();

            // Top-level order follows the field set, without the ignored entries.
            Assert.Equal(new[] { "Single", "Tags", "Supplier" }, metadata.Select(m => m.Id));
            Assert.Equal(new[] { "a", "b" }, ((CollectionMetadataItem)metadata[1]).OfType<SingleMetadataItem>().Select(i => i.Value));
            // Index 2 of the merged Tags collection is the Object item of the second set, whose
            // first member is Name = c.
            Assert.Equal("c", ((SingleMetadataItem)((ObjectMetadataItem)((CollectionMetadataItem)metadata[1])[2])[0]).Value);
            Assert.Equal(new[] { "Item2", "Item10" }, ((ObjectMetadataItem)metadata[2]).Select(i => i.Id));

            second.AddFieldSet("Nested", templates["Multi"], false);
            // A Multi set nested inside a Multi set makes reading throw with this message.
            Assert.Equal("Invalid template type, only object is supported", Assert.Throws<Exception>(() => new BaseUploadProvider.BaseFields(fields).ReadActionFields()).Message);
        }

        [Fact]
        public void CustomFieldsBuilderKeepsExistingNames()
        {
            var (context, provider, connection, upload) = Defined();
            ((Setting)connection["ServerUrl"]).Value = _server.Url;
            ((Setting)connection["ApiKey"]).Value = "demo-key";
            var definition = new FieldSetDefinition("Upload");
            provider.GetBuiltinUploadFields(context, connection, upload, definition);
            // Shares the builtin templates so that existing sets can be checked against Multi and
            // Object.
            var custom = new FieldSetDefinition("Custom") { Templates = definition.Templates };
            // Existing definitions: InvoiceNumber with its own default, and Tags built from Object
            // instead of Multi.
            custom.AddField("InvoiceNumber", "mine", false, new[] { "String" }, "String");
            custom.AddFieldSet("Tags", definition.Templates.FieldSets["Object"]);
            var fields = new FieldSet("Upload", definition);
            fields.SetValue("PageId", "Invoices || invoices");
            fields.SetValue("ServerUrl", _server.Url);
            fields.SetValue("ApiKey", "demo-key");

            Assert.Equal(ActionResult.Success, provider.GetCustomUploadFields(context, connection, upload, fields, custom));
            // A second run must not add duplicate definitions.
            Assert.Equal(ActionResult.Success, provider.GetCustomUploadFields(context, connection, upload, fields, custom));

            Assert.Equal(new[] { "InvoiceNumber", "Tags", "Supplier" }, custom.Select(c => c.Name));
            // The existing InvoiceNumber keeps its own default.
            Assert.Equal("mine", ((FieldDefinition)custom["InvoiceNumber"]).DefaultValue);
            // Tags keeps its mismatched Object shape and stays empty; the mismatch is only logged.
            Assert.Empty((FieldSetDefinition)custom["Tags"]);
            Assert.Equal(new[] { "Name", "Phones" }, ((FieldSetDefinition)custom["Supplier"]).Select(c => c.Name));
            Assert.Contains("Collection field set 'Tags' is not derrived from Multi template", _server.Log.ToString());
            // For a nested set such as Notes, the provider returns Nothing.
            Assert.Equal(ActionResult.Nothing, provider.GetCustomUploadFields(context, connection, upload, fields.BuiltinFieldSets["Notes"], custom));

            // Single fields named as the server's collection and object stay single.
            custom = new FieldSetDefinition("Custom") { Templates = definition.Templates };
            custom.AddField("Tags", "", false, new[] { "String" }, "String");
            custom.AddField("Supplier", "", false, new[] { "String" }, "String");
            Assert.Equal(ActionResult.Success, provider.GetCustomUploadFields(context, connection, upload, fields, custom));
            // Single fields named like the server's collection and object stay single, and
            // InvoiceNumber is appended after them.
            Assert.Equal(new[] { "Tags", "Supplier", "InvoiceNumber" }, custom.Select(c => c.Name));
            Assert.Contains("Object field set 'Supplier' is not derrived from Object template", _server.Log.ToString());
        }
    }
}
