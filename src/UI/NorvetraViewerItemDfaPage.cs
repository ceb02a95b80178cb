/*
 * Tree node for an IndexingPage shown as a DFA page folder; Initialise casts BaseObject, so any
 * other object type throws, then copies its id and name and tags it DFA_PAGE.
 */
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.WebApps.Pages.Indexing;

namespace PriraTor.Connectors.Norvetra.UI
{
    public class NorvetraViewerItemDfaPage : ViewerItem
    {
        public NorvetraViewerItemDfaPage(object folder)
            : base(folder)
        {
        }

        public override void Initialise()
        {
            var folder = ((IndexingPage)BaseObject);
            Id = folder.Id;
            Name = folder.Name;
            Tag = BrowseTypes.DFA_PAGE;

            ContainerType = ContainerTypes.Folder;
        }
    }
}
