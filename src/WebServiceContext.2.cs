/*
 * Makes HTTP calls to web service methods. Collected parameters are form-encoded into the request
 * body, the reply is read into a growing byte buffer, and the timing and result are kept on the
 * instance. CallService blocks and throws on failure. CallServiceAsync chains BeginGetResponse,
 * rspCallback, repeated readCallback and onFinished, stores failures in AsyncException and then
 * calls the client callback. Both paths reset and write the same fields, so the properties
 * describe the most recent call. A 201 Created status is treated as a service error whose body
 * holds the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Garrino.Efir.Communication.Protocols;

namespace Garrino.Efir.Communication
{
	public delegate void AsyncWebCallFinishedCallback(IWebServiceContext context);
	public class WebServiceContext : IWebServiceContext
	{
		/// <summary>
		/// Initial size of each response buffer, and the step by which it grows when a read fills
		/// it.
		/// </summary>
		private const Int32 BufferSizeBytes = 65536;
		private const String DeafultContentHeader = "application/x-www-form-urlencoded; charset=windows-1251";

		private static readonly Encoding
			_defaultRequestEncoding = Encoding.GetEncoding(1251);


		private byte[] _requestedData = null;
		private Boolean _nullResult = false;
		private Stopwatch _callDuration;


		private readonly RequestFactoryCallback _requestFactory;
		private readonly Encoding _reqEncoding;
		private readonly String _contentHeader;
		/// <summary>
		/// Holds the parameters from AddParameter. Each call passes them as a dictionary, with the
		/// request stream, to EncodingHelper.EncodeParams. Nothing in this class clears them after
		/// a call.
		/// </summary>
		private readonly DataSection _params = new DataSection("Params", (IProtocolFormatter)null);



		public WebServiceContext(RequestFactoryCallback requestFactory)
		{
			_requestFactory = requestFactory;
			_reqEncoding = _defaultRequestEncoding;
			_contentHeader = DeafultContentHeader;
		}

		/// <summary>
		/// A null encoding falls back to code page 1251, but contentHeader is used as given, with
		/// no default.
		/// </summary>
		public WebServiceContext(RequestFactoryCallback requestFactory, Encoding requestEncoding, String contentHeader)
		{
			_requestFactory = requestFactory;
			_reqEncoding = requestEncoding ?? _defaultRequestEncoding;
			_contentHeader = contentHeader;
		}

		public void AddParameter(String name, String data)
		{
			_params.AddParameter(name, data);
		}

		public Exception AsyncException { get; private set; }

		public String Alias { get; private set; }
		public String AsmxName { get; private set; }
		public String Action { get; private set; }


		public Boolean NullResult { get { return _nullResult; } }

		public Byte[] Response
		{
			get { return _requestedData; }
			protected set { _requestedData = null; }
		}

		public TimeSpan CallDuration
		{
			// Returns zero before any call. Reading it while a call is running stops the
			// stopwatch, which freezes the value at that moment.
			get
			{
				if (_callDuration == null)
					return TimeSpan.FromSeconds(0);

				if (_callDuration.IsRunning)
					_callDuration.Stop();

				return _callDuration.Elapsed;
			}
		}


		/// <summary>
		/// Blocks until the whole reply is read. It resets the result fields first so that values
		/// from an earlier call do not remain.
		/// </summary>
		public void CallService(String alias, String asmxName, String action)
		{
			AsyncException = null;
			_requestedData = null;
			_nullResult = false;
			_callDuration = new Stopwatch();

			Alias = alias;
			AsmxName = asmxName;
			Action = action;

			var webReq = _requestFactory(alias, asmxName, action);

			webReq.ContentType = _contentHeader;

			_callDuration.Start();
			using (var strmWrite = webReq.GetRequestStream())
				EncodingHelper.EncodeParams(_params.GetAsDictionary(), _reqEncoding, strmWrite);

			var code = HttpStatusCode.OK;
			try
			{
				// Заполняем локальный буфер response-хой информацией
				var buff = new Byte[BufferSizeBytes];

				// Кол-во байт в буфере
				var dataCount = 0;

				// Получаем response
				using (var rsp = webReq.GetResponse())
				{
					// GetResponse throws WebException for HTTP error statuses, so the statuses
					// seen here are the ones it returned normally, such as OK or Created.
					code = ((HttpWebResponse)rsp).StatusCode;

					// Получаем поток байт опроса
					using (var strmRead = rsp.GetResponseStream())
					{
						while (true)
						{
							// Reads into the free tail of the buffer. When a read fills it
							// exactly, the buffer grows by 65536 bytes, so the next read has room:
							// after 65536 bytes it becomes 131072 and reading resumes at offset
							// 65536.
							var readed = strmRead.Read(buff, dataCount, buff.Length - dataCount);
							dataCount += readed;

							// Ответ получен полностью?
							if (readed == 0)
								break;

							// Если буфер заполнился - увеличим размерность
							if (buff.Length - dataCount == 0)
								Array.Resize(ref buff, buff.Length + BufferSizeBytes);
						}
					}
				}

				// Фиксируем нулевой ответ
				if (_nullResult = dataCount == 0)
					OnNullResponse();

				// Анализируем статус ответа...
				if (code == HttpStatusCode.Created)
				{
					// Если есть текст ошибки - парсим
					String err;
					// A Created reply carries the error text in its body, decoded as code page
					// 1251. The exception thrown here is caught below and wrapped again with the
					// status code.
					if (dataCount > 0)
						err = Encoding.GetEncoding(1251).GetString(buff, 0, dataCount);
					else
						err = "Нет информации об ошибке Вебсервиса.";

					// .. и генерируем исключение
					throw new Exception(err);
				}

				// ответ успешен (OK или NoContent)
				_requestedData = new Byte[dataCount];
				Buffer.BlockCopy(buff, 0, _requestedData, 0, dataCount);
				buff = null;
			}
			catch (WebException e)
			{
				// Transport failures report the WebException status. The next catch reports the
				// HTTP status, which stays OK if no response arrived.
				throw new Exception(String.Format("Webservice {0}/{1} calling error: {2}.",
					asmxName, action, e.Status), e);
			}
			catch (Exception e)
			{
				throw new Exception(String.Format("Webservice {0}/{1} calling error: {2}.",
					asmxName, action, code), e);
			}
			finally
			{
				_callDuration.Stop();
			}
		}

		/// <summary>
		/// Carries one async call's request, response, stream, client callback and byte offset
		/// between the chained callbacks. Finish closes and clears the response and stream.
		/// </summary>
		private sealed class CallCtx
		{
			public void Finish()
			{
				if (Response != null)
				{
					Response.Close();
					Response = null;
				}
				if (RspStream != null)
				{
					RspStream.Close();
					RspStream = null;
				}
			}
			public HttpStatusCode GetHttpStatusCode()
			{
				if (Response != null)
					return Response.StatusCode;

				return HttpStatusCode.OK;
			}
			public AsyncWebCallFinishedCallback ClientCallback;
			public Int32 Offset;
			public WebRequest Request;
			public HttpWebResponse Response;
			public Stream RspStream;
		}

		/// <summary>
		/// Writes the request body on the caller's thread and waits for the response
		/// asynchronously. Failures when starting BeginGetResponse are thrown to the caller; later
		/// ones go to AsyncException.
		/// </summary>
		public void CallServiceAsync(String alias, String asmxName, String action,
			AsyncWebCallFinishedCallback cbCallFinished)
		{
			AsyncException = null;
			_requestedData = null;
			_nullResult = false;
			_callDuration = new Stopwatch();

			Alias = alias;
			AsmxName = asmxName;
			Action = action;

			_callDuration.Start();
			var webReq = _requestFactory(alias, asmxName, action);

			webReq.ContentType = _contentHeader;

			using (var strmWrite = webReq.GetRequestStream())
				EncodingHelper.EncodeParams(_params.GetAsDictionary(), _reqEncoding, strmWrite);
			try
			{
				webReq.BeginGetResponse(rspCallback,
					new CallCtx { Request = webReq, ClientCallback = cbCallFinished });
			}
			catch (WebException e)
			{
				_callDuration.Stop();
				throw new Exception(String.Format("Webservice {0}/{1} calling error: {2}.",
					asmxName, action, e.Status), e);

			}
			catch (Exception e)
			{
				_callDuration.Stop();
				throw new Exception(String.Format("Webservice {0}/{1} calling error: {2}.",
					asmxName, action, HttpStatusCode.OK), e);
			}
		}

		/// <summary>
		/// Only OK and Created replies start reading the body into a new 65536-byte buffer. Any
		/// other status, or a failure, sets AsyncException and finishes at once.
		/// </summary>
		private void rspCallback(IAsyncResult ar)
		{
			var ctx = ((CallCtx)ar.AsyncState);
			try
			{
				ctx.Response = (HttpWebResponse)ctx.Request.EndGetResponse(ar);
				if (ctx.Response.StatusCode == HttpStatusCode.OK ||
					ctx.Response.StatusCode == HttpStatusCode.Created)
				{
					ctx.RspStream = ctx.Response.GetResponseStream();
					_requestedData = new Byte[BufferSizeBytes];
					ctx.RspStream.BeginRead(_requestedData, 0, _requestedData.Length, readCallback, ctx);
				}
				else
				{
					AsyncException = new Exception(String.Format("Webservice {0}/{1} calling error: {2}.",
					AsmxName, Action, ctx.Response.StatusCode));
					onFinished(ctx);
				}
			}
			catch (WebException ex)
			{
				AsyncException = new Exception(String.Format("Webservice {0}/{1} calling error: {2}.",
					AsmxName, Action, ex.Status), ex);
				onFinished(ctx);
			}
			catch (Exception ex)
			{
				AsyncException = new Exception(String.Format("Webservice {0}/{1} calling error: {2}.",
					AsmxName, Action, ctx.GetHttpStatusCode()), ex);
				onFinished(ctx);
			}
		}

		/// <summary>
		/// Each completed read advances Offset and starts the next read into the remaining space.
		/// For a 70000-byte reply, reads totalling 65536 grow the buffer to 131072, the rest brings
		/// Offset to 70000, and the final zero-byte read trims the buffer to 70000.
		/// </summary>
		private void readCallback(IAsyncResult ar)
		{
			var ctx = ((CallCtx)ar.AsyncState);
			try
			{
				// Получим кол- во прочитанных байт
				// Если 0, то нет больше данных
				var readed = ctx.RspStream.EndRead(ar);

				if (readed > 0)
				{
					ctx.Offset += readed;
					// Если буфер заполнился - увеличим размерность
					if (ctx.Offset >= _requestedData.Length)
						Array.Resize(ref _requestedData, _requestedData.Length + BufferSizeBytes);

					// Начнем следующее чтение
					ctx.RspStream.BeginRead(_requestedData, ctx.Offset,
						_requestedData.Length - ctx.Offset, readCallback, ctx);
				}
				else
				{
					// Укоротим буфер до оптимального размера
					if (ctx.Offset < _requestedData.Length)
						Array.Resize(ref _requestedData, ctx.Offset);
					onFinished(ctx);
				}
			}
			catch (WebException ex)
			{
				AsyncException = new Exception(
					String.Format("Webservice {0}/{1} calling error: {2}.",
					   AsmxName, Action, ex.Status), ex);
				onFinished(ctx);
			}
			catch (Exception ex)
			{
				AsyncException = new Exception(
					String.Format("Webservice {0}/{1} calling error: {2}.",
					AsmxName, Action, ctx.GetHttpStatusCode()), ex);
				onFinished(ctx);
			}
		}

		/// <summary>
		/// Stops timing and turns a Created reply into AsyncException using the body text. It then
		/// closes the response, records a null result and calls the client callback.
		/// </summary>
		private void onFinished(CallCtx ctx)
		{

			_callDuration.Stop();

			// Анализируем статус ответа...
			if (ctx.Response != null && ctx.Response.StatusCode == HttpStatusCode.Created)
			{
				// Если есть текст ошибки - парсим
				String err;
				if (ctx.Offset > 0)
					err = Encoding.GetEncoding(1251).GetString(_requestedData, 0, ctx.Offset);
				else
					err = "No error info from Webservice.";

				// .. и генерируем исключение
				AsyncException = new Exception(String.Format("WebService {0}, method {1} returned an error: {2}",
					AsmxName, Action, err));
			}
			ctx.Finish();
			// Фиксируем нулевой ответ
			if (_nullResult = ctx.Offset == 0)
				OnNullResponse();

			// Exceptions from the client callback go to OnErrorAsyncFinalizing and do not escape
			// onto the completion thread.
			if (ctx.ClientCallback != null)
			{
				try
				{
					ctx.ClientCallback(this);
				}
				catch (Exception exCb)
				{
					OnErrorAsyncFinalizing(exCb);
				}
			}
		}

		protected virtual void OnNullResponse()
		{

		}

		/// <summary>
		/// Empty here, so exceptions from the client callback are dropped unless a subclass
		/// overrides this.
		/// </summary>
		protected virtual void OnErrorAsyncFinalizing(Exception ex)
		{

		}
	}
}
