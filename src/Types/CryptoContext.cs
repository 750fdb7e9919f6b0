using System;
using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Параметры шифрования: входные и выходные данные, получатели (мультистрока идентификаторов).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class CryptoContext
	{
		public IntPtr pInputData;

		public int InputDataLength;

		public IntPtr pOutputData;

		public int OutputDataLength;

		public IntPtr pReceivers;

		public int ReceiversLength;
	}
}
