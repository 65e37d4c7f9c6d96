/*
 * Holds one database row as a dictionary from field name to untyped value. The indexer first tries
 * an exact key, then a case-insensitive scan over Fields, and only adds a new key when neither
 * matches. Every successful set raises PropertyChanged so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SQLite;
using System.Linq;

namespace CareTour.Data
{
    /// <summary>
    /// Repräsentiert eine Datenbankzeille als typenloses, bindbares Objekt.
    /// </summary>
    public class ReaderItem : IReaderItem, INotifyPropertyChanged
    {
        #region Event +++++++++++++++++++++++++++++++++++++++++++++

        /// <summary>
        /// Tritt auf, wenn sich ein Eigenschaftswert ändert.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Löst das PropertyChanged Ereignis aus.
        /// </summary>
        /// <param name="propertyName">Name der Eigenschaft</param>
        protected void RaisePropertyChanged([CallerMemberName] String propertyName = "")
        {
            // With no subscribers the event is null, so a set still stores its value without
            // notifying anyone.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion Event ----------------------------------------

        #region Properties +++++++++++++++++++++++++++++++++++++++++++++

        /// <summary>
        /// Keys keep the spelling they were first stored with; if two keys differ only in case, an
        /// inexact lookup takes whichever Fields yields first.
        /// </summary>
        private readonly IDictionary<string, object> data;

        /// <summary>
        /// Ruft den Wert ab oder legt ihn fest.
        /// </summary>
        /// <param name="propertyName">Name der Eigenschaft</param>
        public object this[string propertyName]
        {
            get
            {
                // A null or empty name reads as null instead of throwing.
                if (string.IsNullOrEmpty(propertyName))
                    return null;

                if (data.ContainsKey(propertyName))
                    return data[propertyName];

                // Fields builds a new list on each call, so this fallback scan is linear; for
                // example "mandantid" finds a stored "MandantID".
                foreach (var item in Fields)
                {
                    if (string.Equals(item, propertyName, StringComparison.CurrentCultureIgnoreCase))
                        return data[item];
                }

                // An unknown field reads as null, just like a field stored as null, so callers
                // cannot tell the two apart.
                return null;
            }
            set
            {
                if (string.IsNullOrEmpty(propertyName))
                    return;

                if (data.ContainsKey(propertyName))
                {
                    data[propertyName] = value;
                    RaisePropertyChanged(propertyName);
                    return;
                }

                // A case-insensitive match overwrites the existing key and keeps its spelling, so
                // no near-duplicate field is created; the event carries the caller's spelling.
                foreach(var item in Fields)
                {
                    if (string.Equals(item, propertyName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        data[item] = value;
                        RaisePropertyChanged(propertyName);
                        return;
                    }
                }

                // A new field is added only when no key matches in any case.
                data.Add(propertyName, value);
                RaisePropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Ermittelt die Datenbankfelder der Datenbankzeile.
        /// </summary>
        public List<string> Fields { get { return data.Keys.ToList(); } }

        #endregion Properties ----------------------------------------

        #region Constructor +++++++++++++++++++++++++++++++++++++++++++++

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="ReaderItem"/> Klasse.
        /// </summary>
        public ReaderItem()
        {
            // The default string comparer is case-sensitive, which is why the indexer adds its own
            // case-insensitive fallback.
            data = new Dictionary<string, object>();
        }

        #endregion Constructor ----------------------------------------
    }
}
