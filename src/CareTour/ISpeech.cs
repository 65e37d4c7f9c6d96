using System;

namespace CareTour
{
    /// <summary>
    /// Speech input whose results come back through callbacks instead of return values.
    /// </summary>
    public interface ISpeech
    {
        /// <summary>
        /// Pruefen ob die Spracherkennung im Geraet funktioniert.
        /// </summary>
        /// <returns>Die Spracherkennung ist ueber die Geraeteeinstellungen vorhanden.</returns>
        bool IsSpeechInputAvailable();

        /// <summary>
        /// Starten der Spracherkennung. Die Methode kehrt sofort zurueck und ruft,
        /// wenn etwas gefunden wurde, die Ereignisse onResult bzw. error auf.
        /// </summary>
        /// <param name="onResult">Ereignis wird aufgerufen, wenn etwas gefunden wurde</param>
        /// <param name="error">Ereignis wird aufgerufen, bei einem Fehler z.B. Timeout</param>
        void Start(Action<string, bool> onResult, Action<string> error);

        /// <summary>
        /// Stoppt die Spracherkennung.
        /// </summary>
        void Stop();
    }
}
