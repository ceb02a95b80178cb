// Stand-in for the host's connector SDK: the browse window's contracts and its presenter, written
// from the calls that src/ makes. The presenter keeps the open path and the back/forward history;
// DialogHelper shows it on the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.UI.BrowseWindow;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels;

namespace PriraTor.Connectors.Sdk.Common
{
    /// <summary>Orders text with runs of digits compared as numbers, so "Item2" comes before "Item10".</summary>
    public class NaturalComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (x == null || y == null)
            {
                return string.CompareOrdinal(x, y);
            }

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int start_x = i, start_y = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    var digits_x = x.Substring(start_x, i - start_x).TrimStart('0');
                    var digits_y = y.Substring(start_y, j - start_y).TrimStart('0');
                    int by_number = digits_x.Length != digits_y.Length ? digits_x.Length.CompareTo(digits_y.Length) : string.CompareOrdinal(digits_x, digits_y);
                    if (by_number != 0) return by_number;
                }
                else
                {
                    int by_char = x[i].CompareTo(y[j]);
                    if (by_char != 0) return by_char;
                    i++;
                    j++;
                }
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}

namespace PriraTor.Connectors.Sdk.UI.Shared.Common
{
    public class BrowseObjectDefinition
    {
        public BrowseObjectDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public class BrowseObjectDefinitions : HashSet<BrowseObjectDefinition>
    {
        public BrowseObjectDefinitions(IEnumerable<BrowseObjectDefinition> definitions) : base(definitions)
        {
        }
    }

    public enum ContainerTypes { Folder, DocumentRoot }
}

namespace PriraTor.Connectors.Sdk.UI.BrowseWindow.ViewModels
{
    using PriraTor.Connectors.Sdk.UI.Shared.Common;

    public interface IViewerItem
    {
        string Name { get; }
        bool CanSelect { get; }
        object BaseObject { get; }
    }

    public abstract class ViewerItem : IViewerItem
    {
        protected ViewerItem(object base_object)
        {
            BaseObject = base_object;
            Initialise();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public object Tag { get; set; }
        public ContainerTypes ContainerType { get; set; }
        public bool CanSelect { get; set; }
        public object BaseObject { get; }

        public abstract void Initialise();
    }

    public class ViewerContextMenuViewModel
    {
        public ViewerContextMenuViewModel(string header, bool is_enabled, Func<Task> command)
        {
            Header = header;
            IsEnabled = is_enabled;
            Command = command;
        }

        public string Header { get; }
        public bool IsEnabled { get; }
        public Func<Task> Command { get; }
    }
}

namespace PriraTor.Connectors.Sdk.UI.BrowseWindow
{
    using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;

    public interface IBrowseWindowBaseMediator
    {
        string WindowTitle { get; }

        void AttachParent(IBrowseWindowPresenter parent);
        Task<List<IViewerItem>> GotoRootFolderAsync(string root_folder_id);
        Task<List<IViewerItem>> GetDataAsync(IViewerItem browse_item);
        List<ViewerContextMenuViewModel> GetViewerContextMenu(IViewerItem browse_item);
        void UpdateBackPermitted(bool permitted);
        void UpdateForwardPermitted(bool permitted);
    }
}

namespace PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters
{
    public interface IBrowseWindowPresenter
    {
        Task GoBackAsync();
        Task GoForwardAsync();
    }

    public class BrowseWindowPresenter : IBrowseWindowPresenter
    {
        private readonly string _rootFolderId;
        private readonly Stack<List<IViewerItem>> _back = new Stack<List<IViewerItem>>();
        private readonly Stack<List<IViewerItem>> _forward = new Stack<List<IViewerItem>>();

        public BrowseWindowPresenter(IBrowseWindowBaseMediator mediator, string root_folder_id)
        {
            Mediator = mediator;
            _rootFolderId = root_folder_id;
            mediator.AttachParent(this);
        }

        public IBrowseWindowBaseMediator Mediator { get; }

        /// <summary>The console window shows the presenter itself.</summary>
        public BrowseWindowPresenter View => this;

        public List<IViewerItem> Path { get; private set; } = new List<IViewerItem>();
        public List<IViewerItem> Children { get; private set; } = new List<IViewerItem>();
        public IViewerItem Current => Path.LastOrDefault();
        public IViewerItem SelectedItem { get; set; }

        public async Task OpenRootAsync()
        {
            Path = await Mediator.GotoRootFolderAsync(_rootFolderId);
            await LoadAsync();
        }

        public async Task OpenAsync(IViewerItem item)
        {
            _back.Push(Path);
            _forward.Clear();
            Path = Path.Concat(new[] { item }).ToList();
            await LoadAsync();
        }

        public Task GoBackAsync() => MoveAsync(_back, _forward);

        public Task GoForwardAsync() => MoveAsync(_forward, _back);

        private async Task MoveAsync(Stack<List<IViewerItem>> from, Stack<List<IViewerItem>> to)
        {
            if (from.Count == 0)
            {
                return;
            }
            to.Push(Path);
            Path = from.Pop();
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            Children = Current == null ? new List<IViewerItem>() : await Mediator.GetDataAsync(Current);
            Mediator.UpdateBackPermitted(_back.Count > 0);
            Mediator.UpdateForwardPermitted(_forward.Count > 0);
        }
    }
}
