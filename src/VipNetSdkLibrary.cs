using System.Runtime.InteropServices;
using Lantevan.VipNetSdk.Internal.Native;

namespace Lantevan.VipNetSdk
{
	/// <summary>
	/// Загрузка динамической библиотеки SDK.
	/// </summary>
	public static class VipNetSdkLibrary
	{
		/// <summary>
		/// Loads tcc_itcs.dll, so that a missing library fails at the first call through NativeApi.
		/// </summary>
		public static void Initialize()
		{
			NativeLibrary.Load(NativeApi.TccItcs, typeof(VipNetSdkLibrary).Assembly, null);
		}
	}
}
