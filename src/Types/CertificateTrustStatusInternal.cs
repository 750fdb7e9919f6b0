using System;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Статус трастовости сертификата или цепочки.
	/// </summary>
	[Flags]
	enum CertificateTrustStatusInternal : uint
	{
		NoError = 0,

		NotTrusted = 1
	}
}
