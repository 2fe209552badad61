/*
 * Maps an integer version code onto one of the three pack versions through ResolvePackVersion;
 * apart from that the class only names versions 1 to 3.
 */
namespace TORREBEX.Communication
{
	public class T2PackerVersion
	{
		public const int PACK_VERSION1 = 1;

		public const int PACK_VERSION2 = 2;

		public const int PACK_VERSION3 = 3;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static int ResolvePackVersion(int versionCode)
		{
			// Codes 1 to 3 pass straight through, and 32 to 79 fold onto 1, 2 or 3; for example 40
			// gives 2 and 70 gives 3, while 64 or 0 come back unchanged.
			if (!(versionCode >= 1 && !(versionCode > 3)))
			{
				if (versionCode == 32 || (versionCode >= 48 && !(versionCode > 63)))
				{
					return PACK_VERSION1;
				}
				else if (versionCode >= 33 && !(versionCode > 47))
				{
					return PACK_VERSION2;
				}
				else if (versionCode >= 65 && !(versionCode > 79))
				{
					return PACK_VERSION3;
				}

				return versionCode;
			}

			return versionCode;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public T2PackerVersion()
		{
		}
	}
}
