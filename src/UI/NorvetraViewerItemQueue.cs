/*
 * Tree node for a Queue: Initialise casts BaseObject, so any other object type throws, copies the
 * id as text and the name, and tags it QUEUE for selection checks.
 */
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.WebApps.Pages.Indexing;

namespace PriraTor.Connectors.Norvetra.UI
{
    public class NorvetraViewerItemQueue : ViewerItem
    {
        public NorvetraViewerItemQueue(object folder)
            : base(folder)
        {
        }

        public override void Initialise()
        {
            var folder = ((Queue)BaseObject);
            Id = folder.Id.ToString();
            Name = folder.Name;
            Tag = BrowseTypes.QUEUE;

            ContainerType = ContainerTypes.Folder;
        }
    }
}
