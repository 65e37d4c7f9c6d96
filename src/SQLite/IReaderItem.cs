using System.Collections.Generic;

namespace SQLite
{
    /// <summary>
    /// A database row addressed by field name, which lets a row be built or read without a fixed
    /// class.
    /// </summary>
    public interface IReaderItem
    {
        #region Properties +++++++++++++++++++++++++++++++++++++++++++++

        /// <summary>
        /// Ruft den Wert ab oder legt ihn fest.
        /// </summary>
        /// <param name="propertyName">Name der Eigenschaft</param>
        object this[string propertyName] { get; set; }

        /// <summary>
        /// Ermittelt die Datenbankfelder der Datenbankzeile
        /// </summary>
        List<string> Fields { get; }

        #endregion Properties ----------------------------------------
    }
}
