using System;

namespace Lantevan.VipNetSdk
{
	/// <summary>
	/// Ошибка библиотеки SDK: сообщение и код возврата функции tcc_itcs.dll.
	/// </summary>
	public class ExceptionWithCode : Exception
	{
		private readonly int code;

		public ExceptionWithCode(int code, string message)
			: base(message)
		{
			this.code = code;
		}

		/// <summary>
		/// Код ошибки, возвращённый библиотекой.
		/// </summary>
		public int Code
		{
			get { return code; }
		}
	}
}
