/*
 * Two static string arrays that stay null until other code assigns them.
 */
using System.Runtime.CompilerServices;

namespace Licensing
{
	internal sealed class StringTables
	{
		internal static string[] Labels;

		internal static string[] Entries;
	}
}
