/*
 * Tree node for a QueueType; its id is kept as text because GetDataAsync passes item.Id straight
 * to GetQueuesAsync on expansion, and the QUEUE_TYPE tag marks its kind.
 */
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.WebApps.Pages.Indexing;

namespace PriraTor.Connectors.Norvetra.UI
{
    public class NorvetraViewerItemQueueType : ViewerItem
    {
        public NorvetraViewerItemQueueType(object folder)
            : base(folder)
        {
        }

        public override void Initialise()
        {
            var folder = ((QueueType)BaseObject);
            Id = folder.Id.ToString();
            Name = folder.Name;
            Tag = BrowseTypes.QUEUE_TYPE;

            ContainerType = ContainerTypes.Folder;
        }
    }
}
