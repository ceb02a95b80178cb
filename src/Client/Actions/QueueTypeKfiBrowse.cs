/*
 * Lets the user pick a queue type in a browse window and stores the choice as a serialised moniker
 * in the field's display values. QueueTypeSettings adds a merge-connection check box and a page id
 * browse setting to the base definitions. SettingDefinitions also hooks OnQueueTypeSettings, so
 * browsing the page id setting opens a page picker and writes the chosen page back as that
 * setting's new value. ShowWindow starts the queue type browse at that page, and
 * GetConnectionParams either merges the two settings sources or takes one with a fallback.
 */
using PriraTor.Connectors.Norvetra.UI;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Extensions;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.WebApps.Pages.Indexing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraTor.Connectors.Norvetra.Client.Actions
{
    [ActionDescriptor("QueueTypeKfi", "Browse for Queue Type", Description = "Browse for a Queue Type.")]
    public class QueueTypeKfiBrowse : BaseKfiBrowse
    {
        public class QueueTypeSettings: BaseKfiSettings
        {
            const string MERGE_CONNECTION = "MergeConnection";
            public bool MergeConnection { get; private set; }
            public ItemMonikerString PageId { get; set; }

            public override void Load(IContext context, ISettings action_settings)
            {
                base.Load(context, action_settings);
                // A missing check box setting gives null here, so MergeConnection falls back to
                // false.
                MergeConnection = action_settings[MERGE_CONNECTION]?.Checked ?? false;
                // Placeholders are replaced before deserialising, so the stored value may contain
                // context placeholders.
                PageId = ItemMonikerString.DeserialiseOrNull(action_settings["PageId"].ReplacePlaceholders(context));
            }

            public static Boolean QueueTypeSettingsDefinitions(IContext context, ISettings kfi_field_settings)
            {
                // Base definitions are added first, and their result is returned unchanged; the
                // two extra settings do not affect it.
                Boolean ret = BaseSettingDefinitions(context, kfi_field_settings);

                kfi_field_settings.AddCheckBoxSetting(MERGE_CONNECTION, "Merge Connection parameters", "Merge Connection parameters from both connection settings and upload fields");
                kfi_field_settings.AddBrowseSetting("PageId", "Page Id", "Page Id");

                return ret;
            }
        }

        public QueueTypeKfiBrowse(Connector connector) : base(connector) { }

        public override Boolean SettingDefinitions(IContext context, ISettings kfi_field_settings)
        {
            // The handler fires for any browsed setting but only acts on PageId.
            kfi_field_settings.SettingBrowsing += OnQueueTypeSettings;
            return QueueTypeSettings.QueueTypeSettingsDefinitions(context, kfi_field_settings);
        }

        protected override ActionResult ShowWindow(IContext context, BaseKfiSettings settings, INorvetraClient client, List<String> display_values, List<String> hidden_values)
        {
            var current_value = display_values.FirstOrDefault();
            // Without a page id (empty or not deserialised) the window opens at the RIA pages.
            var breadcrumbs = new NorvetraRiaBreadcrumbs() { PageId = ((QueueTypeSettings)settings).PageId?.Id };
            QueueType qt;
            // Only a true result stores the chosen queue type: all display values are replaced by
            // one serialised ItemMonikerGuid. Any other result returns ActionResult.Return and
            // leaves the display values as they were.
            if (DialogUtil.ShowBrowseWindow(new BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, breadcrumbs, BrowseTypes.QUEUE_TYPE), null), context, settings.FormPosition, out qt) == true)
            {
                var idm = new ItemMonikerGuid
                {
                    Id = qt.Id,
                    Name = qt.Name
                };
                context.LogDebugMessage(LogLevel.DEBUG, $"Item returned = {idm.Id}");
                display_values.Clear();
                display_values.Add(idm.Serialise());
            }
            else
                return ActionResult.Return;

            return ActionResult.Complete;
        }

        override protected ConnectionParamsBase GetConnectionParams(IContext context, BaseKfiSettings settings, ISettings connection_settings, ISettings kfi_field_settings)
        {
            ConnectionParamsRia ret = null;
            if (((QueueTypeSettings)settings).MergeConnection)
            {
                // With merging on, the connection settings form the base and the field settings
                // are merged into them, with no validity fallback.
                ret = ConnectionParamsRia.From(context, connection_settings)
                            .MergeFrom(context, kfi_field_settings);
            }
            else
            {
                // Try Connection Settings first...
                ret = ConnectionParamsRia.From(context, connection_settings);
                // ...and if any required parameter is missing, try KFIField Settings.
                ret = ConnectionParamsBase.IsValid(ret) ? ret : ConnectionParamsRia.From(context, kfi_field_settings);
                // This override is read from the connection settings even when the fallback above
                // took its parameters from the field settings.
                if (connection_settings.Contains("Ignore SSL Certificate Errors"))
                {
                    ret.IgnoreSSLCertificateErrors = connection_settings["Ignore SSL Certificate Errors"].ValueAs<bool>();
                }
            }
            return ret;
        }

        override protected BaseKfiSettings GenerateSettings()
        {
            // The casts to QueueTypeSettings in ShowWindow and GetConnectionParams need settings
            // of this type.
            return new QueueTypeSettings();
        }

        protected void OnQueueTypeSettings(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                var action_settings = new QueueTypeSettings();
                // Settings are loaded from the connection settings, so the stored PageId both
                // positions the breadcrumbs and is passed as the current selection.
                action_settings.Load(e.Context, e.ConnectionSettings);

                var connection_params = ConnectionParamsBase.From(e.Context, e.ConnectionSettings);
                var client_created = _connector.CreateClient(e.Context, connection_params, out var client);
                // Without a client no window can be shown, so the browse is cancelled and no new
                // value is set.
                if (!client_created)
                {
                    e.Cancel = true;
                    return;
                }

                // For any other setting the handler returns without changing the value or
                // cancelling.
                if (e.CurrentSetting.Id == "PageId")
                {
                    var breadcrumbs = new NorvetraRiaBreadcrumbs() { PageId = action_settings.PageId?.Id };
                    // The picker is limited to DFA and RIA page types.
                    var bwp = new BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, breadcrumbs, BrowseTypes.DFA_PAGE, BrowseTypes.RIA_PAGE), action_settings.PageId?.Id);
                    // We need the us.Page:UserPageByName guid value.
                    IndexingPage pg = null;
                    if (DialogUtil.ShowBrowseWindow(bwp, e.Context, action_settings.FormPosition, out pg) == true)
                    {
                        var idm = new ItemMonikerString
                        {
                            Id = pg.Id,
                            Name = pg.Name
                        };
                        e.Context.LogDebugMessage(LogLevel.DEBUG, "Item returned = " + idm.Id);
                        // Pages are stored as ItemMonikerString, unlike queue types, which use
                        // ItemMonikerGuid.
                        e.NewValue = idm.Serialise();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, shown to the user and cancels the browse, so the setting
                // keeps its old value.
                e.Context.LogException(LogLevel.ERROR, ex, false);
                e.Context.LogUserErrorMessage("OnQueueTypeSettings Ex: " + ex.Message);
                e.Cancel = true;
            }
        }
    }
}
