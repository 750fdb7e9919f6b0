/*
 * Tests encryption through a helper. The helper copies the text and the receiver multistring into
 * library memory, encrypts them, and frees both inputs. It returns a context whose input is the
 * encrypted output, so that GetReceivers and Decrypt can work on it.
 */
using System.Text;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	[Collection("Node")]
	public class EncryptionTests
	{
		private readonly NodeFixture node;

		public EncryptionTests(NodeFixture node)
		{
			this.node = node;
		}

		private CryptoContext Encrypt(string text, string receivers)
		{
			var data = NodeFixture.Block(Encoding.UTF8.GetBytes(text));
			// The added "\0" closes the multistring: "A\0B\0" becomes "A\0B\0\0".
			var ids = NodeFixture.Block(Encoding.ASCII.GetBytes(receivers + "\0"));
			var context = new CryptoContext
			{
				pInputData = data.Ptr, InputDataLength = data.Size, pReceivers = ids.Ptr, ReceiversLength = ids.Size
			};
			NativeApi.Encrypt(node.Context, context);
			data.Dispose();
			ids.Dispose();
			return new CryptoContext { pInputData = context.pOutputData, InputDataLength = context.OutputDataLength };
		}

		[Fact]
		public void EncryptedForBothGivesReceiversAndDecryptsBack()
		{
			var encrypted = Encrypt("secret plan", NodeFixture.OwnId + "\0" + NodeFixture.OtherId + "\0");
			var bytes = new NativeBuffer { Ptr = encrypted.pInputData, Size = encrypted.InputDataLength }.ReadData();
			// The encrypted bytes must not contain the plain text.
			Assert.DoesNotContain("secret plan", Encoding.UTF8.GetString(bytes));

			NativeApi.GetReceivers(node.Context, encrypted);
			// The receivers come back in the order they were given, with the closing null.
			Assert.Equal(NodeFixture.OwnId + "\0" + NodeFixture.OtherId + "\0\0",
				NodeFixture.ReadText(new NativeBuffer { Ptr = encrypted.pReceivers, Size = encrypted.ReceiversLength }));
			NativeApi.Decrypt(node.Context, encrypted);
			Assert.Equal("secret plan",
				NodeFixture.ReadText(new NativeBuffer { Ptr = encrypted.pOutputData, Size = encrypted.OutputDataLength }));
		}

		[Fact]
		public void OnlyReceiversDecryptAndOnlyKnownUsersReceive()
		{
			var encrypted = Encrypt("for Petrov", NodeFixture.OtherId + "\0");
			// An envelope addressed only to the other user cannot be decrypted with the own
			// context, and an unknown id cannot be a receiver.
			Assert.Throws<ExceptionWithCode>(() => NativeApi.Decrypt(node.Context, encrypted));
			Assert.Throws<ExceptionWithCode>(() => Encrypt("for nobody", "99999999\0"));
		}
	}
}
