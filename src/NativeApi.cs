using System;
using System.Text;
using System.Runtime.InteropServices;
using Lantevan.VipNetSdk.Internal.Native.Types;

namespace Lantevan.VipNetSdk.Internal.Native
{
	/// <summary>
	/// Thin static wrappers over the native exports. Each public method converts a non-zero result
	/// code into an ExceptionWithCode, and methods returning a NativeBuffer hand ownership of that
	/// buffer to the caller.
	/// </summary>
	static class NativeApi
	{
		/// <summary>
		/// Имя динамической библиотеки SDK Tcc_itcs.dll
		/// </summary>
		internal const string TccItcs = "tcc_itcs.dll";

		/// <summary>
		///M:User идентификатора (формат D8)
		/// </summary>
		public const int UserIdSize = 8;

		/// <summary>
		/// Размер буфера для получения идентификатора M:User
		/// </summary>
		public const int UserIdBuferSize = UserIdSize + 1;

		/// <summary>
		/// Размер буфера для получения M:User псевдонимов
		/// </summary>
		public const int UserAliasBufferSize = 246;

		/// <summary>
		/// Размер буфера для получения M:User имен
		/// </summary>
		public const int UserNameBufferSize = 57;

		/// <summary>
		/// Размер буфера для получения описания ошибки
		/// </summary>
		private const int ErrorBufferSize = 2048;

		/// <summary>
		/// Every member of this class calls into the native library, so SDK initialization runs
		/// once in the static constructor before the first call through NativeApi.
		/// </summary>
		static NativeApi()
		{
			VipNetSdkLibrary.Initialize();
		}

		#region InitializeUserContext, CloseUserContext, DuplicateContext members

		/// <summary>
		/// Инициализация контекста M:User.
		/// </summary>
		/// <param name="password">Пароль для доступа к контейнеру ключей.</param>
		/// <returns>Возвращает код ошибки, в случае успешного завершения возвращается ноль.</returns>
		/// <remarks><para>
		/// Для доступа к данным с помощью функций ViPNet CSP необходимо получить M:HandleContext.
		/// Инициализация контекста выполняется путем открытия контейнера ключей,
		/// если контекст получен, его следует сохранить для дальнейшего использования.
		/// Пример кода получения контекста можно посмотреть в M:InitializationGetting.</para>
		/// <para>При каждой операции обращения к данным необходимо указывать этот контекст.</para></remarks>
		[DllImport(TccItcs, EntryPoint = @"EXT_InitCrypt")]
		private static extern int EXT_InitCrypt(
			string password, int passwordLength, [MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context);

		/// <summary>
		/// Opens the key container with the password and fills userContext. On a non-zero code it
		/// throws, and the message may include the provider error stored in the same context.
		/// </summary>
		public static void InitializeUserContext(UserContextInternal userContext, string password)
		{
			// The length passed includes one extra position for the terminating character. An
			// empty password gives 1, and null is counted the same way as an empty string.
			var passwordLength = (password ?? string.Empty).Length + 1;
			var resultCode = EXT_InitCrypt(password, passwordLength, userContext);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.InitializeUserContext]");
		}

		/// <summary>
		/// Закрытие контекста M:User.
		/// </summary>
		[DllImport(TccItcs, EntryPoint = @"EXT_CloseCrypt")]
		private static extern void EXT_CloseCrypt([MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context);

		public static void CloseUserContext(UserContextInternal userContext)
		{
			EXT_CloseCrypt(userContext);
		}

		/// <summary>
		/// Дублирование контекста M:User.
		/// </summary>
		/// <param name="sourceContext">Контекст, по которому потоку создана криптограмма.</param>
		/// <param name="copyContext">Куда скопировали контекст.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_DuplicateContext")]
		private static extern int EXT_DuplicateContext(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal sourceContext,
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal copyContext);

		public static void DuplicateContext(UserContextInternal sourceContext, UserContextInternal copyContext)
		{
			var resultCode = EXT_DuplicateContext(sourceContext, copyContext);
			CheckResultCodeWithException(resultCode, sourceContext, "[NativeApi.DuplicateContext]");
		}

		#endregion

		#region AllocMemory, FreeMemory member

		/// <summary>
		/// Описание ошибки по коду возврата функции
		/// </summary>
		/// <param name="errorCode">код ошибки</param>
		/// <param name="sbErrorDescription">буфер описания ошибки</param>
		/// <param name="errorDescriptionSize"></param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetErrorDefinition")]
		private static extern void EXT_GetErrorDefinition(int errorCode, StringBuilder sbErrorDescription,
			ref int errorDescriptionSize);

		/// <summary>
		/// Выделить блок памяти размером dataLength.
		/// </summary>
		/// <param name="dataLength">Размер выделяемого блока памяти.</param>
		/// <returns>Возвращает указатель на выделенный блок памяти.</returns>
		/// <remarks>После окончания использования блока памяти обязательно вызывать 
		/// метод M:FreeMemory(@0,System.Int32) для высвобождения блока памяти.</remarks>
		[DllImport(TccItcs, EntryPoint = @"EXT_AllocMemory")]
		private static extern IntPtr EXT_AllocMemory(int dataLength);

		public static IntPtr AllocMemory(int dataLength)
		{
			return EXT_AllocMemory(dataLength);
		}

		/// <summary>
		/// Освобождение блока памяти размером dataLength. 
		/// </summary>
		/// <param name="pData">Указатель на блок данных</param>
		/// <param name="dataLength">Размер блока памяти.</param>
		/// <returns>Возвращает код ошибки, в случае успешного завершения возвращается ноль.</returns>
		[DllImport(TccItcs, EntryPoint = @"EXT_FreeMemory")]
		private static extern int EXT_FreeMemory(IntPtr pData, int dataLength);

		/// <summary>
		/// Frees a block returned by the library and sets the caller's pointer to zero, so a second
		/// call with the same variable returns 0 without calling native code. The native result
		/// code is returned, not thrown.
		/// </summary>
		public static int FreeMemory(ref IntPtr pData, int dataLength)
		{
			// A zero pointer is treated as already freed and reported as success.
			if (pData == IntPtr.Zero)
			{
				return 0;
			}

			var resultCode = EXT_FreeMemory(pData, dataLength);
			pData = IntPtr.Zero;
			return resultCode;
		}

		#endregion

		#region Sign, VerifyAndViewSignature, VerifySignature members

		/// <summary>
		/// Подпись данных (но сертификата получателя)
		/// </summary>
		/// <param name="pContext">Контекст M:User</param>.
		/// <param name="pSignContext">Параметры операции подписи</param>.
		/// <param name="pCallBackData">«зарезервированно на будущее».</param>
		/// <returns>Возвращает код ошибки, в случае успешного завершения возвращается ноль.</returns>
		/// <remarks> <para>Пример: подпись данных размещенных в памяти. 
		/// Процедура подписи проиллюстрирована с помощью класса M:PriceListSinger, 
		/// который осуществляет подписание и проверку электронной цифровой подписи информации о прайс-листе.</para>
		/// <para>Важно! При проверке подписи библиотека SDK должна иметь возможность построить 
		/// M:CertificateChain подписавшего. При этом SDK пытается построить цепочку используя сертификаты в 
		/// хранилище сертификатов пользователя. Если цепь построить не удалось, библиотека SDK пытается построить 
		/// цепочку, используя сертификаты, содержащиеся в подписи или расположенные в соседствующих с подписанным 
		/// файлом файлах.</para></remarks>
		[DllImport(TccItcs, EntryPoint = @"EXT_Sign")]
		private static extern int EXT_Sign(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPStruct)] SignContextInternal pSignContext,
			IntPtr pCallBackData);

