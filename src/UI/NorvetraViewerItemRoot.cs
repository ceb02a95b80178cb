/*
 * Fixed top-level nodes with no backing object: the top root named Pages, whose children are the
 * DFA and RIA roots, each a folder with a fixed id and name.
 */
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.Connectors.Sdk.UI.Shared.Common;

namespace PriraTor.Connectors.Norvetra.UI
{
    public class NorvetraViewerItemRoot : ViewerItem
    {
        public NorvetraViewerItemRoot(object root_folder = null)
            : base(root_folder)
        {
        }

        public override void Initialise()
        {
            // No Id is set for the top root, unlike the two sub-roots below.
            Name = "Pages";
            Tag = BrowseTypes.ROOT;
            ContainerType = ContainerTypes.DocumentRoot;
        }
    }

    public class NorvetraViewerItemDfaRoot : ViewerItem
    {
        public NorvetraViewerItemDfaRoot(object root_folder = null)
            : base(root_folder)
        {
        }

        public override void Initialise()
        {
            Id = "DFA Pages";
            Name = "DFA Pages";
            // Both sub-roots share the ROOT tag, so GetDataAsync tells them apart by class rather
            // than by tag.
            Tag = BrowseTypes.ROOT;
            ContainerType = ContainerTypes.Folder;
        }
    }

    public class NorvetraViewerItemRiaRoot : ViewerItem
    {
        public NorvetraViewerItemRiaRoot(object root_folder = null)
            : base(root_folder)
        {
        }

        public override void Initialise()
        {
            Id = "RIA Pages";
            Name = "RIA Pages";
            Tag = BrowseTypes.ROOT;
            ContainerType = ContainerTypes.Folder;
        }
    }
}
