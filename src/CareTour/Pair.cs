namespace CareTour
{
	/// <summary>
	/// A pair serialized as {"X":..,"Y":..}; signature points are stored so in Unterschrift.PunkteJSON.
	/// </summary>
	public class Pair<TX, TY>
	{
		public TX X;
		public TY Y;

		public Pair(TX x, TY y)
		{
			X = x;
			Y = y;
		}
	}
}
