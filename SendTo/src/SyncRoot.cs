namespace AlveTor
{
    /// <summary>
    /// One synced root.
    /// </summary>
    internal sealed class SyncRoot
    {
        public string Account;
        public string Group;
        public string Alias;
        public string Path;
        public string Key;
        /// <summary>
        /// The folder's own name, or the whole path when it has none.
        /// </summary>
        public string Label()
        {
            // GetFileName gives an empty name for a drive root like "D:\", so the whole path is
            // shown there.
            try { string n = System.IO.Path.GetFileName(Path); return string.IsNullOrEmpty(n) ? Path : n; }
            catch { return Path; }
        }
    }
}
