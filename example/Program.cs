/*
 * Walks the native library end to end in a throwaway working folder. It writes a key set
 * distributive, unpacks it, opens a user context, and then signs, encrypts and hashes in turn.
 * Each input passed to the library is first copied into library memory by Copy and freed with
 * FreeMemory once the call returns. Each result the library hands back is read and freed by Read
 * or by a NativeBuffer's Dispose. Library errors arrive as ExceptionWithCode, and the finally
 * block closes the context and deletes the folder whatever the try block did.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Lantevan.VipNetSdk.Internal.Native;
using Lantevan.VipNetSdk.Internal.Native.Types;

namespace Lantevan.VipNetSdk.Example
{
	/// <summary>
	/// The library's example: unpacks a key set of two users in a temporary node folder, opens the user context
	/// with the password (the first argument, "secret" when none is given), and shows the users, a signature,
	/// an encryption and a hash. A wrong password is reported and the program exits with 1.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			var password = args.Length > 0 ? args[0] : "secret";
			// The "N" format gives 32 hex digits with no hyphens, so each run gets a fresh folder
			// name.
			var folder = Path.Combine(Path.GetTempPath(), "tcc-example-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			// Making the folder current lets the relative name "keys.dst" below resolve inside it.
			Directory.SetCurrentDirectory(folder);
			// A header line comes first, then one semicolon-separated line per user.
			File.WriteAllText("keys.dst", "11110001 secret\n11110001;Ivanov Ivan;ivanov\n11110002;Petrov Petr;petrov\n");
			// The context is created before the try block so that the finally block can always
			// pass it to CloseUserContext.
			var context = new UserContextInternal();
			try
			{
				NativeApi.UnpackKeySetDistributive("keys.dst", new PathNames { KeysFolder = folder },
					KeySetDistributiveUnpackOptions.None);
				// A wrong password throws ExceptionWithCode here, which the catch block turns into
				// exit code 1.
				NativeApi.InitializeUserContext(context, password);

				// Only the first UserIdSize bytes of the returned array are decoded.
				Console.WriteLine("Own id: " + Encoding.ASCII.GetString(NativeApi.GetOwnId(context), 0, NativeApi.UserIdSize));
				// The id list is a multistring and is kept, because it also serves as the receiver
				// list for encryption below.
				var ids = Read(NativeApi.GetUserIdList(context));
				// TrimEnd drops the trailing terminators so that Split yields no empty entry;
				// "A\0B\0\0" becomes "A\0B" and then { "A", "B" }.
				foreach (var id in ids.TrimEnd('\0').Split('\0'))
				{
					var user = NativeApi.GetUserInfo(context, id);
					Console.WriteLine("User: {0} {1} ({2})", user.UserId, user.UserName, user.UserAlias);
				}

				var signContext = new SignContextInternal();
				signContext.pData = Copy("Price list, 13 December", out signContext.DataLength);
				NativeApi.Sign(context, signContext);
				// The input block is freed as soon as Sign returns, while the signed container
				// stays at pResult.
				NativeApi.FreeMemory(ref signContext.pData, signContext.DataLength);
				// The container is wrapped so that its Dispose can free it, but only after
				// verification, which reads the same block as its input.
				var container = new NativeBuffer { Ptr = signContext.pResult, Size = signContext.ResultLength };
				var verifyContext = new SignContextInternal { pData = container.Ptr, DataLength = container.Size };
				// Verification leaves the signed data at pResult, and Read frees that block after
				// decoding it.
				NativeApi.VerifySignature(context, verifyContext);
				Console.WriteLine("Signed ({0} bytes) and verified: {1}", container.Size,
					Read(new NativeBuffer { Ptr = verifyContext.pResult, Size = verifyContext.ResultLength }));
				container.Dispose();

				var cryptoContext = new CryptoContext();
				cryptoContext.pInputData = Copy("Meeting at noon", out cryptoContext.InputDataLength);
				// The receivers are the id multistring read above, so every listed user becomes a
				// receiver.
				cryptoContext.pReceivers = Copy(ids, out cryptoContext.ReceiversLength);
				NativeApi.Encrypt(context, cryptoContext);
				NativeApi.FreeMemory(ref cryptoContext.pInputData, cryptoContext.InputDataLength);
				NativeApi.FreeMemory(ref cryptoContext.pReceivers, cryptoContext.ReceiversLength);
				// The encrypted output becomes the input of a fresh context, which is the form
				// GetReceivers and Decrypt take.
				var encrypted = new CryptoContext
					{ pInputData = cryptoContext.pOutputData, InputDataLength = cryptoContext.OutputDataLength };
				NativeApi.GetReceivers(context, encrypted);
				Console.WriteLine("Encrypted ({0} bytes) for: {1}", encrypted.InputDataLength,
					Read(new NativeBuffer { Ptr = encrypted.pReceivers, Size = encrypted.ReceiversLength })
						.TrimEnd('\0').Replace('\0', ' '));
				// Decrypt fills pOutputData of the same context with the plain text.
				NativeApi.Decrypt(context, encrypted);
				// The encrypted block is freed once decrypted, and Read below frees the plain
				// text.
				NativeApi.FreeMemory(ref encrypted.pInputData, encrypted.InputDataLength);
				Console.WriteLine("Decrypted: " + Read(new NativeBuffer { Ptr = encrypted.pOutputData, Size = encrypted.OutputDataLength }));

				// HashData takes and returns managed arrays, so no library memory is handled here.
				var hash = NativeApi.HashData(context, Encoding.UTF8.GetBytes("Meeting at noon"));
				Console.WriteLine("Hash: " + BitConverter.ToString(hash).Replace("-", ""));
				return 0;
			}
			catch (ExceptionWithCode error)
			{
				Console.Error.WriteLine(error.Message);
				return 1;
			}
			finally
			{
				NativeApi.CloseUserContext(context);
				// The process leaves the folder before it is deleted recursively, so the folder is
				// no longer its working directory.
				Directory.SetCurrentDirectory(Path.GetTempPath());
				Directory.Delete(folder, true);
			}
		}

		/// <summary>
		/// A copy of the text in library memory.
		/// </summary>
		private static IntPtr Copy(string text, out int length)
		{
			var data = Encoding.UTF8.GetBytes(text);
			length = data.Length;
			var block = NativeApi.AllocMemory(length);
			Marshal.Copy(data, 0, block, length);
			return block;
		}

		/// <summary>
		/// The text of a buffer the library handed out, which is freed.
		/// </summary>
		private static string Read(NativeBuffer buffer)
		{
			using (buffer)
			{
				return Encoding.UTF8.GetString(buffer.ReadData());
			}
		}
	}
}
