using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;
using Xunit;

namespace Lantevan.VipNetSdk.Tests
{
	/// <summary>
	/// A temporary node folder, made the current directory, with the key set of two users unpacked into it
	/// and a user context opened on it. The current directory is the process's, so the tests share one
	/// collection and do not run in parallel.
	/// </summary>
	public class NodeFixture : IDisposable
	{
		public const string OwnId = "11110001";

		public const string OtherId = "11110002";

		public const string Password = "secret";

		private readonly string previousFolder = Directory.GetCurrentDirectory();

		public readonly string Folder;

		internal readonly UserContextInternal Context;

		public NodeFixture()
		{
			Folder = Path.Combine(Path.GetTempPath(), "tcc-node-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			Directory.SetCurrentDirectory(Folder);
			WriteDistributive("keys.dst", OwnId);
			NativeApi.UnpackKeySetDistributive("keys.dst",
				new PathNames { KeysFolder = Folder }, KeySetDistributiveUnpackOptions.None);
			Context = Open();
		}

		/// <summary>
		/// A key set distributive of both users; they share the alias "office".
		/// </summary>
		public static void WriteDistributive(string path, string ownId)
		{
			File.WriteAllText(path, ownId + " " + Password + "\n" +
				OwnId + ";Ivanov Ivan;ivanov;office\n" +
				OtherId + ";Petrov Petr;petrov;office\n");
		}

		/// <summary>
		/// The text of a buffer the library handed out, which is freed.
		/// </summary>
		internal static string ReadText(NativeBuffer buffer)
		{
			using (buffer)
			{
				return Encoding.UTF8.GetString(buffer.ReadData());
			}
		}

		/// <summary>
		/// A copy of the bytes in library memory, as input for the library.
		/// </summary>
		internal static NativeBuffer Block(byte[] data)
		{
			var block = new NativeBuffer { Ptr = NativeApi.AllocMemory(data.Length), Size = data.Length };
			Marshal.Copy(data, 0, block.Ptr, data.Length);
			return block;
		}

		internal UserContextInternal Open()
		{
			var context = new UserContextInternal();
			NativeApi.InitializeUserContext(context, Password);
			return context;
		}

		public void Dispose()
		{
			NativeApi.CloseUserContext(Context);
			Directory.SetCurrentDirectory(previousFolder);
			Directory.Delete(Folder, true);
		}
	}

	[CollectionDefinition("Node")]
	public class NodeCollection : ICollectionFixture<NodeFixture>
	{
	}
}
