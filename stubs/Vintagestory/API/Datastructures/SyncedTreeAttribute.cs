// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures): an attribute tree that tracks and reports changes, written from the mod's callers.
namespace Vintagestory.API.Datastructures
{
    /// <summary>A listener told when the tree changes at or below <see cref="path"/> (anywhere when null).</summary>
    public class TreeModifiedListener
    {
        public string path;
        public Action listener;
    }

    /// <summary>A tree that calls its <see cref="OnModified"/> listeners on every change (dialogs refresh from it this way).</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        public List<TreeModifiedListener> OnModified = new List<TreeModifiedListener>();

        public void MarkPathDirty(string path)
        {
            foreach (TreeModifiedListener modified in OnModified.ToArray())
            {
                if (modified.path == null || path?.StartsWith(modified.path, StringComparison.Ordinal) == true) modified.listener?.Invoke();
            }
        }

        public void MarkAllDirty()
        {
            foreach (TreeModifiedListener modified in OnModified.ToArray()) modified.listener?.Invoke();
        }

        protected override void OnAttributeChanged(string key)
        {
            if (key == null) MarkAllDirty();
            else MarkPathDirty(key);
        }
    }
}
