/*
 * Plain bundle of public fields that carries identifiers, a date, numbers, flags and text between
 * pages; it has no logic, so callers set and read every value and nothing is checked.
 */
using CareTour.Data;
using System;
using Xamarin.Forms;

namespace CareTour.Pages
{
    public class Arguments
    {
        public ListePage.Ansichten Ansicht;
        public Guid TourenplanID;
        public Guid AccountID;
        public Guid MitarbeiterID;
        public Guid TourID;
        public Guid UebergabeID;
        public Guid ProzessID;
        public DateTime Datum;
        public int HB;
        public int Dauer;
        public bool ReadOnly;
        public bool ShowSearch;
        public string Kennung;
        public string Trace;
    }
}
