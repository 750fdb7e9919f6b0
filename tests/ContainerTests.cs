/*
 * Tests the operations on signed containers: merging, extracting and deleting signatures, removing
 * attributes, adding time stamps, and the file variants of each. Containers come from
 * SigningTests.Sign as managed bytes, and each ToBuffer call returns a new managed array. The
 * number after each container is its source type: 0 is used throughout, and 1 is refused. Files
 * are written as "out.sig" in the fixture's folder, which is the current directory.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	[Collection("Node")]
	public class ContainerTests
	{
		private readonly NodeFixture node;

		public ContainerTests(NodeFixture node)
		{
			this.node = node;
		}

		/// <summary>
		/// Copies the container into library memory, reads the signature count, frees the signer
		/// multistring, and returns the count.
		/// </summary>
		private static int Count(byte[] container)
		{
			var info = new SignatureInfoInternal();
			NativeApi.GetSignatureInfo(SigningTests.Input(container), info);
			NativeApi.FreeMemory(ref info.pSigners, info.SignersLength);
			return info.SignaturesCount;
		}

		[Fact]
		public void MergeExtractAndDelete()
		{
			var merged = NativeApi.MergeSignaturesToBuffer(SigningTests.Sign(node.Context, "act"), 0,
				SigningTests.Sign(node.Context, "act"), 0);
			// Two signatures of the same data merge into a container with a count of 2.
			Assert.Equal(2, Count(merged));
			// The last argument is a signature index: extracting signature 1 leaves one signature,
			// and deleting signature 0 also leaves one.
			Assert.Equal(1, Count(NativeApi.ExtractSingleSignatureAndSaveToBuffer(merged, 0, 1)));
			Assert.Equal(1, Count(NativeApi.DeleteSingleSignatureAndSaveToBuffer(merged, 0, 0)));
			// With only signatures 0 and 1 present, index 2 throws.
			Assert.Throws<ExceptionWithCode>(() => NativeApi.ExtractSingleSignatureAndSaveToBuffer(merged, 0, 2));
			// Containers signed over different data cannot be merged.
			Assert.Throws<ExceptionWithCode>(() => NativeApi.MergeSignaturesToBuffer(merged, 0,
				SigningTests.Sign(node.Context, "other act"), 0));
		}

		[Fact]
		public void RemoveAttributeTakesBothSignedAttributesThenFails()
		{
			var container = SigningTests.Sign(node.Context, "invoice");
			// Attribute 1 of signature 0 is removed first, then attribute 0; a third removal
			// throws, and the stripped container still verifies.
			container = NativeApi.RemoveAttributeAndSaveToBuffer(container, 0, 0, 1);
			container = NativeApi.RemoveAttributeAndSaveToBuffer(container, 0, 0, 0);
			Assert.Throws<ExceptionWithCode>(() => NativeApi.RemoveAttributeAndSaveToBuffer(container, 0, 0, 0));
			NativeApi.VerifySignature(node.Context, SigningTests.Input(container));
		}

		[Fact]
		public void TimeStampsVerifyAndDescribeThemselves()
		{
			var container = SigningTests.Sign(node.Context, "order");
			// The two stamps differ only in their second text and last flag, and below only the
			// stamp added with false has a non-zero CertificateStatus.
			container = NativeApi.AddTimeStampAndSaveToBuffer(container, 0, 0, "http://127.0.0.1/tsa", "1.2.3", true);
			container = NativeApi.AddTimeStampAndSaveToBuffer(container, 0, 0, "http://127.0.0.1/tsa", "4.5.6", false);

			int count;
			using (var results = NativeApi.VerifyTimeStamps(container, 0, out count))
			{
				Assert.Equal(2, count);
				// Each result is 24 bytes (four 4-byte fields and one 8-byte time), so two results
				// take 48 bytes.
				Assert.Equal(48, results.Size);
				var first = Marshal.PtrToStructure<TimestampVerificationResultInternal>(results.Ptr);
				// The second record starts 24 bytes after the first.
				var second = Marshal.PtrToStructure<TimestampVerificationResultInternal>(results.Ptr + 24);
				Assert.Equal(new uint[] { 0, 0, 0 }, new[] { first.Status, second.Status, first.CertificateStatus });
				Assert.NotEqual(0u, second.CertificateStatus);
				Assert.Equal(1, second.TimestampIndex);
				Assert.True(first.Time > 0);
			}
			// Each stamp is listed as "url;text", null-terminated, and the list ends with an extra
			// null.
			Assert.Equal("http://127.0.0.1/tsa;1.2.3\0http://127.0.0.1/tsa;4.5.6\0\0",
				NodeFixture.ReadText(NativeApi.GetTimeStampsInfo(container, 0, out count)));
			Assert.Equal(2, count);
		}

		[Fact]
		public void EachToFileWritesWhatItsToBufferReturns()
		{
			var one = SigningTests.Sign(node.Context, "bill");
			// Merging a container with itself gives two signatures over the same data.
			var two = NativeApi.MergeSignaturesToBuffer(one, 0, one, 0);

			NativeApi.ExtractSingleSignatureAndSaveToFile(two, 0, 1, "out.sig");
			// Each ToFile call must write exactly the bytes that its ToBuffer counterpart returns
			// for the same arguments.
			Assert.Equal(NativeApi.ExtractSingleSignatureAndSaveToBuffer(two, 0, 1), File.ReadAllBytes("out.sig"));
			NativeApi.DeleteSingleSignatureAndSaveToFile(two, 0, 0, "out.sig");
			Assert.Equal(NativeApi.DeleteSingleSignatureAndSaveToBuffer(two, 0, 0), File.ReadAllBytes("out.sig"));
			NativeApi.MergeSignaturesToFile(one, 0, two, 0, "out.sig");
			Assert.Equal(NativeApi.MergeSignaturesToBuffer(one, 0, two, 0), File.ReadAllBytes("out.sig"));
			NativeApi.RemoveAttributeAndSaveToFile(two, 0, 1, 0, "out.sig");
			Assert.Equal(NativeApi.RemoveAttributeAndSaveToBuffer(two, 0, 1, 0), File.ReadAllBytes("out.sig"));

			// The stamp's time is in seconds: the file matches the buffer made just before or just after it.
			var before = NativeApi.AddTimeStampAndSaveToBuffer(one, 0, 0, "http://127.0.0.1/tsa", "1", true);
			NativeApi.AddTimeStampAndSaveToFile(one, 0, 0, "http://127.0.0.1/tsa", "1", true, "out.sig");
			var after = NativeApi.AddTimeStampAndSaveToBuffer(one, 0, 0, "http://127.0.0.1/tsa", "1", true);
			var written = File.ReadAllBytes("out.sig");
			// A match with either neighbour suffices, since the stamp's time can change between
			// calls.
			Assert.True(written.SequenceEqual(before) || written.SequenceEqual(after));
		}

		[Fact]
		public void UnknownSourceTypeFails()
		{
			var error = Assert.Throws<ExceptionWithCode>(() =>
				NativeApi.DeleteSingleSignatureAndSaveToBuffer(SigningTests.Sign(node.Context, "x"), 1, 0));
			// The message starts with the bracketed method tag, followed by the reason.
			Assert.Equal("[NativeApi.DeleteSingleSignatureAndSaveToBuffer] unknown signed data source type", error.Message);
		}
	}
}
