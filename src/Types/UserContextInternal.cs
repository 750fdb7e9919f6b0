using System;
using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Контекст M:User: текст ошибки провайдера и описатель открытого контейнера ключей.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class UserContextInternal
	{
		public IntPtr pProviderError;

		public IntPtr pCryptoProvider;

		/// <summary>
		/// The library's error text at pProviderError.
		/// </summary>
		public string LastErrorMessage
		{
			get { return Marshal.PtrToStringAnsi(pProviderError); }
		}
	}
}
