using System;

namespace SQLite
{
    /// <summary>
    /// Flags zur Erzeugung der Datenbank
    /// </summary>
    [Flags]
    public enum CreateFlags
    {
        /// <summary>
        ///     Verwende den Standardcode, um implizit Primärschlüssel zu ermitteln.
        /// </summary>
        None = 0,
        /// <summary>
        ///     Erstellt einen Primärschlüssel für die
        ///     Eigenschaft, die als Id oder (Tabellenname + Id) genannt wird
        /// </summary>
        ImplicitPK = 0x1,

        /// <summary>
        ///     Erstellt einen Index für die Eigenschaft,
        ///     die den als Id oder (Tabellenname + Id) genannt wird.
        /// </summary>
        ImplicitIndex = 0x2,

        /// <summary>
        /// Combines ImplicitPK and ImplicitIndex.
        /// </summary>
        AllImplicit = ImplicitPK | ImplicitIndex,

        /// <summary>
        /// Separate flag bit, so it can be combined with the implicit key flags.
        /// </summary>
        AutoIncPK = 0x4,

        /// <summary>
        /// The two full-text search flags use separate bits above the key flags, so both can be set
        /// together with them.
        /// </summary>
        FullTextSearch3 = 0x100,
        FullTextSearch4 = 0x200
    }
}
