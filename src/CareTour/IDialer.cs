using System;

namespace CareTour
{
    /// <summary>
    /// Hands a number to the phone app.
    /// </summary>
    public interface IDialer
    {
        /// <summary>
        /// Startet die APP Telefon und wählt die angegebene Nummer.
        /// </summary>
        /// <param name="number">Zu wählende Nummer</param>
        /// <returns>Die Nummer war gültig.</returns>
        bool Dial(String number);
    }
}
