namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Элемент цепочки сертификатов: статус, сертификат и контекст CRL в памяти библиотеки.
	/// </summary>
	class CertificateChainElementInternal
	{
		public CertificateTrustStatusInternal CertificateTrustStutus;

		public readonly NativeBuffer EncodedCertificate = new NativeBuffer();

		public readonly NativeBuffer EncodedCrlContext = new NativeBuffer();
	}
}
