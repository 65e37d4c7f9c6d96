using Xamarin.Forms;

namespace CareTour
{
    /// <summary>
    /// Device-specific services for WiFi, camera, signals and settings that each platform supplies.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Ermittelt die Geräteinformationen.
        /// </summary>
        /// <returns>Die Information zum Gerät.</returns>
        string GetInfo();

        /// <summary>
        /// Ermittelt die Device ID des Gerätes.
        /// </summary>
        /// <returns>Die Device ID</returns>
        string GetID();

        /// <summary>
        /// Ermittelt, ob die WiFi Verbindung eingeschaltet ist.
        /// </summary>
        /// <returns>Die Verbindung ist eingeschaltet.</returns>
        bool IsWifiConnected();

        /// <summary>
        /// Ermittelt, ob das WiFi aktiviert ist.
        /// </summary>
        bool IsWifiEnabled();

        /// <summary>
        /// Schaltet das WiFi ein.
        /// </summary>
        /// <returns>Das Einschalten hat funktioniert.</returns>
        bool EnableWifi();

        /// <summary>
        /// Schaltet das WiFi aus.
        /// </summary>
        /// <returns>Das ausschalten hat funktioniert.</returns>
        bool DisableWifi();

        /// <summary>
        /// Ermittelt, ob der Zugriff auf die Kamera vom Gerät freigeschaltet ist.
        /// </summary>
        /// <returns>Der Zugriff auf die Kamera wurde vom Gerät freigeschaltet.</returns>
        bool IsCameraAuthorized();

        /// <summary>
        /// Öffnet die Einstellungen des Gerätes.
        /// </summary>
        void OpenSettings();

        /// <summary>
        /// Löst das Gerätesignal aus.
        /// </summary>
        void Beep();

        /// <summary>
        /// Vibriert das Gerät für eine bestimmte Dauer.
        /// </summary>
        /// <param name="milliseconds">Dauer der Vibration</param>
        void Vibrate(long milliseconds = 500);
    }
}
