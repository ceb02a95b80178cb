// Stand-in for the host's connector SDK: dialogs. No WPF here: each dialog is shown on standard
// output and reads the user's choices as lines from standard input; the end of input cancels.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriraTor.Connectors.Sdk.UI.BrowseWindow.Presenters;

namespace PriraTor.Connectors.Sdk.Client.Tools
{
    public enum WindowStartupLocation { CenterOwner }

    public enum CustomMessageBoxIcons { Question }

    public class CustomMessageBoxButton
    {
        public CustomMessageBoxButton(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public static class DialogHelper
    {
        /// <summary>
        /// Shows the path and the children of the open item. A child's name opens it, a context
        /// menu entry's header runs it, OK picks the open item if it can be selected, and Cancel or
        /// the end of input closes the window with false.
        /// </summary>
        public static bool? ShowDialog(IContext context, BrowseWindowPresenter view, ISetting position, object owner, WindowStartupLocation startup_location)
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            view.OpenRootAsync().GetAwaiter().GetResult();
            output.WriteLine(view.Mediator.WindowTitle);
            while (true)
            {
                output.WriteLine("Path: " + string.Join(" / ", view.Path.Select(i => i.Name)));
                foreach (var child in view.Children)
                {
                    output.WriteLine("  " + child.Name + (child.CanSelect ? " (selectable)" : ""));
                }
                var menu = view.Mediator.GetViewerContextMenu(view.Current);
                output.WriteLine("Menu: " + string.Join(", ", menu.Where(m => m.IsEnabled).Select(m => m.Header)));

                var line = input.ReadLine()?.Trim();
                if (line == null || line == "Cancel")
                {
                    return false;
                }

                var entry = menu.FirstOrDefault(m => m.Header == line);
                var item = view.Children.FirstOrDefault(c => c.Name == line);
                if (line == "OK" && view.Current?.CanSelect == true)
                {
                    view.SelectedItem = view.Current;
                    return true;
                }
                else if (entry != null && entry.IsEnabled)
                {
                    entry.Command().GetAwaiter().GetResult();
                }
                else if (item != null)
                {
                    view.OpenAsync(item).GetAwaiter().GetResult();
                }
                else
                {
                    output.WriteLine($"'{line}' is not an item, an enabled menu entry, or OK on a selectable item.");
                }
            }
        }
    }

    public class FormTools : IFormTools
    {
        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string current_value, out string selected_value, ISetting position, object owner)
        {
            var index = Choose(title, items.ToList());
            selected_value = index < 0 ? null : items.ElementAt(index);
            return index < 0 ? ActionResult.Cancelled : ActionResult.OKWithChange;
        }

        public int ShowCustomMessageBox(string text, string caption, List<CustomMessageBoxButton> buttons, CustomMessageBoxIcons icon, int default_button, int cancel_button, object owner)
        {
            var index = Choose(caption + ": " + text, buttons.Select(b => b.Text.Replace("&", "")).ToList());
            return index < 0 ? cancel_button : index;
        }

        /// <summary>Reads lines until one names a choice; Cancel or the end of input gives -1.</summary>
        private static int Choose(string title, List<string> choices)
        {
            Console.Out.WriteLine(title + ": " + string.Join(", ", choices));
            string line;
            while ((line = Console.In.ReadLine()?.Trim()) != null && line != "Cancel")
            {
                if (choices.Contains(line))
                {
                    return choices.IndexOf(line);
                }
                Console.Out.WriteLine($"'{line}' is not one of the choices.");
            }
            return -1;
        }
    }
}
