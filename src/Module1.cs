using System.Runtime.InteropServices;
using System.Text;

namespace MessengerLite
{
	public static class Module1
	{
		public const int nMessagePort = 7710;
		public const int nDiscoveryPort = 7711;
		/// <summary>
		/// 1 asks Form2's discovery thread to stop; it is read by that thread, hence volatile.
		/// </summary>
		public static volatile int nDis;
		public static int nThreadStatus;

		[DllImport("kernel32", CharSet = CharSet.Auto)]
		public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

		[DllImport("kernel32", CharSet = CharSet.Auto)]
		public static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);
	}
}
