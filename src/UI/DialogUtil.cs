/*
 * Shows a browse presenter's view as a modal dialog centred on the owner window and, on
 * confirmation, casts the selected item's underlying object to the caller's type. Separately
 * decides whether a newly picked value replaces or extends the first entry of a display list,
 * asking the user only when multi-select is allowed and a value already exists.
 */
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Tools;
using Rect = System.Windows.Rect;

namespace PriraTor.Connectors.Norvetra.UI
{
    /// <summary>
    /// Helpers for showing the NORVETRA browse dialog and for merging a picked value into a field's
    /// existing values.
    /// </summary>
    internal static class DialogUtil
    {
        public static bool? ShowBrowseWindow<TBrowseWindowPresenter, TReturnType>(
            TBrowseWindowPresenter browse_window_presenter, IContext context, ISetting position, out TReturnType value_out)
            where TBrowseWindowPresenter : BrowseWindowPresenter
        {
            var dialog_result = DialogHelper.ShowDialog(context, browse_window_presenter.View, position, context.OwnerWindow, WindowStartupLocation.CenterOwner);

            // value_out stays default when the dialog is not confirmed or the selection is a kind
            // not listed below, such as a DFA root or RIA root node.
            value_out = default(TReturnType);
            if (dialog_result == true)
            {
                switch (browse_window_presenter.SelectedItem)
                {
                    case NorvetraViewerItemRoot _:
                    case NorvetraViewerItemRiaPage _:
                    case NorvetraViewerItemQueueType _:
                    case NorvetraViewerItemQueue _:
                        // Root items built by the browse mediator carry a null BaseObject, so
                        // confirming the top root yields null; a BaseObject of another type makes
                        // this cast throw.
                        value_out = (TReturnType)browse_window_presenter.SelectedItem.BaseObject;
                        break;
                }
            }

            return dialog_result;
        }


        public static ActionResult AppendOrOverwriteFieldValue(IContext context, List<string> display_values, string new_value, string delimiter, bool allow_multi_select)
        {
            // Check if we need to prompt - is multi_select supported & is there an existing value
            if (allow_multi_select && display_values.Any() && !string.IsNullOrEmpty(display_values[0]))
            {
                var buttons = new List<CustomMessageBoxButton>();
                buttons.Add(new CustomMessageBoxButton("&Append To"));
                buttons.Add(new CustomMessageBoxButton("&Overwrite"));
                buttons.Add(new CustomMessageBoxButton("&Cancel"));
                // The returned index follows the order the buttons were added: 0 appends, 1
                // overwrites, any other value cancels.
                var button = context.FormTools.ShowCustomMessageBox("", "Existing value detected", buttons, CustomMessageBoxIcons.Question, 0, 2, context.OwnerWindow);
                switch (button)
                {
                    case 0:
                        // Example: existing "a", delimiter ";" and new "b" give "a;b"; only the
                        // first entry changes and any later entries are kept.
                        display_values[0] = display_values[0] + delimiter + new_value;
                        return ActionResult.Ok;
                    case 1:
                        display_values[0] = new_value;
                        return ActionResult.Ok;
                    default:
                        return ActionResult.Cancel;
                }
            }
            else
            {
                // Without multi-select, or when the list is empty or its first entry is null or
                // empty, the list is reset to hold just the new value.
                display_values.Clear();
                display_values.Add(new_value);
                return ActionResult.Ok;
            }
        }
    }
}
