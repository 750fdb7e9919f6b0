using System;

namespace Lantevan.VipNetSdk
{
	/// <summary>
	/// Ошибка библиотеки SDK: сообщение и код возврата функции tcc_itcs.dll.
	/// </summary>
	public class ExceptionWithCode : Exception
	{
		public ExceptionWithCode(int code, string message)
			: base(message)
		{
			Code = code;
		}

		/// <summary>
		/// Код ошибки, возвращённый библиотекой.
		/// </summary>
		public int Code { get; }
	}
}
