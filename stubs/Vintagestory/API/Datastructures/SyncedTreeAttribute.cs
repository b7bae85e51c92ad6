// Stand-in for the Vintage Story API (Vintagestory.API.Datastructures): an attribute tree that tracks and reports changes, written from the mod's callers.
namespace Vintagestory.API.Datastructures
{
    /// <summary>A listener told when the tree changes at or below <see cref="path"/> (anywhere when null).</summary>
    public class TreeModifiedListener
    {
        public string path;
        public Action listener;
    }

    /// <summary>
    /// A tree that remembers which paths changed since it was last synced, and calls its <see cref="OnModified"/>
    /// listeners on every change (dialogs refresh from it this way).
    /// </summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        private readonly HashSet<string> dirtyPaths = new HashSet<string>(StringComparer.Ordinal);

        public List<TreeModifiedListener> OnModified = new List<TreeModifiedListener>();

        /// <summary>The whole tree must be sent.</summary>
        public bool AllDirty { get; private set; }

        /// <summary>The paths changed since the last <see cref="MarkClean"/>.</summary>
        public IReadOnlyCollection<string> DirtyPaths => dirtyPaths;

        public void MarkPathDirty(string path)
        {
            dirtyPaths.Add(path);
            foreach (TreeModifiedListener modified in OnModified.ToArray())
            {
                if (modified.path == null || path?.StartsWith(modified.path, StringComparison.Ordinal) == true) modified.listener?.Invoke();
            }
        }

        public void MarkAllDirty()
        {
            AllDirty = true;
            foreach (TreeModifiedListener modified in OnModified.ToArray()) modified.listener?.Invoke();
        }

        public void MarkClean()
        {
            AllDirty = false;
            dirtyPaths.Clear();
        }

        protected override void OnAttributeChanged(string key)
        {
            if (key == null) MarkAllDirty();
            else MarkPathDirty(key);
        }
    }
}
