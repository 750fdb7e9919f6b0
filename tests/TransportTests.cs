/*
 * Tests the transport module on the shared context. One test starts the module, packs a file into
 * an envelope in "outbox", sends it, finds it listed in "inbox", closes the module, and unpacks
 * the envelope. The other checks that send and close fail without a start, and that an envelope
 * for another user cannot be unpacked. All folders are relative to the fixture's folder.
 */
using System;
using System.IO;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	[Collection("Node")]
	public class TransportTests
	{
		private readonly NodeFixture node;

		public TransportTests(NodeFixture node)
		{
			this.node = node;
		}

		[Fact]
		public void PackedEnvelopeTravelsToItsReceiver()
		{
			Directory.CreateDirectory("outbox");
			Directory.CreateDirectory("inbox");
			File.WriteAllText("letter.txt", "Hello, Ivan");
			NativeApi.MftpStartTransportModule(node.Context, IntPtr.Zero);
			NativeApi.MftpPackEnvelope(node.Context, new MftpPackContext
				{ SourceFile = "letter.txt", ReceiverId = NodeFixture.OwnId, EnvelopeFile = "outbox/letter.env" });
			NativeApi.MftpSendEnvelope(node.Context, "outbox");
			// After sending, the inbox lists "letter.env" as a one-entry multistring.
			Assert.Equal("letter.env\0\0",
				NodeFixture.ReadText(NativeApi.MftpGetReceivedEnvelope(node.Context, "inbox", 0)));
			// The module is closed before unpacking, and unpacking works without a running module.
			NativeApi.MftpCloseTransportModule(node.Context);

			Directory.CreateDirectory("unpacked");
			NativeApi.MftpUnpackEnvelope(node.Context,
				new MftpUnpackContext { EnvelopeFile = "inbox/letter.env", TargetFolder = "unpacked" });
			Assert.Equal("Hello, Ivan", File.ReadAllText("unpacked/letter.txt"));
		}

		[Fact]
		public void StoppedModuleAndForeignEnvelopeFail()
		{
			Directory.CreateDirectory("stopped");
			// Send and close both fail on a module that was never started.
			Assert.Throws<ExceptionWithCode>(() => NativeApi.MftpSendEnvelope(node.Context, "stopped"));
			var error = Assert.Throws<ExceptionWithCode>(() => NativeApi.MftpCloseTransportModule(node.Context));
			Assert.StartsWith("[NativeApi.MftpCloseTransportModule]the transport module was not started", error.Message);

			File.WriteAllText("note.txt", "for Petrov");
			NativeApi.MftpPackEnvelope(node.Context, new MftpPackContext
				{ SourceFile = "note.txt", ReceiverId = NodeFixture.OtherId, EnvelopeFile = "note.env" });
			// An envelope packed for the other user cannot be unpacked with the own context.
			Assert.Throws<ExceptionWithCode>(() => NativeApi.MftpUnpackEnvelope(node.Context,
				new MftpUnpackContext { EnvelopeFile = "note.env", TargetFolder = "." }));
		}
	}
}
