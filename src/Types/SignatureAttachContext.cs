using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Файлы операций присоединения и отсоединения подписи.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class SignatureAttachContext
	{
		public string SignatureFile;

		public string DataFile;

		public string ResultFile;
	}
}
