namespace LanraVia.Db
{
    /// <summary>
    /// File-level operations on databases, done by the app's database manager.
    /// </summary>
    public interface IDbOperations
    {
        ViewModel OpenDatabase(string file, bool readonly1);

        /// <summary>
        /// Copies or moves a database file; false when it failed.
        /// </summary>
        bool CopyDb(string sourcefile, string destfile, bool movefile);

        void SetReadonly(string file, bool read_only);

        /// <summary>
        /// Loads the mark a UID points at; null with an error text when it is not found.
        /// </summary>
        IMarkEx CreateFromUid(UID uid, out string error);
    }
}
