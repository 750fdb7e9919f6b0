using System.Runtime.InteropServices;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Параметры распаковки ДК: файл конверта и папка для его файла.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	class MftpUnpackContext
	{
		public string EnvelopeFile;

		public string TargetFolder;
	}
}
