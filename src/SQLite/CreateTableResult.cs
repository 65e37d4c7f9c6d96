namespace SQLite
{
    /// <summary>
    /// Ergebnis der Generierung
    /// </summary>
    public enum CreateTableResult
    {
        /// <summary>
        /// Tabelle erstellt
        /// </summary>
        Created = 0,

        /// <summary>
        /// Tabelle angepasst
        /// </summary>
        Migrated = 1,
    }
}
