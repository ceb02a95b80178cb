/*
 * Lets the user pick a queue in a browse window limited to a page and a queue type chosen in the
 * action's settings. SettingDefinitions declares the page and queue-type settings and subscribes
 * OnQueueSettings, which opens a page or queue-type browser when one of those settings is browsed
 * and writes back the serialised moniker. ShowWindow then reads both settings from QueueSettings
 * to scope the queue browse. Its result is returned through display_values as a serialised Guid
 * moniker.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Norvetra.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.WebApps.Pages.Indexing;

namespace PriraTor.Connectors.Norvetra.Client.Actions
{
    [ActionDescriptor("QueueKfi", "Browse for Queue", Description = "Browse for a Queue.")]
    // ReSharper disable once InconsistentNaming
    public class QueueKfiBrowse : QueueTypeKfiBrowse
    {

        public QueueKfiBrowse(Connector connector) : base(connector)
        {
        }

        public override bool SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // The handler is subscribed before the settings are defined, so browsing the PageId
            // and QueueTypeId settings goes through OnQueueSettings.
            kfi_field_settings.SettingBrowsing += OnQueueSettings;
            return QueueSettings.QueueSettingDefinitions(context, kfi_field_settings);
        }

        protected override BaseKfiSettings GenerateSettings()
        {
            // Returns QueueSettings so ShowWindow can cast the settings it receives and read
            // QueueTypeId.
            return new QueueSettings();
        }

        protected override ActionResult ShowWindow(IContext context, BaseKfiSettings settings, INorvetraClient client, System.Collections.Generic.List<string> display_values, System.Collections.Generic.List<string> hidden_values)
        {
            var search_value = display_values.FirstOrDefault();

            // The breadcrumbs limit the queue browse to the chosen page and queue type. A missing
            // page moniker gives a null PageId.
            var breadcrumbs = new NorvetraRiaBreadcrumbs() {PageId = ((QueueSettings) settings).PageId?.Id, QueueTypeId = ((QueueSettings)settings).QueueTypeId };

            var dialog_result = DialogUtil.ShowBrowseWindow(new Sdk.UI.BrowseWindow.Presenters.BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, breadcrumbs, BrowseTypes.QUEUE), search_value), context, settings.FormPosition, out Queue queue);
            if (dialog_result == true)
            {
                // Queues are identified by Guid, unlike pages, so a Guid moniker is serialised
                // here.
                var moniker = new ItemMonikerGuid {Id = queue.Id, Name = queue.Name};
                context.LogDebugMessage(LogLevel.Information, $"Item returned = {moniker.Id}");
                display_values.Clear();
                display_values.Add(moniker.Serialise());
                
            }
            // Both a false and a null dialog result map to Cancelled.
            return dialog_result == true ? ActionResult.Success : ActionResult.Cancelled;
        }


        protected void OnQueueSettings(object sender, SettingBrowsingEventArgs e)
        {
            try
            {

                var settings = new QueueSettings();
                // The current values are loaded from the connection settings so the browse windows
                // can be seeded with them.
                settings.Load(e.Context, e.ConnectionSettings);
                var connection_params = ConnectionParamsBase.From(e.Context, e.ConnectionSettings);

                // Cancelling when no client can be created leaves the setting unchanged.
                if (!_connector.CreateClient(e.Context, connection_params, out var client))
                {
                    e.Cancel = true;
                    return;
                }
                // Only these two setting ids are handled. For any other id, NewValue is left
                // unchanged and the browse is not cancelled.
                switch (e.CurrentSetting.Id)
                {

                    case nameof(QueueSettings.PageId):

                        // The current page id seeds the search. Closing without confirming leaves
                        // NewValue unchanged.
                        if (DialogUtil.ShowBrowseWindow(new Sdk.UI.BrowseWindow.Presenters.BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, BrowseTypes.DFA_PAGE, BrowseTypes.RIA_PAGE), settings.PageId?.Id), e.Context, settings.FormPosition, out IndexingPage page) == true)
                        {

                            var moniker = new ItemMonikerString
                            {
                                Id = page.Id,
                                Name = page.Name
                            };

                            e.Context.LogDebugMessage(LogLevel.Information, $"Item returned = {moniker.Id}");

                            e.NewValue = moniker.Serialise();
                        }

                        break;

                    case nameof(QueueSettings.QueueTypeId):

                        // A queue type is scoped only by the chosen page. No queue type is
                        // involved yet.
                        var breadcrumbs = new NorvetraRiaBreadcrumbs() {PageId = settings.PageId?.Id};


                        // The current queue type's Guid is converted to a string to seed the
                        // search, and stays null if no queue type is set.
                        if (DialogUtil.ShowBrowseWindow(new Sdk.UI.BrowseWindow.Presenters.BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, breadcrumbs, BrowseTypes.QUEUE_TYPE), settings.QueueTypeId?.Id?.ToString()), e.Context, settings.FormPosition, out QueueType queue_type) == true)
                        {
                            var moniker = new ItemMonikerGuid {Id = queue_type.Id, Name = queue_type.Name};
                            e.Context.LogDebugMessage(LogLevel.Information, $"Item returned = {moniker.Id}");
                            e.NewValue = moniker.Serialise();
                        }

                        break;

                }

            }
            catch (Exception ex)
            {
                // Any failure is logged and the browse is cancelled, so no partial value is
                // written back.
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage("OnQueueTypeSettings Ex: " + ex.Message);
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Adds a QueueTypeId Guid moniker to the inherited queue-type settings. Load fills it, and
        /// ShowWindow and the settings handler read it.
        /// </summary>
        public class QueueSettings : QueueTypeSettings
        {
            public ItemMonikerGuid QueueTypeId { get; set; }

            public override void Load(IContext context, ISettings action_settings)
            {
                base.Load(context, action_settings);
                // The base values are loaded first. Placeholders in the raw setting are replaced
                // before deserialising, and a null result is handled downstream through
                // null-conditional access.
                QueueTypeId = ItemMonikerGuid.DeserialiseOrNull(action_settings["QueueTypeId"].ReplacePlaceholders(context));
            }


            public static bool QueueSettingDefinitions(IContext context, ISettings kfi_field_settings)
            {
                // The inherited definitions are added first. QueueTypeId is then appended as a
                // browse setting, and the inherited result is returned unchanged.
                var ret = QueueTypeSettingsDefinitions(context, kfi_field_settings);

                kfi_field_settings.AddBrowseSetting("QueueTypeId", "Queue Type Id", "Queue Type Id");

                return ret;
            }

        }
    }
}
