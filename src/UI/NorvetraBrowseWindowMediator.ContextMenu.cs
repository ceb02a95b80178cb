using System.Collections.Generic;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;

namespace PriraTor.Connectors.Norvetra.UI
{
    public partial class NorvetraBrowseWindowMediator
    {
        /// <summary>
        /// Back and Forward entries, each enabled by its flag; their commands ask the parent
        /// presenter to move through its history.
        /// </summary>
        private List<ViewerContextMenuViewModel> MakeViewerContextMenu(bool back_permitted, bool forward_permitted)
        {
            return new List<ViewerContextMenuViewModel>
            {
                new ViewerContextMenuViewModel("Back", back_permitted, () => Parent.GoBackAsync()),
                new ViewerContextMenuViewModel("Forward", forward_permitted, () => Parent.GoForwardAsync())
            };
        }
    }
}
