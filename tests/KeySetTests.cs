/*
 * Tests key set handling on the shared node folder: opening and duplicating contexts, password and
 * distributive errors, the Overwrite flag, and NativeBuffer freeing. It also checks random data
 * and hashing. Relative file names resolve in the fixture's folder, since that folder is the
 * current directory.
 */
using System;
using System.IO;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	[Collection("Node")]
	public class KeySetTests
	{
		private readonly NodeFixture node;

		public KeySetTests(NodeFixture node)
		{
			this.node = node;
		}

		[Fact]
		public void UnpackedKeySetOpens()
		{
			// The fixture's unpack writes the key set as a file named "keyset" in the keys folder.
			Assert.True(File.Exists(Path.Combine(node.Folder, "keyset")));
			var context = node.Open();
			Assert.NotEqual(IntPtr.Zero, context.pCryptoProvider);
			NativeApi.CloseUserContext(context);
		}

		[Fact]
		public void DuplicateWorksAfterItsSourceIsClosed()
		{
			var source = node.Open();
			var copy = new UserContextInternal();
			// The duplicate keeps working after its source is closed; closing zeroes the source's
			// pCryptoProvider, and hashing with the source then throws.
			NativeApi.DuplicateContext(source, copy);
			NativeApi.CloseUserContext(source);

			Assert.Equal(IntPtr.Zero, source.pCryptoProvider);
			Assert.Throws<ExceptionWithCode>(() => NativeApi.HashData(source, new byte[] { 1 }));
			Assert.Equal(32, NativeApi.HashData(copy, new byte[] { 1 }).Length);
			NativeApi.CloseUserContext(copy);
		}

		[Fact]
		public void WrongPasswordReportsCodeDescriptionAndProviderText()
		{
			var context = new UserContextInternal();
			var error = Assert.Throws<ExceptionWithCode>(() => NativeApi.InitializeUserContext(context, "wrong"));
			// The code is 2, and the message has the form "[NativeApi.Method] description
			// [provider text]".
			Assert.Equal(2, error.Code);
			Assert.Equal("[NativeApi.InitializeUserContext] access to the key set denied [wrong password]", error.Message);
			// A null password throws as well.
			Assert.Throws<ExceptionWithCode>(() => NativeApi.InitializeUserContext(context, null));
		}

		[Fact]
		public void NotADistributiveReportsTheReason()
		{
			File.WriteAllText("bad.dst", "no key set here\n");
			var error = Assert.Throws<ExceptionWithCode>(() => NativeApi.UnpackKeySetDistributive("bad.dst",
				new PathNames { KeysFolder = node.Folder }, KeySetDistributiveUnpackOptions.Overwrite));
			// Here the reason follows the bracketed tag with no space.
			Assert.StartsWith("[NativeApi.UnpackKeySetDistributive]line 1 is not", error.Message);
		}

		[Fact]
		public void ExistingKeySetIsReplacedOnlyWithOverwrite()
		{
			// "other" is a fresh keys folder, and the two distributives differ only in the own id
			// of their header line.
			var keys = new PathNames { KeysFolder = Directory.CreateDirectory("other").FullName };
			NodeFixture.WriteDistributive("first.dst", NodeFixture.OwnId);
			NodeFixture.WriteDistributive("second.dst", NodeFixture.OtherId);
			NativeApi.UnpackKeySetDistributive("first.dst", keys, KeySetDistributiveUnpackOptions.None);

			// Without Overwrite the second unpack does not throw and leaves the first key set in
			// place; with Overwrite the key set becomes a copy of the second distributive.
			NativeApi.UnpackKeySetDistributive("second.dst", keys, KeySetDistributiveUnpackOptions.None);
			Assert.Equal(File.ReadAllText("first.dst"), File.ReadAllText("other/keyset"));
			NativeApi.UnpackKeySetDistributive("second.dst", keys, KeySetDistributiveUnpackOptions.Overwrite);
			Assert.Equal(File.ReadAllText("second.dst"), File.ReadAllText("other/keyset"));
		}

		[Fact]
		public void NativeBufferFreesAndZeroesItsPointer()
		{
			var buffer = new NativeBuffer { Ptr = NativeApi.AllocMemory(3), Size = 3 };
			System.Runtime.InteropServices.Marshal.Copy(new byte[] { 7, 8, 9 }, 0, buffer.Ptr, 3);
			Assert.Equal(new byte[] { 7, 8, 9 }, buffer.ReadData());
			buffer.Dispose();
			// Dispose frees the block and zeroes Ptr, and freeing a zero pointer returns 0.
			Assert.Equal(IntPtr.Zero, buffer.Ptr);
			Assert.Equal(0, NativeApi.FreeMemory(ref buffer.Ptr, 3));
		}

		[Fact]
		public void RandomHasTheAskedLength()
		{
			// The random array has exactly the length asked for.
			Assert.Equal(40, NativeApi.GenerateRandom(node.Context, 40).Length);
		}

		[Fact]
		public void HashIs32BytesAndFollowsTheData()
		{
			// The hash is 32 bytes, the same input gives the same hash, and changing the last byte
			// changes it.
			var hash = NativeApi.HashData(node.Context, new byte[] { 1, 2, 3 });
			Assert.Equal(32, hash.Length);
			Assert.Equal(hash, NativeApi.HashData(node.Context, new byte[] { 1, 2, 3 }));
			Assert.NotEqual(hash, NativeApi.HashData(node.Context, new byte[] { 1, 2, 4 }));
		}
	}
}
