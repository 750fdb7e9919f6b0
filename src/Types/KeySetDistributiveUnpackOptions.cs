using System;

namespace Lantevan.VipNetSdk.Internal.Native.Types
{
	/// <summary>
	/// Флаги разархивирования дистрибутива ключей.
	/// </summary>
	[Flags]
	enum KeySetDistributiveUnpackOptions : uint
	{
		None = 0,

		Overwrite = 1
	}
}
