/*
 * Supplies a fixed build-date text that callers read as a plain string, not as a parsed DateTime.
 */
using System;

namespace CareTour
{
	public sealed class BuildMetadata
	{
		public static String BuildDate => "This can be any arbitrary string";
	}
}
