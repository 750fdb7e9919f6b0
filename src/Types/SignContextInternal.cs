using System;
using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Параметры операции подписи: входные данные (или подписанный контейнер) и результат в памяти библиотеки.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class SignContextInternal
	{
		public IntPtr pData;

		public int DataLength;

		public IntPtr pResult;

		public int ResultLength;
	}
}
