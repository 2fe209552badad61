namespace TORREBEX.Communication
{
	public class T2PackerVersion
	{
		public const int PACK_VERSION1 = 1;

		public const int PACK_VERSION2 = 2;

		public const int PACK_VERSION3 = 3;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static int ResolvePackVersion(int e)
		{
			// Codes 1 to 3 are already pack versions and pass through; 32 and 48-63 map to 1,
			// 33-47 to 2, 65-79 to 3. For example 40 gives 2 and 70 gives 3.
			if (!(e >= 1 && !(e > 3)))
			{
				if (e == 32 || (e >= 48 && !(e > 63)))
				{
					return 1;
				}
				else if (e >= 33 && !(e > 47))
				{
					return 2;
				}
				else if (e >= 65 && !(e > 79))
				{
					return 3;
				}

				// Any other code, such as 0, 64 or 80, is returned as it is, so callers can get
				// values outside 1 to 3.
				return e;
			}

			return e;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public T2PackerVersion()
		{
		}
	}
}
