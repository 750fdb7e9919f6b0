using System;
using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Блок памяти, выделенный библиотекой: указатель и размер. Dispose освобождает его через FreeMemory.
	/// </summary>
	class NativeBuffer : IDisposable
	{
		public IntPtr Ptr;

		public int Size;

		/// <summary>
		/// Copies Size bytes of the block; a zero pointer gives an empty array.
		/// </summary>
		public byte[] ReadData()
		{
			if (Ptr == IntPtr.Zero)
			{
				return new byte[0];
			}
			var data = new byte[Size];
			Marshal.Copy(Ptr, data, 0, Size);
			return data;
		}

		public void Dispose()
		{
			NativeApi.FreeMemory(ref Ptr, Size);
		}
	}
}
