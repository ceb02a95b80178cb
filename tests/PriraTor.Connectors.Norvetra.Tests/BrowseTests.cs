/*
 * Exercises the Norvetra browse actions end to end. Some tests drive the example host through
 * TestServer.RunHost and check the exit code and the end of the printed output; standard input
 * lines act as the dialog's choices. Others build a NorvetraBrowseWindowMediator on a live client
 * and inspect the items it yields. xUnit creates a new instance of the class per test, so each
 * test gets its own freshly seeded TestServer, which is disposed afterwards. Picked values are
 * checked in their serialised "Name || id" form, the same form the settings text takes as input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Norvetra.Client;
using PriraTor.Connectors.Norvetra.Client.Actions;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Norvetra.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using Xunit;

namespace PriraTor.Connectors.Norvetra.Tests
{
    public class BrowseTests : IDisposable
    {
        /// <summary>
        /// Started by its constructor; since xUnit builds a new instance per test, every test has a
        /// server of its own, stopped in Dispose.
        /// </summary>
        private readonly TestServer _server = new TestServer();

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Builds settings text from the [connection] section with the default key plus an [action]
        /// section, e.g. Settings("PageId = Invoices || invoices\n").
        /// </summary>
        private string Settings(string action) => _server.Connection() + "[action]\n" + action;

        [Fact]
        public void PageKfiPicksAPageAndCancelKeepsTheValue()
        {
            // Input lines answer the dialog in order (open "RIA Pages", select "Claims", confirm
            // with OK); the trailing arguments name the host command and the action.
            var (code, output) = _server.RunHost(Settings(""), "RIA Pages\nClaims\nOK\n", "kfi", "PageKfi");
            Assert.Equal(0, code);
            // A successful pick is printed as "Name || id".
            Assert.EndsWith("ShowBrowseDialog: Success\ndisplay values: Claims || claims", output.Trim());

            (code, output) = _server.RunHost(Settings(""), "RIA Pages\nCancel\n", "kfi", "PageKfi", "Old || old");
            // Cancelling exits with code 1 and keeps the earlier value, passed in as the last
            // argument.
            Assert.Equal(1, code);
            Assert.EndsWith("ShowBrowseDialog: Cancelled\ndisplay values: Old || old", output.Trim());
        }

        [Fact]
        public void QueueTypeKfiOpensAtThePageOfItsSettings()
        {
            // With a page in the settings the dialog starts inside that page, so the second output
            // line is the path down to it and only the queue type is chosen.
            var (_, output) = _server.RunHost(Settings("PageId = Invoices || invoices\n"), "Intake\nOK\n", "kfi", "QueueTypeKfi");
            Assert.Equal("Path: Pages / RIA Pages / Invoices", TestServer.Lines(output)[1]);
            Assert.EndsWith("display values: Intake || " + TestServer.INTAKE, output.Trim());

            // Without a page it opens at the RIA pages.
            (_, output) = _server.RunHost(Settings(""), "Invoices\nIntake\nOK\n", "kfi", "QueueTypeKfi");
            // Here the first input line has to open Invoices before Intake can be picked.
            Assert.EndsWith("display values: Intake || " + TestServer.INTAKE, output.Trim());
        }

        [Fact]
        public void QueueKfiOpensAtTheQueueTypeOfItsSettings()
        {
            // With both page and queue type set, the dialog opens at Approval and a queue is
            // picked straight away.
            var (_, output) = _server.RunHost(Settings("PageId = Invoices || invoices\nQueueTypeId = Approval || " + TestServer.APPROVAL + "\n"), "Escalated\nOK\n", "kfi", "QueueKfi");
            Assert.Equal("Path: Pages / RIA Pages / Invoices / Approval", TestServer.Lines(output)[1]);
            Assert.EndsWith("display values: Escalated || " + TestServer.ESCALATED, output.Trim());
        }

        /// <summary>
        /// Each row gives the action, the setting being browsed, the choices made from the root and
        /// the expected serialised value.
        /// </summary>
        [Theory]
        [InlineData("QueueTypeKfi", "PageId", "RIA Pages\nClaims\nOK\n", "Claims || claims")]
        [InlineData("QueueKfi", "PageId", "RIA Pages\nClaims\nOK\n", "Claims || claims")]
        [InlineData("QueueKfi", "QueueTypeId", "RIA Pages\nInvoices\nApproval\nOK\n", "Approval || " + TestServer.APPROVAL)]
        public void BrowseSettingsOfTheBrowseFields(string action, string setting, string input, string value)
        {
            // browse-setting opens the dialog for one action setting and ends its output with
            // "Setting = value" on success.
            var (code, output) = _server.RunHost(Settings(""), input, "browse-setting", action, setting);
            Assert.Equal(0, code);
            Assert.EndsWith($"{setting} = {value}", output.Trim());

            (code, output) = _server.RunHost(_server.Connection("wrong"), input, "browse-setting", action, setting);
            // With a key the server rejects, the host prints only Cancelled.
            Assert.Equal("Cancelled", output.Trim());
        }

        /// <summary>
        /// Subclass that exposes GenerateSettings and GetConnectionParams of QueueTypeKfiBrowse so
        /// the test can call them directly.
        /// </summary>
        private class ConnectionOf : QueueTypeKfiBrowse
        {
            public ConnectionOf() : base(new Connector())
            {
            }

            public ConnectionParamsBase Params(IContext context, ISettings connection, ISettings field_settings)
            {
                // The field settings are loaded into a freshly generated settings object first,
                // because GetConnectionParams takes that object alongside the raw connection and
                // field settings.
                var settings = GenerateSettings();
                settings.Load(context, field_settings);
                return GetConnectionParams(context, settings, connection, field_settings);
            }
        }

        [Fact]
        public void QueueTypeKfiConnectionIsTheConnectionSettingsElseTheFieldSettingsOrBothMerged()
        {
            // Defines the connector's connection settings and the browse's field settings, then
            // gives the field settings their own ServerUrl and ApiKey to compete with the
            // connection.
            var context = new Context(_server.Log);
            var connection = new Settings();
            new Connector().SettingDefinitions(context, connection);
            var field_settings = new Settings();
            new QueueTypeKfiBrowse(new Connector()).SettingDefinitions(context, field_settings);
            field_settings.AddTextSetting("ServerUrl", "", "", ConnectorTextBoxValidations.None, "field-url", "", "");
            field_settings.AddTextSetting("ApiKey", "", "", ConnectorTextBoxValidations.None, "field-key", "", "");
            ((Setting)field_settings["PageId"]).Value = "Claims || claims";
            ((Setting)connection["ApiKey"]).Value = "connection-key";
            var browse = new ConnectionOf();

            // Without merging, and with no url in the connection, both url and key come from the
            // field settings.
            Assert.Equal("field-url field-key", $"{browse.Params(context, connection, field_settings).ServerUrl} {browse.Params(context, connection, field_settings).ApiKey}");
            ((Setting)field_settings["MergeConnection"]).Value = "true";
            // Merged, the url stays from the fields, the key comes from the connection, and the
            // page id is carried over from the field settings.
            var merged = browse.Params(context, connection, field_settings);
            Assert.Equal("field-url connection-key claims", $"{merged.ServerUrl} {merged.ApiKey} {merged.PageId.Id}");
            ((Setting)field_settings["MergeConnection"]).Value = "false";
            ((Setting)connection["ServerUrl"]).Value = "connection-url";
            // Once the connection has a url of its own, it is taken whole and the field values are
            // ignored.
            Assert.Equal("connection-url connection-key", $"{browse.Params(context, connection, field_settings).ServerUrl} {browse.Params(context, connection, field_settings).ApiKey}");
        }

        /// <summary>
        /// Appends a star to selectable items, so "Invoices*" means that item can be picked.
        /// </summary>
        private static string[] Names(IEnumerable<IViewerItem> items) => items.Select(i => i.Name + (i.CanSelect ? "*" : "")).ToArray();

        [Fact]
        public void TreeLoadsOnlyWhatThePermittedKindsNeed()
        {
            var client = _server.Connect();
            // Only RIA pages may be picked: "DFA Pages" still appears but is empty, and each page
            // is a selectable leaf with no children.
            var pages = new NorvetraBrowseWindowMediator(client, BrowseTypes.RIA_PAGE);
            var root = pages.GotoRootFolderAsync(null).Result.Single();
            var roots = pages.GetDataAsync(root).Result;
            Assert.Equal(new[] { "DFA Pages", "RIA Pages" }, Names(roots));
            Assert.Empty(pages.GetDataAsync(roots[0]).Result);
            var page_items = pages.GetDataAsync(roots[1]).Result;
            Assert.Equal(new[] { "Invoices*", "Claims*" }, Names(page_items));
            Assert.Empty(pages.GetDataAsync(page_items[0]).Result);

            // For queue types, a page wrapped with FromObject is a folder that cannot be picked,
            // and its queue types are selectable leaves.
            var queue_types = new NorvetraBrowseWindowMediator(client, BrowseTypes.QUEUE_TYPE);
            var invoices = queue_types.FromObject(client.GetRiaPagesAsync().Result.Value.First());
            Assert.False(invoices.CanSelect);
            var types = queue_types.GetDataAsync(invoices).Result;
            Assert.Equal(new[] { "Approval*", "Intake*" }, Names(types));
            Assert.Empty(queue_types.GetDataAsync(types[0]).Result);

            var queues = new NorvetraBrowseWindowMediator(client, BrowseTypes.QUEUE);
            // For queues, the queue types become unselectable folders and only the queues beneath
            // them can be picked.
            Assert.Equal(new[] { "Approval", "Intake" }, Names(queues.GetDataAsync(invoices).Result));
            Assert.Equal(new[] { "Inbox*", "Escalated*" }, Names(queues.GetDataAsync(types[0]).Result));
        }

        [Fact]
        public void GotoRootFolderRestoresTheBreadcrumbPath()
        {
            var client = _server.Connect();
            // The page id is a plain string, while the queue type and queue are monikers parsed
            // from "Name || guid".
            var breadcrumbs = new NorvetraRiaBreadcrumbs
            {
                PageId = "invoices",
                QueueTypeId = ItemMonikerGuid.DeserialiseOrNull("Approval || " + TestServer.APPROVAL),
                QueueId = ItemMonikerGuid.DeserialiseOrNull("Escalated || " + TestServer.ESCALATED)
            };
            // The result is the whole path from the root; only its last item is selectable.
            var path = new NorvetraBrowseWindowMediator(client, breadcrumbs, BrowseTypes.QUEUE).GotoRootFolderAsync(null).Result;
            Assert.Equal(new[] { "Pages", "RIA Pages", "Invoices", "Approval", "Escalated*" }, Names(path));

            breadcrumbs.QueueTypeId = breadcrumbs.QueueId = null;
            // With the deeper ids cleared, the path stops at the page, which is selectable under
            // the constructor that takes only the client and breadcrumbs.
            Assert.Equal(new[] { "Pages", "RIA Pages", "Invoices*" }, Names(new NorvetraBrowseWindowMediator(client, breadcrumbs).GotoRootFolderAsync(null).Result));
        }

        [Fact]
        public void BackAndForwardFollowThePresenterHistory()
        {
            var mediator = new NorvetraBrowseWindowMediator(_server.Connect(), BrowseTypes.RIA_PAGE);
            // The presenter holds the navigation history that the mediator's Back and Forward
            // entries consult through presenter.Current.
            var presenter = new BrowseWindowPresenter(mediator, null);
            // Renders the context menu as each header followed by "+" when enabled or "-" when
            // not.
            string Menu() => string.Join(" ", mediator.GetViewerContextMenu(presenter.Current).Select(m => m.Header + (m.IsEnabled ? "+" : "-")));
            // Runs the single entry with that header and waits for its command to finish.
            void Run(string header) => mediator.GetViewerContextMenu(presenter.Current).Single(m => m.Header == header).Command().Wait();

            presenter.OpenRootAsync().Wait();
            Assert.Equal("Back- Forward-", Menu());
            // Children[1] is "RIA Pages", the second root folder, so opening it creates one step
            // of history.
            presenter.OpenAsync(presenter.Children[1]).Wait();
            Assert.Equal("Back+ Forward-", Menu());
            Run("Back");
            // Back returns to the root, leaving Forward as the only available move.
            Assert.Equal(new[] { "Pages" }, Names(presenter.Path));
            Assert.Equal("Back- Forward+", Menu());
            Run("Forward");
            Assert.Equal(new[] { "Pages", "RIA Pages" }, Names(presenter.Path));
            // Forward restores both the path and the children of RIA Pages.
            Assert.Equal(new[] { "Invoices*", "Claims*" }, Names(presenter.Children));
        }
    }
}
