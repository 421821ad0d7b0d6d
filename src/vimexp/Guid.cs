/*
 * Wraps System.Guid in a value type that compares and hashes by its wrapped value and prints as 32
 * hex digits without dashes. Utils builds ids from integers and formats project-file lines.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace vimexp
{
	public struct Guid
	{
		readonly System.Guid value;

		Guid(System.Guid g)
		{
			value = g;
		}

		public static explicit operator Guid(System.Guid g)
		{
			return new Guid(g);
		}

		public static bool operator ==(Guid a, Guid b)
		{
			return a.value == b.value;
		}

		public static bool operator !=(Guid a, Guid b)
		{
			return a.value != b.value;
		}

		public override bool Equals(object o)
		{
			return o is Guid g && g == this;
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		public override string ToString()
		{
			return value.ToString("N");
		}
	}

	public static class Utils
	{
		public static Guid IntToGUID(uint v)
		{
			// The uint's bits fill the first field, and all other bytes are zero.
			return (Guid)new System.Guid((int)v, 0, 0, new byte[8]);
		}

		// One tab-separated line of a project file; numbers in the invariant culture.
		internal static string Line(IEnumerable<object> items)
		{
			// Other values get tabs and line breaks replaced by spaces, so one field cannot break
			// the line, and null becomes empty.
			return string.Join("\t", items.Select(o => o is System.IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
				: (o?.ToString() ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')));
		}
	}
}
