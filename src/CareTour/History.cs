/*
 * Holds the in-app release notes as one verbatim German text, newest entry first, with each
 * heading followed by dash-prefixed change lines.
 */
using System;

using Xamarin.Forms;

namespace CareTour
{
    class History
    {
        /// <summary>
        /// Inside this verbatim string, doubled quotes come out as single quote characters. The
        /// text is exposed exactly as written, including its leading and trailing line breaks.
        /// </summary>
        public static readonly String Text =
@"
3.2.0.109
- neu: Zeitung

3.2.0.108
- Leistungen nach HB-Start automatisch anzeigen

3.2.0.107
- Tour-Info zeigt die letzten 3 Einträge je Kunde an
- Geburtstag beim Kunden und im Tourenplan anzeigen
- Karten anzeigen über Adresse

3.2.0.106:
- Probleme beim Sync behoben

3.2.0.105 :
- lange Übergabeeinträge anzeigen
- Update-Prozess überarbeitet
- Haubesuchsnummer 0 ist zulässig
- Mitarbeiterkürzel im Übergabebuch

3.2.0.104 :
- Suchen in Listen
- Fahrtenbuch speichern korrigiert
- ""3-Punkte""-Symbol anzeigen
- Sonstige Zeiten: Bemerkung erfassen
- Fix: Notizen von Sonstigen Einträgen anzeigen
- Sync: Hintergrund und manuell, %-Anzeige beim update

3.2.0.102 :
- Erst-Korrektur im Fahrtenbuch möglich
- Fehler beim Ein-/Ausblenden der Tastatur behoben
- Spracheingabe auch bei Bemerkung für Zeiterfassung

3.2.0.101 :
- Spracheingabe lässt mehr Zeit
- Detailseite für Sonstige leert nicht verwendete Felder
- richtiger Titel bei Eingabe für Zeit-Bemerkung
- Hintergrund-Sync für Übergabe möglich
- Telefon anwählen nicht mit ""leeren Nummern""
- Bemerkung beim 2x Aufruf wieder anzeigen
- Vertreten hängt Übernommene hinter eigene Tour

3.1.0.100:
- eigener Hinweiston (abschaltbar in Optionen am PC)

20.03.2018:
- Adressen der Ärzte anzeigen (Arzt in Liste antippen)
- Neuigkeiten anzeigen
";
    }
}
