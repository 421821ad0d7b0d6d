using System.Text;

namespace vim
{
	/// <summary>
	/// FNV-1a 64 over UTF-8 bytes: the same value on every run and machine.
	/// </summary>
	public static class Hash
	{
		const ulong Basis = 14695981039346656037UL;
		const ulong Prime = 1099511628211UL;

		public class State64
		{
			internal ulong value = Basis;

			public void Update(string s)
			{
				Update(Encoding.UTF8.GetBytes(s));
			}

			internal void Update(byte[] bytes)
			{
				foreach (var b in bytes)
					value = (value ^ b) * Prime;
			}
		}

		public static State64 Reset()
		{
			return new State64();
		}

		public static ulong Long(byte[] bytes)
		{
			var st = Reset();
			st.Update(bytes);
			return st.value;
		}

		public static ulong Long(string s)
		{
			return Long(Encoding.UTF8.GetBytes(s));
		}

		// The 64-bit hash started from the seed, folded to 32 bits.
		public static uint Int(string s, uint seed = 0)
		{
			var st = new State64 { value = Basis ^ seed };
			st.Update(s);
			return (uint)(st.value ^ (st.value >> 32));
		}
	}
}
