namespace CareTour
{
	/// <summary>
	/// Kinds of working time stamped in Log.KEY_Zeittyp, with the codes of Common.CASE_KEY_ZEITTYP.
	/// </summary>
	public enum eZeittyp
	{
		Wegezeit = 5,
		Pause = 7,
		Dienstbesprechung = 16,
		SonstigeArbeitszeit = 18,
		UebergabezeitSonstige = 20,
		Buero = 22,
	}
}
