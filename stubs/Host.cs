// Stand-in for the host editor: its menus, context menus and dialogs, written for this module
// from its calls. It keeps what the editor's UI would show and what the user picks or answers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Stingray.Options;

namespace Stingray.Foundation.Host
{
    public class MenuItem
    {
        public string path;
        public int order;
        public bool section;
        public bool separator;
    }

    public class MenuAction
    {
        public MenuAction(string path, Action executed, int order, string hotkey = null, bool checkable = false, bool checked_value = false)
        {
            Path = path;
            Executed = executed;
            Order = order;
            Hotkey = hotkey;
            Label = path.Substring(path.LastIndexOf('/') + 1);
            Checkable = checkable;
            IsChecked = checked_value;
        }

        public string Path { get; }
        public Action Executed { get; }
        public int Order { get; }
        public string Hotkey { get; }
        public string Label { get; set; }
        public bool Disabled { get; set; }
        public bool Checkable { get; set; }
        public bool IsChecked { get; set; }

        public override string ToString() { return ContextMenuEntry.Marked(Path, Checkable, IsChecked, !Disabled); }
    }

    public delegate void ContextMenuDelegate(ContextMenuResult result);

    public class ContextMenuResult
    {
        public string ItemId { get; set; }
        public string Label { get; set; }
    }

    public class ContextMenuEntry
    {
        public string ItemId, Label, Group;
        public ContextMenuDelegate Executed;
        public bool Enabled, Checkable, IsChecked;
        public ContextMenu Submenu;

        public override string ToString()
        {
            if (Label == null)
                return "-";
            if (Submenu != null)
                return Label + " " + Submenu;
            return Marked(Label, Checkable, IsChecked, Enabled);
        }

        /// <summary>A menu item's text with the marks the editor shows: its check box and its disabled state.</summary>
        public static string Marked(string text, bool checkable, bool is_checked, bool enabled)
        {
            return (checkable ? (is_checked ? "[x] " : "[ ] ") : "") + text + (enabled ? "" : " (disabled)");
        }
    }

    public class ContextMenu
    {
        private readonly List<ContextMenuEntry> _items = new List<ContextMenuEntry>();

        public bool DismissOnMouseLeave { get; set; }

        public List<ContextMenuEntry> GetItems() { return _items; }

        public void AddAction(string label, ContextMenuDelegate executed, bool enabled = true, bool checkable = false, bool is_checked = false)
        {
            AddAction(label, label, executed, enabled, checkable, is_checked);
        }

        public void AddAction(string item_id, string label, ContextMenuDelegate executed, bool enabled = true, bool checkable = false, bool is_checked = false)
        {
            _items.Add(new ContextMenuEntry { ItemId = item_id, Label = label, Executed = executed, Enabled = enabled, Checkable = checkable, IsChecked = is_checked });
        }

        public void AddGroupAction(string item_id, string label, ContextMenuDelegate executed, string group, bool enabled, bool is_checked)
        {
            _items.Add(new ContextMenuEntry { ItemId = item_id, Label = label, Executed = executed, Group = group, Enabled = enabled, Checkable = true, IsChecked = is_checked });
        }

        public ContextMenu AddSubmenu(string label, bool submenu)
        {
            var menu = new ContextMenu();
            _items.Add(new ContextMenuEntry { ItemId = label, Label = label, Enabled = true, Submenu = menu });
            return menu;
        }

        public void AddSeparator() { _items.Add(new ContextMenuEntry()); }

        public override string ToString() { return "[" + string.Join(", ", _items) + "]"; }
    }

    /// <summary>A dialog waiting for the user: Choices are a pick dialog's items or a message box's buttons.</summary>
    public record PendingDialog(Action<bool, Option<string>> Callback, IList<string> Choices, Func<string, bool> Validator);

    public static class DialogServiceHelper
    {
        public static bool ValidateInputIsDouble(string text, double minimum)
        {
            double value;
            return double.TryParse(text, out value) && value >= minimum;
        }
    }

    public class HostService
    {
        public readonly List<string> Calls = new List<string>();
        public readonly List<MenuItem> MenuItems = new List<MenuItem>();
        public readonly Dictionary<string, MenuAction> MenuActions = new Dictionary<string, MenuAction>();

