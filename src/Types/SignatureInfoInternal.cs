using System;
using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Сведения о подписи: число подписей и идентификаторы подписавших (мультистрока).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class SignatureInfoInternal
	{
		public int SignaturesCount;

		public IntPtr pSigners;

		public int SignersLength;
	}
}
