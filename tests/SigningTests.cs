/*
 * Tests signing and verification, and provides the helpers Input, Result and Sign that
 * ContainerTests also uses. Input places bytes in library memory as pData, and Result reads and
 * frees pResult. Sign chains the two, freeing the input after signing, so callers get the
 * container as managed bytes. Verification puts the signed data back at pResult.
 */
using System;
using System.IO;
using System.Text;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	[Collection("Node")]
	public class SigningTests
	{
		private readonly NodeFixture node;

		public SigningTests(NodeFixture node)
		{
			this.node = node;
		}

		/// <summary>
		/// A sign context whose input is a copy of the bytes in library memory.
		/// </summary>
		internal static SignContextInternal Input(byte[] data)
		{
			var block = NodeFixture.Block(data);
			// The block passes into the context as pData, and freeing it is left to the caller.
			return new SignContextInternal { pData = block.Ptr, DataLength = block.Size };
		}

		/// <summary>
		/// The result of a sign context, read and freed.
		/// </summary>
		internal static byte[] Result(SignContextInternal context)
		{
			using (var result = new NativeBuffer { Ptr = context.pResult, Size = context.ResultLength })
			{
				return result.ReadData();
			}
		}

		internal static byte[] Sign(UserContextInternal user, string text)
		{
			var context = Input(Encoding.UTF8.GetBytes(text));
			NativeApi.Sign(user, context);
			// The input is freed before Result reads and frees the container at pResult.
			NativeApi.FreeMemory(ref context.pData, context.DataLength);
			return Result(context);
		}

		[Fact]
		public void SignedDataVerifiesAndAChangedByteFails()
		{
			var container = Sign(node.Context, "price list");
			var context = Input(container);
			NativeApi.VerifySignature(node.Context, context);
			// Verification returns the original data at pResult.
			Assert.Equal("price list", Encoding.UTF8.GetString(Result(context)));

			// The first byte equal to 'p' is changed to 'P', and verifying the altered container
			// must throw.
			var index = Array.IndexOf(container, (byte)'p');
			container[index] = (byte)'P';
			Assert.Throws<ExceptionWithCode>(() => NativeApi.VerifySignature(node.Context, Input(container)));
		}

		[Fact]
		public void VerifyAndViewPassesOnAGoodContainer()
		{
			var context = Input(Sign(node.Context, "report"));
			// The extra text is passed along with the container, and the data still comes back at
			// pResult.
			NativeApi.VerifyAndViewSignature(node.Context, context, "Report of the day");
			Assert.Equal("report", Encoding.UTF8.GetString(Result(context)));
		}

		[Fact]
		public void DetachedThenAttachedContainerVerifies()
		{
			File.WriteAllBytes("attached.sig", Sign(node.Context, "contract"));
			// Detach splits the container into the data file and a detached signature, and Attach
			// joins them into "again.sig", which verifies.
			NativeApi.DetachSignature(new SignatureAttachContext
				{ SignatureFile = "attached.sig", DataFile = "contract.txt", ResultFile = "detached.sig" });
			Assert.Equal("contract", File.ReadAllText("contract.txt"));
			NativeApi.AttachSignature(new SignatureAttachContext
				{ SignatureFile = "detached.sig", DataFile = "contract.txt", ResultFile = "again.sig" });
			NativeApi.VerifySignature(node.Context, Input(File.ReadAllBytes("again.sig")));

			var error = Assert.Throws<ExceptionWithCode>(() => NativeApi.DetachSignature(new SignatureAttachContext
				{ SignatureFile = "missing.sig", DataFile = "x.txt", ResultFile = "x.sig" }));
			// A missing signature file fails with the bracketed tag followed by the reason and the
			// file name.
			Assert.StartsWith("[NativeApi.DetachSignature]cannot read the signature file missing.sig", error.Message);
		}

		[Fact]
		public void SignatureInfoGivesCountAndSigner()
		{
			var info = new SignatureInfoInternal();
			NativeApi.GetSignatureInfo(Input(Sign(node.Context, "memo")), info);
			Assert.Equal(1, info.SignaturesCount);
			// The signers come back as a multistring: the own id, its null, and the closing null.
			Assert.Equal(NodeFixture.OwnId + "\0\0",
				NodeFixture.ReadText(new NativeBuffer { Ptr = info.pSigners, Size = info.SignersLength }));

			var error = Assert.Throws<ExceptionWithCode>(() =>
				NativeApi.GetSignatureInfo(Input(new byte[] { 1, 2, 3 }), info));
			// Bytes that are not a container throw, and the message starts with the tag the
			// library reports.
			Assert.StartsWith("[NativeApi.GetSignetureInfo]", error.Message);
		}
	}
}
