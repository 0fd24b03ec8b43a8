using Stingray.Foundation.Host;

namespace Stingray.Module.LevelEditor
{
    /// <summary>
    /// One registered viewport context menu item; the registry's key is its item id.
    /// </summary>
    public class ContextMenuItem
    {
        public string label;
        public ContextMenuDelegate callback;
        // Items are registered without setting this, and must be clickable.
        public bool enabled = true;
        public bool checkable;
        public bool is_checked;
    }
}
