using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Папки, в которые разархивируется дистрибутив ключей.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class PathNames
	{
		public string KeysFolder;
	}
}
