/*
 * Tests the certificate calls on the shared node fixture's context. They read the own certificate,
 * verify it against a foreign one, view it, request a new one and walk its chain. Results the
 * library hands out are copied into managed arrays and freed through NativeBuffer.
 */
using System;
using System.Text;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	[Collection("Node")]
	public class CertificateTests
	{
		private readonly NodeFixture node;

		public CertificateTests(NodeFixture node)
		{
			this.node = node;
		}

		/// <summary>
		/// GetCurrentCertificate writes the pointer and size straight into the buffer's fields,
		/// ReadData copies them, and the using block frees the block.
		/// </summary>
		private byte[] OwnCertificate()
		{
			using (var certificate = new NativeBuffer())
			{
				NativeApi.GetCurrentCertificate(node.Context, out certificate.Ptr, out certificate.Size);
				return certificate.ReadData();
			}
		}

		[Fact]
		public void OwnCertificateVerifiesAndAStrangerIsNotTrusted()
		{
			var certificate = OwnCertificate();
			Assert.Equal("CERT " + NodeFixture.OwnId + " Ivanov Ivan", Encoding.UTF8.GetString(certificate));
			// The trust status comes back as a number: 0 for the own certificate, NotTrusted for
			// an unknown one, and an exception for null input.
			Assert.Equal(0u, NativeApi.VerifyCertificate(node.Context, certificate));
			Assert.Equal((uint)CertificateTrustStatusInternal.NotTrusted,
				NativeApi.VerifyCertificate(node.Context, Encoding.UTF8.GetBytes("CERT 99999999 Stranger")));
			Assert.Throws<ExceptionWithCode>(() => NativeApi.VerifyCertificate(node.Context, null));
		}

		[Fact]
		public void ViewEncodedCertificatePassesOnTheOwnCertificate()
		{
			NativeApi.ViewEncodedCertificate(node.Context, OwnCertificate());
			Assert.Throws<ExceptionWithCode>(() => NativeApi.ViewEncodedCertificate(node.Context, null));
		}

		[Fact]
		public void CertificateRequestOfTheOwnUser()
		{
			Assert.Equal("REQ " + NodeFixture.OwnId + " Ivanov Ivan",
				Encoding.UTF8.GetString(NativeApi.CreateNewCertificateRequest(node.Context, true)));
			// With false no request is returned, only null.
			Assert.Null(NativeApi.CreateNewCertificateRequest(node.Context, false));
		}

		[Fact]
		public void ChainOfTheOwnCertificate()
		{
			var certificate = OwnCertificate();
			var chain = NativeApi.CreateCertificateChain(node.Context, certificate);
			CertificateTrustStatusInternal status;
			long time;
			int count;
			NativeApi.ReadCertificateChainCommonInfo(chain, out status, out time, out count);
			Assert.Equal(2, count);
			Assert.Equal(CertificateTrustStatusInternal.NoError, status);
			// The chain's time is a FILETIME and must fall within a minute of now.
			Assert.InRange(DateTime.FromFileTimeUtc(time), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

			var element = NativeApi.GetCertificateChainElement(chain, 0);
			Assert.Equal(certificate, element.EncodedCertificate.ReadData());
			Assert.Equal(IntPtr.Zero, element.EncodedCrlContext.Ptr);
			// This element has no using block, so its certificate is freed by hand; ReadText frees
			// the next one.
			element.EncodedCertificate.Dispose();
			element = NativeApi.GetCertificateChainElement(chain, 1);
			Assert.Equal("CERT 00000000 Root", NodeFixture.ReadText(element.EncodedCertificate));
			// The chain has two elements, so index 2 is out of range and throws.
			Assert.Throws<ExceptionWithCode>(() => NativeApi.GetCertificateChainElement(chain, 2));

			// Closing zeroes the handle, and closing a zero handle again still returns 0.
			Assert.Equal(0, NativeApi.CloseCertificateChain(ref chain));
			Assert.Equal(IntPtr.Zero, chain);
			Assert.Equal(0, NativeApi.CloseCertificateChain(ref chain));
		}
	}
}
