using System;

namespace CareTour
{
	/// <summary>
	/// A pair serialized as {"X":..,"Y":..}; signature points are stored so in Unterschrift.PunkteJSON.
	/// </summary>
	public class l<TX, TY>
	{
		public TX X;
		public TY Y;

		public l(TX x, TY y)
		{
			X = x;
			Y = y;
		}
	}

	/// <summary>
	/// The four values of the external documentation request, serialized as Item1 to Item4.
	/// </summary>
	public class q<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4>
	{
		public q(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3, item4)
		{
		}
	}
}
