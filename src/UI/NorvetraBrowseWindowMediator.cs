/*
 * Builds the tree for the SDK browse window on demand: GotoRootFolderAsync returns the path of
 * items to open at, GetDataAsync returns the children of an expanded item, and FromObject wraps
 * client objects as viewer items whose CanSelect follows PermittedSelection. Deeper levels are
 * fetched only when a permitted kind could be reached below them. Client failures become
 * exceptions that are logged and shown in a message box, after which the caller receives a partial
 * or empty list. The context menu is cached and rebuilt whenever back or forward availability
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;
using PriraTor.Connectors.Sdk.UI.Shared.Common;
using PriraTor.WebApps.Pages.Indexing;

namespace PriraTor.Connectors.Norvetra.UI
{
    public partial class NorvetraBrowseWindowMediator : IBrowseWindowBaseMediator
    {
        /// <summary>
        /// Supplies tree contents and selection rules to the SDK browse window for NORVETRA indexing
        /// pages, queue types and queues.
        /// </summary>
        internal INorvetraClient Client { get; }
        public string WindowTitle { get; } = "NORVETRA Browse Window";
        public IBrowseWindowPresenter Parent { get; private set; }
        /// <summary>
        /// Built from the constructor arguments, or holding every kind when none are given.
        /// </summary>
        public BrowseObjectDefinitions PermittedSelection { get; }        
        /// <summary>
        /// Starting path; null when the first constructor is used, in which case the path holds
        /// only the top root.
        /// </summary>
        public NorvetraRiaBreadcrumbs RiaBreadcrumbs { get; }
        
        /// <summary>
        /// Back and forward availability fed into the context menu; both start false.
        /// </summary>
        private bool _backPermitted;
        private bool _forwardPermitted;
        
        /// <summary>
        /// Cached menu, built lazily by ViewerContextItems and replaced by the Update methods.
        /// </summary>
        private List<ViewerContextMenuViewModel> _viewerContextItems;

        public NorvetraBrowseWindowMediator(INorvetraClient client, params BrowseObjectDefinition[] args)
        {
            Client = client;
            PermittedSelection = new BrowseTypes(args);            
        }
       
        public NorvetraBrowseWindowMediator(INorvetraClient client, NorvetraRiaBreadcrumbs ria_breadcrumbs, params BrowseObjectDefinition[] args)
        {
            Client = client;
            RiaBreadcrumbs = ria_breadcrumbs;
            PermittedSelection = new BrowseTypes(args);
        }


        public void AttachParent(IBrowseWindowPresenter parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Items are inserted at index 0 from the deepest level upward, so the list ends as Root,
        /// RIA root, page, queue type, queue; breadcrumbs with PageId and QueueTypeId but no
        /// QueueId give four items.
        /// </summary>
        public async Task<List<IViewerItem>> GotoRootFolderAsync(string root_folder_id)
        {
            var viewer_items = new List<IViewerItem>();

            try
            {                
                if (RiaBreadcrumbs != null)
                {
                    if (RiaBreadcrumbs.QueueTypeId != null)
                    {
                        if (RiaBreadcrumbs.QueueId != null)
                        {                            
                            // No matching queue, or a failed call leaving Value unset, throws
                            // here; the catch logs it and returns only the items built so far.
                            var queue = (await Client.GetQueuesAsync($"{RiaBreadcrumbs.QueueTypeId.Id}").ConfigureAwait(false))
                                .Value.First(x => x.Id == RiaBreadcrumbs.QueueId.Id);

                            viewer_items.Insert(0, FromObject(queue));
                        }

                        // Queue types are looked up under the breadcrumb page, the same parent
                        // GetDataAsync uses when expanding a page.
                        var queue_type = (await Client.GetQueueTypesAsync(RiaBreadcrumbs.PageId).ConfigureAwait(false))
                            .Value.First(x => x.Id == RiaBreadcrumbs.QueueTypeId.Id);

                        viewer_items.Insert(0, FromObject(queue_type));
                    }

                    if (RiaBreadcrumbs.PageId != null)
                    {
                        var ria_page = (await Client.GetRiaPagesAsync().ConfigureAwait(false))
                            .Value.First(x => x.Id == RiaBreadcrumbs.PageId);

                        viewer_items.Insert(0, FromObject(ria_page));
                    }

                    viewer_items.Insert(0, new NorvetraViewerItemRiaRoot());
                }


                // The top root is always first whenever no lookup threw.
                viewer_items.Insert(0, new NorvetraViewerItemRoot());
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            return viewer_items;
        }

        public async Task<List<IViewerItem>> GetDataAsync(IViewerItem browse_item)
        {            
            // Stays null unless a case fills it; the final ?? turns unhandled kinds, the empty DFA
            // root and caught failures into an empty list.
            List<IViewerItem> values = null;

            try
            {                
                switch (browse_item)
                {
                    case NorvetraViewerItemRoot _:
                        values = new List<IViewerItem>
                        {
                            new NorvetraViewerItemDfaRoot(), new NorvetraViewerItemRiaRoot()
                        };
                        break;

                    case NorvetraViewerItemDfaRoot _:
                        break;

                    case NorvetraViewerItemRiaRoot _:
                        var ria_pages = await Client.GetRiaPagesAsync().ConfigureAwait(false);
                        ThrowIfFailed(ria_pages);
                        values = ria_pages.Value.Select(x => FromObject(x)).ToList();
                        break;


                    case NorvetraViewerItemRiaPage item:
                        // A page is expanded only if queue types or queues may be selected;
                        // otherwise it shows no children, since nothing beneath it could be
                        // picked.
                        if (PermittedSelection.Overlaps(new BrowseTypes(BrowseTypes.QUEUE_TYPE, BrowseTypes.QUEUE)))
                        {
                            var queue_types = await Client.GetQueueTypesAsync(item.Id).ConfigureAwait(false);
                            ThrowIfFailed(queue_types);
                            values = queue_types.Value.Select(x => FromObject(x)).ToList();
                        }

                        break;
                                        
                    case NorvetraViewerItemQueueType item:
                        // Queues are listed only when queues themselves are selectable.
                        if (PermittedSelection.Contains(BrowseTypes.QUEUE))
                        {
                            var queues = await Client.GetQueuesAsync(item.Id).ConfigureAwait(false);
                            ThrowIfFailed(queues);
                            values = queues.Value.Select(x => FromObject(x)).ToList();
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return values ?? new List<IViewerItem>();
        }

        /// <summary>
        /// Turns a failed result into an exception so the caller's catch logs and reports it.
        /// </summary>
        private void ThrowIfFailed(ClientResult result)
        {
            if (!result.Success)
            {
                throw new Exception(result.ErrorMessage);
            }
        }

        /// <summary>
        /// Overload picked for ClientResult&lt;T&gt; arguments, with the same behaviour.
        /// </summary>
        private void ThrowIfFailed<T>(ClientResult<T> result)
        {
            if (!result.Success)
            {
                throw new Exception(result.ErrorMessage);
            }
        }

        public void LogException(Exception ex)
        {
            // Task exceptions may arrive wrapped; Flatten then InnerException reports the first
            // underlying exception instead of the wrapper.
            if (ex is AggregateException)
            {
                ex = ((AggregateException)ex).Flatten().InnerException;
            }

            Client.LogException(LogLevel.Error, ex);

            // Every logged failure is also shown to the user as a modal error box with just its
            // message.
            System.Windows.MessageBox.Show(ex.Message, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }

        /// <summary>
        /// Returns null for anything other than a page, queue type or queue; CanSelect reflects
        /// whether that kind is permitted, so with only QUEUE permitted, pages and queue types can
        /// be expanded but not chosen.
        /// </summary>
        public IViewerItem FromObject(object obj)
        {
            switch (obj)
            {
                case IndexingPage page:
                    return new NorvetraViewerItemRiaPage(page)
                    {
                        CanSelect = PermittedSelection.Contains(BrowseTypes.RIA_PAGE)
                    };
                case QueueType queueType:
                    return new NorvetraViewerItemQueueType(queueType)
                    {
                        CanSelect = PermittedSelection.Contains(BrowseTypes.QUEUE_TYPE)
                    };
                case Queue queue:
                    return new NorvetraViewerItemQueue(queue)
                    {
                        CanSelect = PermittedSelection.Contains(BrowseTypes.QUEUE)
                    };
                default:
                    return null;
            }
        }

        private List<ViewerContextMenuViewModel> MakeViewerContextMenu()
        {
            return MakeViewerContextMenu(_backPermitted, _forwardPermitted);
        }

        /// <summary>
        /// Built on first use from the current back and forward flags.
        /// </summary>
        private List<ViewerContextMenuViewModel> ViewerContextItems => _viewerContextItems ??= MakeViewerContextMenu();

        public List<ViewerContextMenuViewModel> GetViewerContextMenu(IViewerItem browse_item)
        {
            // A new list is returned so changes to it do not alter the cache.
            return new List<ViewerContextMenuViewModel>(ViewerContextItems);
        }

        public List<ViewerContextMenuViewModel> GetViewerItemContextMenu(IViewerItem browse_item)
        {
            // Individual items offer no context menu.
            return new List<ViewerContextMenuViewModel>();
        }

        public void UpdateBackPermitted(bool permitted)
        {
            _backPermitted = permitted;
            // Rebuilding immediately keeps the cached menu in step with the new flag.
            _viewerContextItems = MakeViewerContextMenu();
        }

        public void UpdateForwardPermitted(bool permitted)
        {
            _forwardPermitted = permitted;
            _viewerContextItems = MakeViewerContextMenu();
        }

        public Task<bool> DeleteObjectAsync(IViewerItem item)
        {
            // Deletion and renaming are not supported; false is reported for every item.
            return Task.FromResult(false);
        }

        public Task<bool> RenameObjectAsync(IViewerItem item)
        {
            return Task.FromResult(false);
        }
    }
}
