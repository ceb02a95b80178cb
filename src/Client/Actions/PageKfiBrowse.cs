/*
 * Lets the user pick a page, of either DFA or RIA type, in a browse window and returns it as the
 * selected value. ShowWindow seeds the search with the current display value. On confirmation it
 * replaces the display values with the serialised string moniker of the chosen page.
 */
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
    [ActionDescriptor("PageKfi", "Browse for Page", Description = "Browse for a Page.")]
    // ReSharper disable once InconsistentNaming
    public class PageKfiBrowse : BaseKfiBrowse
    {

        public PageKfiBrowse(Connector connector) : base(connector)
        {
        }

        protected override BaseKfiSettings GenerateSettings()
        {
            return new BaseKfiSettings();
        }

        protected override ActionResult ShowWindow(IContext context, BaseKfiSettings settings, INorvetraClient client, System.Collections.Generic.List<string> display_values, System.Collections.Generic.List<string> hidden_values)
        {

            // If the list is empty this is null, and the window opens without a search value.
            var search_value = display_values.FirstOrDefault();

            // Both DFA_PAGE and RIA_PAGE are passed, so pages of either kind can be picked.
            var dialog_result = DialogUtil.ShowBrowseWindow(new Sdk.UI.BrowseWindow.Presenters.BrowseWindowPresenter(new NorvetraBrowseWindowMediator(client, BrowseTypes.DFA_PAGE, BrowseTypes.RIA_PAGE), search_value), context, settings.FormPosition, out IndexingPage page);
            if (dialog_result == true)
            {

                var moniker = new ItemMonikerString
                {
                    Id = page.Id,
                    Name = page.Name
                };

                context.LogDebugMessage(LogLevel.Information, $"Item returned = {moniker.Id}");
                // The list is cleared before the add, so it ends up holding only the one
                // serialised moniker. hidden_values is left unchanged.
                display_values.Clear();
                display_values.Add(moniker.Serialise());
                
            }
            // dialog_result is a nullable bool, so both false and null count as Cancelled.
            return dialog_result == true ? ActionResult.Success : ActionResult.Cancelled;
        }


    }
}
