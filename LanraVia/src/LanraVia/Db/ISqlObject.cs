namespace LanraVia.Db
{
    /// <summary>
    /// Interface for sqlite table creation.
    /// </summary>
    public interface ISqlObject
    {
        /// <summary>
        /// CreateTabel Comand.
        /// </summary>
        string CreateTabelCommand { get; }

        /// <summary>
        /// Create Index Command.
        /// </summary>
        string CreateIndexCommand { get; }
    }
}