		public static void Sign(UserContextInternal userContext, SignContextInternal signContext)
		{
			var resultCode = EXT_Sign(userContext, signContext, IntPtr.Zero);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.Sign]");
		}

		/// <summary>
		/// Проверка подписи, диалоговое окно
		/// </summary>
		/// <param name="pContext">Контекст M:User</param>.
		/// <param name="pSignContext">Параметры операции подписи</param>.
		/// <param name="title">Заголовок сообщения, используемый для получения текстовой формы </param>.
		/// подписанных данных.
		/// <param name="pCallBackData">«зарезервированно на будущее».</param>
		/// <returns>Возвращает код ошибки, в случае успешного завершения возвращается ноль.</returns>
		[DllImport(TccItcs, EntryPoint = @"EXT_VerifyViewSignResult")]
		private static extern int EXT_VerifyViewSignResult(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPStruct)] SignContextInternal pSignContext,
			String title,
			IntPtr pCallBackData);

		public static void VerifyAndViewSignature(UserContextInternal userContext, SignContextInternal signContext,
			string dataTitle)
		{
			var resultCode = EXT_VerifyViewSignResult(userContext, signContext, dataTitle, IntPtr.Zero);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.VerifyAndViewSignature]");
		}

		/// <summary>
		/// Проверка подписи
		/// </summary>
		/// <param name="pContext">Контекст M:User</param>
		/// <param name="pSignContext">Параметры операции подписи</param>
		/// <param name="pCallBackData">«зарезервированно на будущее».</param>
		/// <returns>Возвращает код ошибки, в случае успешного завершения возвращается ноль.</returns>
		/// <remarks><para>Выполнение функции также связано с проверкой статуса отзыва сертификата отправителя, 
		/// создавшего криптограмму (см. М:4.12. Проверка статуса сертификата).</para>
		/// <para>Пример: проверка подписи файла и автоматическое сохранение исходных данных) в указанную директорию 
		/// можно посмотреть в методе M:PriceListSinger.VerifySignature</para></remarks>
		[DllImport(TccItcs, EntryPoint = @"EXT_VerifySign")]
		private static extern int EXT_VerifySign(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPStruct)] SignContextInternal pSignContext,
			IntPtr pCallBackData);

		public static void VerifySignature(UserContextInternal userContext, SignContextInternal signContext)
		{
			var resultCode = EXT_VerifySign(userContext, signContext, IntPtr.Zero);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.VerifySignature]");
		}

		#endregion

		#region AttachSignature, DetachSignature member

		/// <summary>
		/// Присоединяет отсоединенную подпись.
		/// </summary>
		/// <param name="pContext">Указатель на структуру SignatureAttachContext.</param>
		/// <returns>Возвращает код ошибки, в случае успешного завершения возвращается ноль.</returns>
		[DllImport(TccItcs, EntryPoint = @"EXT_AttachSignatureEx")]
		private static extern int EXT_AttachSignatureEx([MarshalAs(UnmanagedType.LPStruct)] SignatureAttachContext pContext,
			int errorBufferSize, StringBuilder sbErrorBuffer);

		public static void AttachSignature(SignatureAttachContext signatureAttachContext)
		{
			// The buffer capacity and the size argument must stay equal, since the library is told
			// it may write ErrorBufferSize characters.
			var errorMessage = new StringBuilder(ErrorBufferSize);
			var resultCode = EXT_AttachSignatureEx(signatureAttachContext, ErrorBufferSize, errorMessage);
			CheckResultCodeWithException(resultCode, "[NativeApi.AttachSignature]" + errorMessage);
		}

		/// <summary>
		/// Отсоединяет отсоединенную подпись.
		/// </summary>
		/// <param name="pContext">Указатель на структуру SignatureAttachContext.</param>
		/// <returns>Возвращает код ошибки, в случае успешного завершения возвращается ноль.</returns>
		[DllImport(TccItcs, EntryPoint = @"EXT_DetachSignatureEx")]
		private static extern int EXT_DetachSignatureEx([MarshalAs(UnmanagedType.LPStruct)] SignatureAttachContext pContext,
			int errorBufferSize, StringBuilder sbErrorBuffer);

		public static void DetachSignature(SignatureAttachContext signatureAttachContext)
		{
			var errorMessage = new StringBuilder(ErrorBufferSize);
			var resultCode = EXT_DetachSignatureEx(signatureAttachContext, ErrorBufferSize, errorMessage);
			CheckResultCodeWithException(resultCode, "[NativeApi.DetachSignature]" + errorMessage);
		}

		#endregion

		#region GetCurrentCertificate members

		/// <summary>
		/// Получить текущий сертификат ЭЦП пользователя.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="encodedCertificatePtr">Указатель на буфер с сертификатом в закодированом представлении.</param>
		/// <param name="encodedCertificateSize">Размер буфера закодированного сертификата.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetCurrentCertificate")]
		private static extern int EXT_GetCurrentCertificate(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			out IntPtr encodedCertificatePtr,
			out int encodedCertificateSize);

		public static void GetCurrentCertificate(UserContextInternal userContext, out IntPtr encodedCertificatePtr,
			out int encodedCertificateSize)
		{
			var resultCode = EXT_GetCurrentCertificate(userContext,
				out encodedCertificatePtr, out encodedCertificateSize);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GetCurrentCertificate]");
		}

		#endregion

		#region VerifyCertificate member

		/// <summary>
		/// Проверка статуса сертификата закодированного в криптограмму.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="pEncodedCertificate">сертификат в закодированном представлении.</param>
		/// <param name="encodedCertSize">Размер буфера.</param>
		/// <param name="certificateVerificationResult">Результат проверки сертификата.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_VerifyCertificate")]
		private static extern unsafe int EXT_VerifyCertificate(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			byte* pEncodedCertificate,
			int encodedCertSize,
			out uint certificateVerificationResult);

		/// <summary>
		/// A null certificate array is passed as a null pointer with size 0. The fixed block pins
		/// the array only for the duration of the native call.
		/// </summary>
		public static unsafe uint VerifyCertificate(UserContextInternal userContext, byte[] encodedCertificate)
		{
			fixed (byte* p = encodedCertificate)
			{
				// The verification status is returned only after the result code check passes. On
				// failure the method throws instead of returning.
				uint certificateVerificationResult;
				var resultCode = EXT_VerifyCertificate(userContext, p, Length(encodedCertificate),
					out certificateVerificationResult);
				CheckResultCodeWithException(resultCode, userContext, "[NativeApi.VerifyCertificate]");

				return certificateVerificationResult;
			}
		}

		#endregion

		#region ViewEncodedCertificate member

		/// <summary>
		/// Открыть закодированный сертификат в диалоговом окне.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="pEncodedCertificate">Закодированное представление сертификата.</param>
		/// <param name="encodedCertSize">Размер буфера.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_ViewEncodedCertificate")]
		private static extern unsafe int EXT_ViewEncodedCertificate(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			byte* pEncodedCertificate,
			int encodedCertSize);

		public static unsafe void ViewEncodedCertificate(
			UserContextInternal userContext, byte[] encodedCertificateRawData)
		{
			fixed (byte* p = encodedCertificateRawData)
			{
				var resultCode = EXT_ViewEncodedCertificate(
					userContext,
					p,
					Length(encodedCertificateRawData));
				CheckResultCodeWithException(resultCode, userContext, "[NativeApi.ViewEncodedCertificate]");
			}
		}

		#endregion

		#region CreateNewCertificateRequest member

		/// <summary>
		/// Создать новый запрос сертификата.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="ppEncodedCertInfo"></param>
		/// <param name="encodedCertSize"></param>
		[DllImport(TccItcs, EntryPoint = @"EXT_CreateNewCertRequest")]
		private static extern int EXT_CreateNewCertRequest(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			ref IntPtr ppEncodedCertInfo,
			ref int encodedCertSize);

		/// <summary>
		/// Second binding of the same entry point, with plain IntPtr parameters, so that zero can
		/// be passed instead of the ref out-parameters when the output is not wanted.
		/// </summary>
		[DllImport(TccItcs, EntryPoint = @"EXT_CreateNewCertRequest")]
		private static extern int CreateNewCertRequestWithoutInfoGetting(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			IntPtr ppEncodedCertInfo,
			IntPtr encodedCertSize);

		/// <summary>
		/// With getEncodedCertificateInfo false, both output pointers are passed as zero and the
		/// method returns null. Otherwise the encoded request info is copied out of the native
		/// buffer, which is released when the using block ends.
		/// </summary>
		public static byte[] CreateNewCertificateRequest(UserContextInternal userContext,
			bool getEncodedCertificateInfo)
		{
			if (!getEncodedCertificateInfo) // Сертификат отдавать не нужно
			{
				var resultCode = CreateNewCertRequestWithoutInfoGetting(userContext, IntPtr.Zero, IntPtr.Zero);
				CheckResultCodeWithException(resultCode, userContext, "[NativeApi.CreateNewCertificateRequest]");
				return null;
			}
			using (var encodedCert = new NativeBuffer())
			{
				// The library allocates the output and fills Ptr and Size. ReadData copies the
				// bytes before the using block disposes the buffer.
				var resultCode = EXT_CreateNewCertRequest(userContext, ref encodedCert.Ptr, ref encodedCert.Size);
				CheckResultCodeWithException(resultCode, userContext, "[NativeApi.CreateNewCertificateRequest]");
				return encodedCert.ReadData();
			}
		}

		#endregion

		#region Certificate chain members

		/// <summary>
		/// Создать цепочку сертификатов.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="pEncodedCertificate">Закодированное представление сертификата.</param>
		/// <param name="encodedCertSize">Размер пердставления сертификата.</param>
		/// <param name="options">Опции построения сертификата.</param>
		/// <param name="hChain">Идентификатор цепочки сертфиккатов.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_CreateCertChain")]
		private static extern unsafe int EXT_CreateCertChain(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			byte* pEncodedCertificate,
			int encodedCertSize,
			uint options,
			out IntPtr hChain);

		/// <summary>
		/// Options are always 0 here. The returned handle belongs to the caller and must be
		/// released with CloseCertificateChain.
		/// </summary>
		public static unsafe IntPtr CreateCertificateChain(
			UserContextInternal userContext, byte[] encodedCertificateRawData)
		{
			IntPtr chain;
			// The array stays pinned only for the call. The chain handle is assigned through out
			// and outlives the fixed block.
			fixed (byte* p = encodedCertificateRawData)
			{
				var errorCode = EXT_CreateCertChain(userContext, p,
					Length(encodedCertificateRawData), 0, out chain);
				CheckResultCodeWithException(errorCode, userContext, "[NativeApi.CreateCertificateChain]");
			}
			return chain;
		}

		/// <summary>
		/// Закрыть цепочку сертификатов.
		/// </summary>
		/// <param name="hChain">Идентификатор цепочки сертификатов.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_CloseCertChain")]
		private static extern int EXT_CloseCertChain(IntPtr hChain);

		/// <summary>
		/// Same contract as FreeMemory: a zero handle is a no-op that returns 0, and after a real
		/// close the handle is zeroed so it cannot be closed twice.
		/// </summary>
		public static int CloseCertificateChain(ref IntPtr hChain)
		{
			if (hChain == IntPtr.Zero)
			{
				return 0;
			}
			var resultCode = EXT_CloseCertChain(hChain);
			hChain = IntPtr.Zero;
			return resultCode;
		}

		/// <summary>
		/// Получить общую информацию о цепочке сертификатов - трастовость цепочки, число элементов в цепочке и 
		/// время проверки цепочки. Информация о самих элементах цепочки получается с помощью функции 
		/// M:EXT_CertChainElement.
		/// </summary>
		/// <param name="hChain">Идентификатор цепочки сертификатов.</param>
		/// <param name="certificateTrustStutus">Статус трастовости цепочки сертификатов.</param>
		/// <param name="verificationTime">Время проверки цепи.</param>
		/// <param name="numberOfElements">Количество сертификатов в цепочке.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_CertChainCommonInfo")]
		private static extern int EXT_CertChainCommonInfo(
			IntPtr hChain,
			out CertificateTrustStatusInternal certificateTrustStutus,
			out long verificationTime,
			out int numberOfElements);

		public static void ReadCertificateChainCommonInfo(
			IntPtr hChain,
			out CertificateTrustStatusInternal certificateTrustStutus,
			out long verificationTime,
			out int numberOfElements)
		{
			var resultCode = EXT_CertChainCommonInfo(hChain,
				out certificateTrustStutus, out verificationTime, out numberOfElements);
			// Chain calls take no user context, so the error text contains only the library's
			// description of the code.
			CheckResultCodeWithException(resultCode, null, "[NativeApi.ReadCertificateChainCommonInfo]");
		}

		/// <summary>
		/// Получить информацию об элементе цепочки сертификатов.
		/// </summary>
		/// <param name="hChain">Идентификатор цепочки сертификатов.</param>
		/// <param name="elementIndex">Индекс элемента.</param>
		/// <param name="certificateTrustStutus">Статус трастовости сертификата.</param>
		/// <param name="encodedCertificate">Закодированное представление сертификата.</param>
		/// <param name="encodedCertificateSize">Размер закодированного представления сертификата.</param>
		/// <param name="encodedCrlContext">Контекст CRL сертификата.</param>
		/// <param name="encodedCrlContextSize">Размер контекста CRL сертификата.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_CertChainElement")]
		private static extern int EXT_CertChainElement(
			IntPtr hChain,
			int elementIndex,
			out CertificateTrustStatusInternal certificateTrustStutus,
			out IntPtr encodedCertificate,
			out int encodedCertificateSize,
			out IntPtr encodedCrlContext,
			out int encodedCrlContextSize);

		/// <summary>
		/// The certificate and CRL pointers are written straight into the element's fields. This
		/// method does not copy or free them.
		/// </summary>
		public static CertificateChainElementInternal GetCertificateChainElement(IntPtr hChain, int index)
		{
			var element = new CertificateChainElementInternal();
			var resultCode = EXT_CertChainElement(hChain, index, out element.CertificateTrustStutus,
				out element.EncodedCertificate.Ptr, out element.EncodedCertificate.Size,
				out element.EncodedCrlContext.Ptr, out element.EncodedCrlContext.Size);
			CheckResultCodeWithException(resultCode, null, "[NativeApi.GetCertificateChainElement]");
			return element;
		}

		#endregion

		#region Extract/Delete/Append/Remove signature member

		[DllImport(TccItcs, EntryPoint = @"EXT_ExtractSingleSignatureAndSaveToBuffer")]
		private static extern unsafe int EXT_ExtractSingleSignatureAndSaveToBuffer(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataSourceType,
			int signatureIndex,
			out IntPtr outResultBuffer,
			out int outResultBufferSize);

		/// <summary>
		/// Result bytes are copied out with ReadData while still inside the using block, so the
		/// native result buffer is released after the copy and also if the check throws.
		/// </summary>
		public static unsafe byte[] ExtractSingleSignatureAndSaveToBuffer(
			byte[] signatureContainer, uint signedDataSourceType, int signatureIndex)
		{
			using (var resultBuffer = new NativeBuffer())
			{
				fixed (byte* signatureData = signatureContainer)
				{
					var resultCode = EXT_ExtractSingleSignatureAndSaveToBuffer(
						signatureData, Length(signatureContainer), signedDataSourceType,
						signatureIndex, out resultBuffer.Ptr, out resultBuffer.Size);
					CheckResultCodeWithException(resultCode, "[NativeApi.ExtractSingleSignatureAndSaveToBuffer]");
					return resultBuffer.ReadData();
				}
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_ExtractSingleSignatureAndSaveToFile")]
		private static extern unsafe int EXT_ExtractSingleSignatureAndSaveToFile(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			int signatureIndex,
			string resultFilePath);

		public static unsafe void ExtractSingleSignatureAndSaveToFile(
			byte[] signatureContainer, uint signedDataSourceType, int signatureIndex, string resultFilePath)
		{
			fixed (byte* signatureData = signatureContainer)
			{
				var resultCode = EXT_ExtractSingleSignatureAndSaveToFile(
					signatureData, Length(signatureContainer), signedDataSourceType,
					signatureIndex, resultFilePath);
				CheckResultCodeWithException(resultCode, "[NativeApi.ExtractSingleSignatureAndSaveToFile]");
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_DeleteSingleSignatureAndSaveToBuffer")]
		private static extern unsafe int EXT_DeleteSingleSignatureAndSaveToBuffer(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			int signatureIndex,
			out IntPtr outResultBuffer,
			out int outResultBufferSize);

		public static unsafe byte[] DeleteSingleSignatureAndSaveToBuffer(
			byte[] signatureContainer, uint signedDataSourceType, int signatureIndex)
		{
			using (var resultBuffer = new NativeBuffer())
			{
				fixed (byte* signatureData = signatureContainer)
				{
					var resultCode = EXT_DeleteSingleSignatureAndSaveToBuffer(
						signatureData, Length(signatureContainer), signedDataSourceType,
						signatureIndex, out resultBuffer.Ptr, out resultBuffer.Size);
					CheckResultCodeWithException(resultCode, "[NativeApi.DeleteSingleSignatureAndSaveToBuffer]");

					return resultBuffer.ReadData();
				}
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_DeleteSingleSignatureAndSaveToFile")]
		private static extern unsafe int EXT_DeleteSingleSignatureAndSaveToFile(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			int signatureIndex,
			string resultFilePath);

		public static unsafe void DeleteSingleSignatureAndSaveToFile(
			byte[] signatureContainer, uint signedDataSourceType, int signatureIndex, string resultFilePath)
		{
			fixed (byte* signatureData = signatureContainer)
			{
				var resultCode = EXT_DeleteSingleSignatureAndSaveToFile(
					signatureData, Length(signatureContainer), signedDataSourceType,
					signatureIndex, resultFilePath);
				CheckResultCodeWithException(resultCode, "[NativeApi.DeleteSingleSignatureAndSaveToFile]");
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_MergeSignaturesToBuffer")]
		private static extern unsafe int EXT_MergeSignaturesToBuffer(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			byte* otherSignatureData,
			int otherSignatureDataLength,
			uint otherSignedDataType,
			out IntPtr outResultBuffer,
			out int outResultBufferSize);

		public static unsafe byte[] MergeSignaturesToBuffer(
			byte[] signatureContainer, uint signedDataSourceType,
			byte[] otherSignatureContainer, uint otherSignedDataSourceType)
		{
			using (var resultBuffer = new NativeBuffer())
			{
				// Both containers are pinned in one fixed statement. Either array may be null, in
				// which case its pointer is null and its length is 0 through Length.
				fixed (byte* signatureData = signatureContainer, otherSignatureData = otherSignatureContainer)
				{
					var resultCode = EXT_MergeSignaturesToBuffer(
						signatureData, Length(signatureContainer), signedDataSourceType,
						otherSignatureData, Length(otherSignatureContainer), otherSignedDataSourceType,
						out resultBuffer.Ptr, out resultBuffer.Size);
					CheckResultCodeWithException(resultCode, "[NativeApi.MergeSignaturesToBuffer]");

					return resultBuffer.ReadData();
				}
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_MergeSignaturesToFile")]
		private static extern unsafe int EXT_MergeSignaturesToFile(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			byte* otherSignatureData,
			int otherSignatureDataLength,
			uint otherSignedDataType,
			string resultFilePath);

		public static unsafe void MergeSignaturesToFile(
			byte[] signatureContainer, uint signedDataSourceType,
			byte[] otherSignatureContainer, uint otherSignedDataSourceType, string resultFilePath)
		{
			fixed (byte* signatureData = signatureContainer, otherSignatureData = otherSignatureContainer)
			{
				var resultCode = EXT_MergeSignaturesToFile(
					signatureData, Length(signatureContainer), signedDataSourceType,
					otherSignatureData, Length(otherSignatureContainer), otherSignedDataSourceType,
					resultFilePath);
				CheckResultCodeWithException(resultCode, "[NativeApi.MergeSignaturesToFile]");
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_RemoveAttributeAndSaveToFile")]
		private static extern unsafe int EXT_RemoveAttributeAndSaveToFile(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			int signatureIndex,
			int attributeIndex,
			string resultFilePath);

		public static unsafe void RemoveAttributeAndSaveToFile(
			byte[] signatureContainer, uint signedDataSourceType,
			int signatureIndex, int attributeIndex, string resultFilePath)
		{
			fixed (byte* signatureData = signatureContainer)
			{
				var resultCode = EXT_RemoveAttributeAndSaveToFile(
					signatureData, Length(signatureContainer), signedDataSourceType,
					signatureIndex, attributeIndex, resultFilePath);
				CheckResultCodeWithException(resultCode, "[NativeApi.RemoveAttributeAndSaveToFile]");
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_RemoveAttributeAndSaveToBuffer")]
		private static extern unsafe int EXT_RemoveAttributeAndSaveToBuffer(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			int signatureIndex,
			int attributeIndex,
			out IntPtr outResultBuffer,
			out int outResultBufferSize);

		public static unsafe byte[] RemoveAttributeAndSaveToBuffer(
			byte[] signatureContainer, uint signedDataSourceType, int signatureIndex, int attributeIndex)
		{
			using (var resultBuffer = new NativeBuffer())
			{
				fixed (byte* signatureData = signatureContainer)
				{
					var resultCode = EXT_RemoveAttributeAndSaveToBuffer(
						signatureData, Length(signatureContainer), signedDataSourceType,
						signatureIndex, attributeIndex, out resultBuffer.Ptr, out resultBuffer.Size);
					CheckResultCodeWithException(resultCode, "[NativeApi.RemoveAttributeAndSaveToBuffer]");
					return resultBuffer.ReadData();
				}
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_AddTimeStampAndSaveToBuffer")]
		private static extern unsafe int EXT_AddTimeStampAndSaveToBuffer(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			uint signerInfoIndex,
			string tsaUri,
			string tsaPolicy,
			bool includeTsaCertificate,
			out IntPtr outResultBuffer,
			out int outResultBufferSize);

		public static unsafe byte[] AddTimeStampAndSaveToBuffer(
			byte[] signatureContainer, uint signedDataSourceType,
			uint signerInfoIndex, string tsaUri, string tsaPolicy, bool includeTsaCertificate)
		{
			using (var resultBuffer = new NativeBuffer())
			{
				fixed (byte* signatureData = signatureContainer)
				{
					var resultCode = EXT_AddTimeStampAndSaveToBuffer(
						signatureData, Length(signatureContainer), signedDataSourceType,
						signerInfoIndex, tsaUri, tsaPolicy, includeTsaCertificate,
						out resultBuffer.Ptr, out resultBuffer.Size);
					CheckResultCodeWithException(resultCode, "[NativeApi.AddTimeStampAndSaveToBuffer]");
					return resultBuffer.ReadData();
				}
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_AddTimeStampAndSaveToFile")]
		private static extern unsafe int EXT_AddTimeStampAndSaveToFile(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			uint signerInfoIndex,
			string tsaUri,
			string tsaPolicy,
			bool includeTsaCertificate,
			string outResultFilePath);

		public static unsafe void AddTimeStampAndSaveToFile(
			byte[] signatureContainer, uint signedDataSourceType,
			uint signerInfoIndex, string tsaUri, string tsaPolicy, bool includeTsaCertificate, string resultFilePath)
		{
			fixed (byte* signatureData = signatureContainer)
			{
				var resultCode = EXT_AddTimeStampAndSaveToFile(
					signatureData, Length(signatureContainer), signedDataSourceType,
					signerInfoIndex, tsaUri, tsaPolicy, includeTsaCertificate, resultFilePath);
				CheckResultCodeWithException(resultCode, "[NativeApi.AddTimeStampAndSaveToFile]");
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_VerifyTimeStamps")]
		private static extern unsafe int EXT_VerifyTimeStamps(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			out IntPtr verificationResults,
			out int numberOfVerificationResults);

		/// <summary>
		/// Returns the native buffer without disposing it, so the caller owns it. Size is computed
		/// from the record count. For example, 3 results with a 24-byte
		/// TimestampVerificationResultInternal give Size 72.
		/// </summary>
		public static unsafe NativeBuffer VerifyTimeStamps(
			byte[] signatureContainer, uint signedDataSourceType, out int numberOfVerificationResults)
		{
			fixed (byte* signatureData = signatureContainer)
			{
				// This buffer is created outside any using block. If the check throws, its pointer
				// is left unreleased here.
				var verificationResultsBuffer = new NativeBuffer();
				var resultCode = EXT_VerifyTimeStamps(
					signatureData, Length(signatureContainer), signedDataSourceType,
					out verificationResultsBuffer.Ptr, out numberOfVerificationResults);
				CheckResultCodeWithException(resultCode, "[NativeApi.VerifyTimeStamps]");

				verificationResultsBuffer.Size = numberOfVerificationResults *
					Marshal.SizeOf(typeof(TimestampVerificationResultInternal));
				return verificationResultsBuffer;
			}
		}

		[DllImport(TccItcs, EntryPoint = @"EXT_GetTimeStampsInfo")]
		private static extern unsafe int EXT_GetTimeStampsInfo(
			byte* signatureData,
			int signatureDataLength,
			uint signedDataType,
			out IntPtr infosBuffer,
			out int numberOfTimestamps,
			out int infosBufferSize);

		/// <summary>
		/// The caller owns the returned buffer. Here the library reports both the count and the
		/// byte size, whereas VerifyTimeStamps computes the size itself.
		/// </summary>
		public static unsafe NativeBuffer GetTimeStampsInfo(
			byte[] signatureContainer, uint signedDataSourceType, out int numberOfTimestamps)
		{
			fixed (byte* signatureData = signatureContainer)
			{
				var infosBuffer = new NativeBuffer();
				var resultCode = EXT_GetTimeStampsInfo(
					signatureData, Length(signatureContainer), signedDataSourceType,
					out infosBuffer.Ptr, out numberOfTimestamps, out infosBuffer.Size);
				CheckResultCodeWithException(resultCode, "[NativeApi.GetTimeStampsInfo]");
				return infosBuffer;
			}
		}

		#endregion

		#region GetOwnID, GetUserIdList, GetUserInfo, GetUserInfoByAlias, GetUserAliasListById,  GetUserIdListByAlias

		/// <summary>
		/// Получить собственный идентификатор.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="userId">Размер StringBuilder.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetOwnID")]
		private static extern int EXT_GetOwnID(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			[MarshalAs(UnmanagedType.LPArray, SizeConst = UserIdBuferSize)] byte[] userId);

		/// <summary>
		/// The returned array is UserIdBuferSize (9) bytes long: 8 identifier characters plus one
		/// byte for the terminator written by the library.
		/// </summary>
		public static byte[] GetOwnId(UserContextInternal userContext)
		{
			// Exactly UserIdBuferSize bytes, matching SizeConst on the import. The native side may
			// write up to this many bytes.
			var userId = new byte[UserIdBuferSize];
			var resultCode = EXT_GetOwnID(userContext, userId);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GetOwnID]");
			return userId;
		}

		/// <summary>
		/// Возвращает список идентификаторов M:User.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="userIdListPtr">Указатель на буфер со списком идентификаторов.</param>
		/// <param name="userIdListMemorySize">Размер полученого буфера.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetUserIDList")]
		private static extern int EXT_GetUserIDList(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			out IntPtr userIdListPtr,
			out int userIdListMemorySize);

		/// <summary>
		/// The buffer filled by the library is returned undisposed, and the caller is responsible
		/// for freeing it.
		/// </summary>
		public static NativeBuffer GetUserIdList(UserContextInternal userContext)
		{
			var idListBuffer = new NativeBuffer();
			var resultCode = EXT_GetUserIDList(userContext, out idListBuffer.Ptr, out idListBuffer.Size);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GetUserIdList]");
			return idListBuffer;
		}

		/// <summary>
		/// Получить имя и псевдоним M:User по идентификатору.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="userId">Идентификатор пользователя.</param>
		/// <param name="userAlias">Псевдоним.</param>
		/// <param name="userName">Имя пользователя.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetUserAlias")]
		private static extern int EXT_GetUserAlias(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			string userId,
			StringBuilder userAlias,
			StringBuilder userName);

		/// <summary>
		/// The name and alias buffers are fixed at 57 and 246 characters. The StringBuilder
		/// capacity is what bounds the native write, so these sizes must not be reduced.
		/// </summary>
		public static UserInfo GetUserInfo(UserContextInternal userContext, string userId)
		{
			var userNameBuffer = new StringBuilder(UserNameBufferSize);
			var userAliasBuffer = new StringBuilder(UserAliasBufferSize);
			// The argument order is alias first, then name, which is the reverse of how the
			// buffers are declared above.
			var resultCode = EXT_GetUserAlias(userContext, userId, userAliasBuffer, userNameBuffer);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GetUserInfo]");

			return new UserInfo(userId, userNameBuffer.ToString(), userAliasBuffer.ToString());
		}

		/// <summary>
		/// Получить идентификатор и имя M:User по псевдониму.
		/// </summary>
		/// <param name="pContext">Контекст M:User</param>
		/// <param name="pUserAlias">псевдоним</param>
		/// <param name="pUserID">идентификатор пользователя</param>
		/// <param name="pUserName">имя</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetUserID")]
		private static extern int EXT_GetUserID(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			string userAlias,
			StringBuilder userId,
			StringBuilder userName);

		/// <summary>
		/// The id buffer holds 9 characters (8 plus the terminator). The alias is passed back as
		/// given; the library does not return it.
		/// </summary>
		public static UserInfo GetUserInfoByAlias(UserContextInternal userContext, string userAlias)
		{
			var userNameBuffer = new StringBuilder(UserNameBufferSize);
			var userIdBuffer = new StringBuilder(UserIdBuferSize);
			var resultCode = EXT_GetUserID(userContext, userAlias, userIdBuffer, userNameBuffer);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GetUserID]");

			return new UserInfo(userIdBuffer.ToString(), userNameBuffer.ToString(), userAlias);
		}

		/// <summary>
		/// Получить список псевдонимов по идентификатору M:User.
		/// </summary>
		/// <param name="context">Контекст M:User.</param>
		/// <param name="userId">Идентификатор M:User.</param>
		/// <param name="userAliasListPtr">Список M:User псевдонимов.</param>
		/// <param name="userAliasListMemorySize">Размер буфера с псевдонимами.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetUserAliasListByID")]
		private static extern int EXT_GetUserAliasListByID(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			string userId,
			out IntPtr userAliasListPtr,
			out int userAliasListMemorySize);

		public static NativeBuffer GetUserAliasListById(UserContextInternal userContext, string userId)
		{
			var aliasListBuffer = new NativeBuffer();
			var resultCode = EXT_GetUserAliasListByID(userContext, userId,
				out aliasListBuffer.Ptr, out aliasListBuffer.Size);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GetUserAliasListById]");
			return aliasListBuffer;
		}

		/// <summary>
		/// Получить список идентификаторов по псевдониму.
		/// </summary>
		/// <param name="context">Контекст М:User.</param>
		/// <param name="userAlias">Псевдоним пользвателя.</param>
		/// <param name="userIdListPtr">Ссылка на буфер с списком іденнтификаторов.</param>
		/// <param name="userIdListMemorySize">Размер буфера.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetUserIDListByAlias")]
		private static extern int EXT_GetUserIDListByAlias(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal context,
			string userAlias,
			out IntPtr userIdListPtr,
			out int userIdListMemorySize);

		public static NativeBuffer GetUserIdListByAlias(UserContextInternal userContext, string userAlias)
		{
			var idListBuffer = new NativeBuffer();
			var resultCode = EXT_GetUserIDListByAlias(userContext, userAlias,
				out idListBuffer.Ptr, out idListBuffer.Size);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GetUserIdListByAlias]");
			return idListBuffer;
		}

		#endregion

		#region Encrypt, Decrypt, GetReceivers member

		/// <summary>
		/// Шифрование данных
		/// </summary>
		/// <param name="pContext">Указатель на контекст пользователя</param>
		/// <param name="pCryptoContext">Указатель на структуру с параметрами операции шифрования</param>
		/// <returns>Код ошибки</returns>
		[DllImport(TccItcs, EntryPoint = @"EXT_Encrypt")]
		private static extern int EXT_Encrypt(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPStruct)] CryptoContext pCryptoContext,
			IntPtr pReserved);

		public static void Encrypt(UserContextInternal senderContext, CryptoContext cryptoContext)
		{
			var resultCode = EXT_Encrypt(senderContext, cryptoContext, IntPtr.Zero);
			CheckResultCodeWithException(resultCode, senderContext, "[NativeApi.Encrypt]");
		}

		/// <summary>
		/// Расшифровка данных (с вычислением имитовставки)
		/// </summary>
		/// <param name="pContext">Указатель на контекст пользователя</param>
		/// <param name="pCryptoContext">Указатель на структуру с параметрами операции шифрования</param>
		/// <returns>Код ошибки</returns>
		[DllImport(TccItcs, EntryPoint = @"EXT_Decrypt")]
		private static extern int EXT_Decrypt(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPStruct)] CryptoContext pCryptoContext,
			IntPtr pReserved);

		public static void Decrypt(UserContextInternal recipientContext, CryptoContext cryptoContext)
		{
			var resultCode = EXT_Decrypt(recipientContext, cryptoContext, IntPtr.Zero);
			CheckResultCodeWithException(resultCode, recipientContext, "[NativeApi.Decrypt]");
		}

		/// <summary>
		/// Получить список получателей контейнера закрытого ключа (расширенной формы сертификата)
		/// </summary>
		/// <param name="pContext">Контекст пользователя</param>
		/// <param name="pCryptoStructure">Указатель на структуру с входными и выходными параметрами</param>
		/// <returns>Код ошибки</returns>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetReceivers")]
		private static extern int EXT_GetReceivers(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPStruct)] CryptoContext pCryptoContext);

		public static void GetReceivers(UserContextInternal recipientContext, CryptoContext cryptoContext)
		{
			var resultCode = EXT_GetReceivers(recipientContext, cryptoContext);
			CheckResultCodeWithException(resultCode, recipientContext, "[NativeApi.GetReceivers]");
		}

		#endregion

		#region GetReceivedEnvelope, SendEnvelope, PackEnvelope, UnpackEnvelope member

		/// <summary>
		/// Получить ДК.
		/// </summary>
		/// <param name="pContext">Контекст M:User.</param>
		/// <param name="outFolder">Директория, в которую положить ДК.</param>
		/// <param name="controlFlags">Опции для совершения действий с ДК</param>
		/// <param name="envelopeNames">Буфер с данными о ДК.</param>
		/// <param name="envelopeNamesSize">Размер буфера.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetReceivedEnvelope")]
		private static extern int EXT_GetReceivedEnvelope(
			[In] UserContextInternal pContext,
			[In] string outFolder,
			[In] uint controlFlags,
			out IntPtr envelopeNames,
			out int envelopeNamesSize);

		/// <summary>
		/// The returned envelope name buffer belongs to the caller, who must dispose it.
		/// </summary>
		public static NativeBuffer MftpGetReceivedEnvelope(
			UserContextInternal pContext, string outFolder, uint controlFlags)
		{
			var envelopeBuffer = new NativeBuffer();
			var resultCode = EXT_GetReceivedEnvelope(pContext, outFolder,
				controlFlags, out envelopeBuffer.Ptr, out envelopeBuffer.Size);
			CheckResultCodeWithException(resultCode, pContext, "[NativeApi.MftpGetReceivedEnvelope]");
			return envelopeBuffer;
		}

		/// <summary>
		/// Отправить ДК.
		/// </summary>
		/// <param name="pContext">Контекст M:User.</param>
		/// <param name="envelopePath">Папка с ДК.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_SendEnvelope")]
		private static extern int EXT_SendEnvelope(
			[In] UserContextInternal pContext,
			[In] string envelopePath);

		public static void MftpSendEnvelope(UserContextInternal pContext, string envelopePath)
		{
			var resultCode = EXT_SendEnvelope(pContext, envelopePath);
			CheckResultCodeWithException(resultCode, pContext, "[NativeApi.MftpSendEnvelope]");
		}

		/// <summary>
		/// Упаковать ДК.
		/// </summary>
		/// <param name="pContext">Контекст M:User.</param>
		/// <param name="packContext">Контекст упаковки ДК.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_PackEnvelope")]
		private static extern int EXT_PackEnvelope(
			[In] UserContextInternal pContext,
			[In, Out] MftpPackContext packContext,
			IntPtr pReserved);

		public static void MftpPackEnvelope(UserContextInternal pContext, MftpPackContext packContext)
		{
			var resultCode = EXT_PackEnvelope(pContext, packContext, IntPtr.Zero);
			CheckResultCodeWithException(resultCode, pContext, "[NativeApi.MftpPackEnvelope]");
		}

		/// <summary>
		/// Распаковать ДК.
		/// </summary>
		/// <param name="pContext">Контекст M:User.</param>
		/// <param name="unpackContext">Контекст распаковки ДК.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_UnpackEnvelope")]
		private static extern int EXT_UnpackEnvelope(
			[In] UserContextInternal pContext,
			[In, Out] MftpUnpackContext unpackContext,
			IntPtr pReserved);

		public static void MftpUnpackEnvelope(UserContextInternal pContext, MftpUnpackContext unpackContext)
		{
			var resultCode = EXT_UnpackEnvelope(pContext, unpackContext, IntPtr.Zero);
			// The context is not passed to the check, so failures here never include the provider
			// error message.
			CheckResultCodeWithException(resultCode, "[NativeApi.MftpUnpackEnvelope]");
		}

		/// <summary>
		/// Запуск Транспортного модуля.
		/// </summary>
		/// <param name="pContext">Контекст M:User.</param>
		/// <param name="parentWindowHandle">Хэндл дочернего окна.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_CallMftp")]
		private static extern int EXT_CallMftp(
				[In] UserContextInternal pContext,
				[In] IntPtr parentWindowHandle,
				IntPtr unused,
				[In] int errorBufferLength,
				[In, Out] StringBuilder errorBuffer);


		/// <summary>
		/// The library writes error text into a 2048-character buffer. That text is appended to the
		/// title, giving a message such as "[NativeApi.MftpStartTransportModule]&lt;text&gt;
		/// &lt;description&gt;".
		/// </summary>
		public static void MftpStartTransportModule(UserContextInternal pContext, IntPtr parentWindowHandle)
		{
			var errorMessage = new StringBuilder(ErrorBufferSize);
			var resultCode = EXT_CallMftp(pContext, parentWindowHandle, IntPtr.Zero, ErrorBufferSize, errorMessage);
			CheckResultCodeWithException(resultCode, "[NativeApi.MftpStartTransportModule]" + errorMessage);
		}

		/// <summary>
		/// Закрытие Транспортного модуля.
		/// </summary>
		/// <param name="pContext">Контекст M:User.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_CloseMftp")]
		private static extern int EXT_CloseMftp(
			[In] UserContextInternal pContext,
			IntPtr unused,
			[In] int errorBufferLength,
			[In, Out] StringBuilder errorBuffer);

		public static void MftpCloseTransportModule(UserContextInternal pContext)
		{
			var errorMessage = new StringBuilder(ErrorBufferSize);
			var resultCode = EXT_CloseMftp(pContext, IntPtr.Zero, ErrorBufferSize, errorMessage);
			CheckResultCodeWithException(resultCode, "[NativeApi.MftpCloseTransportModule]" + errorMessage);
		}

		#endregion

		#region GenerateRandom, HashData members

		/// <summary>
		/// Генерация случайной последовательности байт.
		/// В данной версии библиотеки генерация случайной последовательности байт осуществляется независимо от контекста. 
		/// Это означает, что нет разницы в инициализации контекста пользователя по паролю или по DPAPI, а также какой 
		/// будет выдан контекст в соответствии c переданными в SDK_InitCrypt флагами, т.е. флагом SDK 
		/// DEFAULT_PROVIDER и т.д.
		/// </summary>
		/// <param name="pContext">Контекст М:User.</param>
		/// <param name="buffer">буфер для случайной последовательности.</param>
		/// <param name="sizeOfRandomNumber">Размер последовательности случайных байт.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GenRandom")]
		private static extern int EXT_GenRandom(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPArray)] byte[] buffer,
			int sizeOfRandomNumber);

		/// <summary>
		/// The array is allocated at the requested size and filled in place. A negative size throws
		/// from the array allocation before any native call.
		/// </summary>
		public static byte[] GenerateRandom(UserContextInternal userContext, int sizeOfRandomNumber)
		{
			var buffer = new byte[sizeOfRandomNumber];
			var resultCode = EXT_GenRandom(userContext, buffer, sizeOfRandomNumber);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.GenerateRandom]");
			return buffer;
		}

		/// <summary>
		/// Хэширование данных с использованием алгоритма ГОСТ 34.11-94
		/// </summary>
		/// <param name="pContext">Указатель на контекст пользователя</param>
		/// <param name="data">Массив байт, для которого вычисляется хэш-функция</param>
		/// <param name="dataSize">Размер массива.</param>
		/// <param name="hash">буфер, куда следует поместить вычисленную хэш-функцию</param>
		/// <param name="hashSize">размер буфера для хэш-функции, возвращается размер 
		/// вычисленной хэш-функции. </param>
		[DllImport(TccItcs, EntryPoint = @"EXT_HashData")]
		private static extern int EXT_HashData(
			[MarshalAs(UnmanagedType.LPStruct)] UserContextInternal pContext,
			[MarshalAs(UnmanagedType.LPArray)] byte[] data,
			int dataSize,
			[MarshalAs(UnmanagedType.LPArray)] byte[] hash,
			ref int hashSize);

		/// <summary>
		/// Two-pass hash: the first call passes a null buffer with hashSize 0 so the library
		/// reports the needed size, and the second call fills a buffer of exactly that size. A null
		/// data array fails on data.Length before any native call is made.
		/// </summary>
		public static byte[] HashData(UserContextInternal userContext, byte[] data)
		{
			// Must start at zero so the first call is a pure size query, since no buffer is
			// supplied to write into.
			var hashSize = 0;
			var resultCode = EXT_HashData(userContext, data, data.Length, null, ref hashSize);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.HashData]");

			// hashSize now holds the length reported by the first call. The second call may update
			// it again through the ref parameter, but the returned array keeps the length
			// allocated here.
			var hash = new byte[hashSize];
			resultCode = EXT_HashData(userContext, data, data.Length, hash, ref hashSize);
			CheckResultCodeWithException(resultCode, userContext, "[NativeApi.HashData]");
			return hash;
		}

		#endregion

		#region UnpackKeySetDistributive member

		/// <summary>
		/// Разархивация дистрибутива ключей.
		/// </summary>
		/// <param name="keySetDistributivePath">Путь до архива.</param>
		/// <param name="targetPathNames">Путь до папок.</param>
		/// <param name="dwUnpackFlags">Набор флагов разархивирования.</param>
		/// <param name="errorMessageBuffSize">Размер буфера для сообщения об ошибке.</param>
		/// <param name="sbErrorMessage">Буфер для сообщения об ошибке.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_UnpackDistribKeySet")]
		private static extern int EXT_UnpackDistribKeySet(
			string keySetDistributivePath,
			PathNames targetPathNames,
			uint dwUnpackFlags,
			uint errorMessageBuffSize,
			StringBuilder sbErrorMessage);

		/// <summary>
		/// Разархивация дистрибутива ключей.
		/// </summary>
		/// <param name="keySetDistributivePath">Путь до архива.</param>
		/// <param name="targetPathNames">Путь до папок.</param>
		/// <param name="unpackOptions">Набор флагов разархивирования.</param>
		public static void UnpackKeySetDistributive(
			string keySetDistributivePath, PathNames targetPathNames, KeySetDistributiveUnpackOptions unpackOptions)
		{
			// The error text is passed in contextTitle with a null context, so it appears ahead of
			// the library's description.
			var error = new StringBuilder(ErrorBufferSize);
			var resultCode = EXT_UnpackDistribKeySet(keySetDistributivePath, targetPathNames,
				(uint)unpackOptions, ErrorBufferSize, error);
			CheckResultCodeWithException(resultCode, null,
				"[NativeApi.UnpackKeySetDistributive]" + error);
		}

		#endregion

		#region Length member

		/// <summary>
		/// Длина массива; для null возвращается ноль.
		/// </summary>
		/// <param name="array">Массив байт.</param>
		private static int Length(byte[] array)
		{
			return array != null ? array.Length : 0;
		}

		#endregion

		#region GetSignatureInfo member

		/// <summary>
		/// Получить сведения о подписи
		/// </summary>
		/// <param name="pSignContext">Структура для операции подписи</param>
		/// <param name="pSignatureInfo">Структура для получения информации о подписи</param>
		/// <param name="szErrorBuffer">Буфер строки, в который будет помещена </param>
		/// <param name="dwErrorBufLength"> длина строки с текстом сообщения об ошибке.</param>
		[DllImport(TccItcs, EntryPoint = @"EXT_GetSignInfo2")]
		private static extern int EXT_GetSignInfo2(
		   [MarshalAs(UnmanagedType.LPStruct)] SignContextInternal pSignContext,
		   [MarshalAs(UnmanagedType.LPStruct)] SignatureInfoInternal pSignatureInfo,
		   [In] int errorBufferLength,
		   [In, Out] StringBuilder errorBuffer);

		public static void GetSignatureInfo(SignContextInternal signContext, SignatureInfoInternal signatureInfo)
		{
			var errorMessage = new StringBuilder(ErrorBufferSize);

			var resultCode = EXT_GetSignInfo2(signContext,
				signatureInfo, ErrorBufferSize, errorMessage);
			// No user context is involved, so only the library's description and the text from the
			// error buffer are reported.
			CheckResultCodeWithException(resultCode, "[NativeApi.GetSignetureInfo]" + errorMessage);
		}

		#endregion

		#region Throw exception

		/// <summary>
		/// Выкинуть исключение в зависимости от кода ошибки.
		/// </summary>
		/// <param name="errorCode">Код ошибки.</param>
		/// <param name="contextTitle">Описание пользовательского контекста.</param>
		private static void CheckResultCodeWithException(int errorCode, string contextTitle)
		{
			// Overload for calls that have no user context. Wrappers that own an error buffer
			// concatenate that buffer's text into contextTitle before calling here.
			CheckResultCodeWithException(errorCode, null, contextTitle);
		}

		/// <summary>
		/// Central error mapping for every wrapper here. Zero means success; any other code becomes
		/// an ExceptionWithCode that keeps the native code, the library's description and, when
		/// available, the provider message from the user context.
		/// </summary>
		private static void CheckResultCodeWithException(
			int errorCode, UserContextInternal userContext, string contextTitle)
		{
			if (errorCode == 0)
			{
				return;
			}

			var errorMessage = GetErrorDescription(errorCode);
			var clientErrorMessage = String.Empty;
			// The provider message is read only when a context was passed and its pProviderError
			// pointer is non-zero. Callers that pass null, such as chain and signature-container
			// operations, never include it.
			if (userContext != null && userContext.pProviderError != IntPtr.Zero)
			{
				clientErrorMessage = userContext.LastErrorMessage;
			}
			// The bracketed provider text is appended only when it is non-empty. For example,
			// title "[NativeApi.Sign]", description "X" and provider text "Y" produce
			// "[NativeApi.Sign] X [Y]".
			var exceptionMessage = !String.IsNullOrEmpty(clientErrorMessage)
				? string.Format("{0} {1} [{2}]", contextTitle, errorMessage, clientErrorMessage)
				: string.Format("{0} {1}", contextTitle, errorMessage);
			throw new ExceptionWithCode(errorCode, exceptionMessage);
		}

		/// <summary>
		/// Получить описание ошибки по коду.
		/// </summary>
		/// <param name="errorCode"></param>
		/// <returns></returns>
		private static string GetErrorDescription(int errorCode)
		{
			int bufSize = 0;
			EXT_GetErrorDefinition(errorCode, null, ref bufSize);
			// A zero size means there is no description for this code, so the exception message
			// carries only the title and the code's context.
			if (bufSize == 0)
			{
				return string.Empty;
			}
			var errorDescription = new StringBuilder(bufSize);
			EXT_GetErrorDefinition(errorCode, errorDescription, ref bufSize);
			return errorDescription.ToString();
		}

		#endregion
	}


}