        public ContextMenu ShownMenu { get; private set; }
        public PendingDialog Dialog { get; private set; }

        public void RegisterMenuItem(MenuItem item) { MenuItems.Add(item); }
        public void RegisterMenuAction(MenuAction action) { MenuActions.Add(action.Path, action); }

        public void UpdateMenuItem(string path, string label, bool disabled)
        {
            if (label != "")
                MenuActions[path].Label = label;
            MenuActions[path].Disabled = disabled;
        }

        public void UpdateMenuActionCheckStatus(string path, bool checkable, bool is_checked)
        {
            MenuActions[path].Checkable = checkable;
            MenuActions[path].IsChecked = is_checked;
        }

        public ContextMenu CreateContextMenu() { return new ContextMenu(); }

        public void Show(ContextMenu menu)
        {
            ShownMenu = menu;
            Calls.Add("Show " + menu);
        }

        public void OpenModalTextInputDialog(string message, Action<bool, Option<string>> callback, Option<string> title,
                                             string default_value, Func<string, bool> validator)
        {
            Open(new PendingDialog(callback, null, validator), "OpenModalTextInputDialog " + message + " [" + default_value + "]");
        }

        public void OpenModalTextPickDialog(string title, List<string> items, Action<bool, Option<string>> callback, Size size)
        {
            Open(new PendingDialog(callback, items, null), "OpenModalTextPickDialog " + title + " [" + string.Join(", ", items) + "]");
        }

        public void OpenMessageBoxDialog(string title, string message, Dictionary<string, object> options, Action<bool, Option<string>> callback)
        {
            var buttons = (string[])options["buttons"];
            var labels = buttons.Select(button => options.ContainsKey(button + "Label") ? button + "=" + options[button + "Label"] : button);
            Open(new PendingDialog(callback, buttons, null), "OpenMessageBoxDialog " + title + ": " + message + " [" + string.Join(", ", labels) + "]");
        }

        private void Open(PendingDialog dialog, string call)
        {
            Dialog = dialog;
            Calls.Add(call);
        }

        /// <summary>Host side: the user runs a menu path.</summary>
        public void RunMenu(string path)
        {
            var action = MenuActions[path];
            if (action.Disabled)
                Calls.Add("Disabled " + path);
            else
            {
                // A picked checkable action flips its own mark first; the handler may still set it.
                if (action.Checkable)
                    action.IsChecked = !action.IsChecked;
                action.Executed();
            }
        }

        /// <summary>Host side: the user picks an item of the shown context menu by its label path, e.g. "Cameras/Top".</summary>
        public void Pick(string label_path)
        {
            var menu = ShownMenu ?? throw new InvalidOperationException("No context menu is shown.");
            ContextMenuEntry entry = null;
            foreach (var label in label_path.Split('/'))
            {
                entry = menu.GetItems().FirstOrDefault(item => item.Label == label) ?? throw new ArgumentException("No item " + label_path);
                menu = entry.Submenu;
            }
            if (!entry.Enabled || entry.Executed == null)
            {
                Calls.Add("Disabled " + label_path);
                return;
            }
            ShownMenu = null;
            entry.Executed(new ContextMenuResult { ItemId = entry.ItemId, Label = entry.Label });
        }

        /// <summary>Host side: the user answers the pending dialog; refused input leaves it open.</summary>
        public void Answer(string text)
        {
            var dialog = Dialog ?? throw new InvalidOperationException("No dialog is open.");
            if (dialog.Choices != null ? !dialog.Choices.Contains(text) : dialog.Validator != null && !dialog.Validator(text))
            {
                Calls.Add("Refused " + text);
                return;
            }
            Dialog = null;
            dialog.Callback(true, Option.Some(text));
        }

        /// <summary>Host side: the user cancels the pending dialog.</summary>
        public void Cancel()
        {
            var dialog = Dialog ?? throw new InvalidOperationException("No dialog is open.");
            Dialog = null;
            dialog.Callback(false, new Option<string>());
        }
    }
}
