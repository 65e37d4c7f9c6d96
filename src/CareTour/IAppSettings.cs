namespace CareTour
{
    /// <summary>
    /// Key-value storage for app settings, with typed reads that return a fallback.
    /// </summary>
    public interface IAppSettings
    {
        /// <summary>
        /// Ermittelt einen Wert.
        /// </summary>
        /// <typeparam name="T">Typ des Wertes</typeparam>
        /// <param name="key">Schlüssel zum Wert</param>
        /// <param name="defaultValue">Standardwert, wenn der Wert nicht gefunden wurde</param>
        /// <returns>Der ermittelte Wert</returns>
        T Get<T>(string key, T defaultValue = default(T));

        /// <summary>
        /// Setzt einen Wert.
        /// </summary>
        /// <typeparam name="T">Typ des Wertes</typeparam>
        /// <param name="key">Schlüssel zum Wert</param>
        /// <param name="value">zu setzender Wert</param>
        void Set<T>(string key, T value);

        /// <summary>
        /// Löscht einen Wert.
        /// </summary>
        /// <param name="key">Schlüssel zum Wert</param>
        void Clear(string key);
    }
}
