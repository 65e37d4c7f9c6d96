using System;
using System.IO;

namespace CareTour
{
    /// <summary>
    /// Platform services such as app lifecycle, file access, updates and map launching.
    /// </summary>
    public interface IPlatform
    {
        /// <summary>
        /// Zeigt die Startzeit der Anwendung an.
        /// </summary>
        DateTime LaunchTime { get; }

        /// <summary>
        /// Beendet das laufende Programm.
        /// </summary>
        void CloseApp();

        /// <summary>
        /// Zeigt einen Hinweis mit der Dauer kurz an.
        /// </summary>
        /// <param name="message">Text des Hinweises</param>
        void ShowToast(string message);

        // App Version
        /// <summary>
        /// Zeigt die App Version in der Form 0.0.0 an.
        /// </summary>
        string VersionName { get; }

        /// <summary>
        /// Compress and Decompress are a byte-level pair, so data written with one is meant to be
        /// read back with the other.
        /// </summary>
        byte[] Compress(byte[] data);
        byte[] Decompress(byte[] data);

        /// <summary>
        /// Ermittelt das Datenverzeichnis.
        /// </summary>
        string DatabaseDir { get; }

        /// <summary>
        /// Ermittelt das Datenverzeichnis der App.
        /// </summary>
        string LocalPath { get; }

        /// <summary>
        /// Ermittelt den Updateordner.
        /// </summary>
        string UpdatePath { get; }

        /// <summary>
        /// Startet die Installation der Neuen APP.
        /// </summary>
        void InstallUpdate();

        /// <summary>
        /// Prueft ob die Datei bereits im Datenverzeichnis vorhanden ist.
        /// </summary>
        /// <param name="path">Datei zum pruefen</param>
        /// <returns>Die Datei ist vorhanden</returns>
        bool Exists(string path);

        /// <summary>
        /// Kopiert eine Datei.
        /// </summary>
        /// <param name="source">Die Datei die zu kopieren ist.</param>
        /// <param name="target">Dien Zieldatei</param>
        void CopyFile(string source, string target);

        /// <summary>
        /// Ermittelt einen Stream zum lesen, bzw. schreiben von Dateien.
        /// </summary>
        /// <param name="path">Name der Datei</param>
        /// <param name="writeable">Die Datei kann zum schreiben geöffnet werden</param>
        /// <returns>Der Stream</returns>
        Stream OpenFile(string path, bool writeable);

        /// <summary>
        /// Liest eine Datei ein und gibt die eingelesenen Daten zurück.
        /// </summary>
        /// <param name="path">Datei zum einlesen</param>
        /// <returns>Die eingelesenen Daten</returns>
        byte[] ReadFile(string path);

        /// <summary>
        /// Speichert ein Dateninhalt als Datei.
        /// </summary>
        /// <param name="path">Dateiname</param>
        /// <param name="data">Dateiinhalt</param>
        void SaveFile(string path, byte[] data);

        /// <summary>
        /// Startet die Maps App und zeigt die angegebene Adresse an.
        /// </summary>
        /// <param name="address">Adresse die zu verwenden ist</param>
        void Maps(String address);

        /// <summary>
        /// Startet die Maps App und zeigt die angegebenen Koordinaten an.
        /// </summary>
        /// <param name="latitude">Breitengrad</param>
        /// <param name="longitude">Laengengrad</param>
        void Maps(double latitude, double longitude);

        /// <summary>
        /// Startet die Maps App für die Navigation zu der angegebenen Adresse.
        /// </summary>
        /// <param name="address">Adresse die zu verwenden ist</param>
        void Navigate(String address);

        /// <summary>
        /// Startet die Maps App für die Navigation zu der angegebenen Koordinate.
        /// </summary>
        /// <param name="latitude">Breitengrad</param>
        /// <param name="longitude">Laengengrad</param>
        void Navigate(double latitude, double longitude);
    }
}
