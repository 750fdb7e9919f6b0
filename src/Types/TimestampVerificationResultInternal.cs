using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Результат проверки одного штампа времени (24 байта).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	struct TimestampVerificationResultInternal
	{
		public int SignatureIndex;

		public int TimestampIndex;

		public uint Status;

		public uint CertificateStatus;

		/// <summary>
		/// Время штампа (FILETIME).
		/// </summary>
		public long Time;
	}
}
