using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Параметры упаковки ДК: исходный файл, получатель и файл конверта.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class MftpPackContext
	{
		public string SourceFile;

		public string ReceiverId;

		public string EnvelopeFile;
	}
}
