/*
 * Calls an HTTP web service by posting the collected parameters form-encoded, then reads the whole
 * response body into Response, either synchronously or through a chain of async callbacks. Each
 * call resets the previous results, builds its request through the supplied factory and times
 * itself with a stopwatch that CallDuration reads. Status 201 Created is treated as a service
 * error whose body, decoded as windows-1251, becomes the error text. Other failures are wrapped
 * with the service name, action and status. Results live in instance fields, so every call
 * overwrites the previous call's results.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;

namespace Garrino.Efir.Communication
{
	public class WebServiceContext : IWebServiceContext
	{
		const int BufferSizeBytes = 64 * 1024;
		
		readonly RequestFactoryCallback _requestFactory;
		readonly Encoding _reqEncoding;
		readonly string _contentHeader;

		// клиентом назначаемые параметры
        readonly DataSection _params = new DataSection("Params");

		byte[] _requestedData;
		bool _nullResult;

		Stopwatch _callDuration;

		static readonly Encoding _defaultRequestEncoding = Encoding.GetEncoding(1251);
		const string DeafultContentHeader = "application/x-www-form-urlencoded; charset=windows-1251";

		/// <summary>
		/// Per-call async state passed through BeginGetResponse and BeginRead: the request, the
		/// response and its stream, the bytes read so far and the client's callback.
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
				if (Response != null) return Response.StatusCode;
				// When EndGetResponse failed, there is no response, and OK is reported as the
				// status.
				return HttpStatusCode.OK;
			}

			public AsyncWebCallFinishedCallback ClientCallback;
			public int Offset;
			public WebRequest Request;
			public HttpWebResponse Response;
			public Stream RspStream;
		}

		public WebServiceContext(RequestFactoryCallback requestFactory)
		{
			_requestFactory = requestFactory;
			_reqEncoding = _defaultRequestEncoding;
			_contentHeader = DeafultContentHeader;
		}

		public WebServiceContext(RequestFactoryCallback requestFactory, Encoding requestEncoding, string contentHeader)
		{
			_requestFactory = requestFactory;
			_reqEncoding = requestEncoding ?? _defaultRequestEncoding;
			_contentHeader = contentHeader;
		}

		#region IWebServiceContext Members

        public void AddParameter(string name, string data)
		{
			_params.AddParameter(name, data);
		}

		public Exception AsyncException { get; private set; }

		public string Alias { get; private set; }

		public string AsmxName { get; private set; }

		public string Action { get; private set; }

		public bool NullResult
		{
			get { return _nullResult; }
		}

		public byte[] Response
		{
			get { return _requestedData; }
			protected set { _requestedData = value; }
		}

		public TimeSpan CallDuration
		{
			get
			{
				// Returns zero before any call, and stops a stopwatch that is still running before
				// reading it.
				if (_callDuration == null) return TimeSpan.Zero;
				if (_callDuration.IsRunning)
				{
					_callDuration.Stop();
				}
				return _callDuration.Elapsed;
			}
		}

		#endregion

		/// <summary>
		/// Вызвать WEB-сервис синхронно.
		/// </summary>
		public void CallService(string alias, string asmxName, string action)
		{
			AsyncException = null;
			_requestedData = null;
			_nullResult = false;
			_callDuration = new Stopwatch();

			Alias = alias;
			AsmxName = asmxName;
			Action = action;

			WebRequest request = _requestFactory(alias, asmxName, action);
			request.ContentType = _contentHeader;

			_callDuration.Start();

			var statusCode = HttpStatusCode.OK;

			try
			{
				using (var rqStream = request.GetRequestStream())
				{
					EncodingHelper.EncodeParams(_params.GetAsDictionary(), _reqEncoding, rqStream);
				}

				var rspData = new byte[BufferSizeBytes];
				var offset = 0;

				using(var response = request.GetResponse())
				{
					statusCode = ((HttpWebResponse)response).StatusCode;

					using (var respStream = response.GetResponseStream())
					{
						// Reads until Read returns 0 and grows the buffer by 64 KiB whenever it
						// fills. A 100000-byte body fills the first 65536 bytes, triggers one
						// resize to 131072, and ends with offset at 100000.
						for (;;)
						{
							var bytesRead = respStream.Read(rspData, offset, rspData.Length - offset);
							offset += bytesRead;
							if (bytesRead == 0) // EOF
							{
								break;
							}

							// если наступил конец буфера, расширить аккомулятор
							if (rspData.Length - offset == 0)
							{
								Array.Resize(ref rspData, rspData.Length + BufferSizeBytes);
							}
						}
					}
				}

				// Records whether the body was empty and lets a subclass react before the status
				// check.
				if (_nullResult = offset == 0) OnNullResponse();

				// A 201 response carries an error message in its body; the exception thrown here
				// is caught by the general handler below and rewrapped with the status code.
				if (statusCode == HttpStatusCode.Created)
				{
					throw new Exception((offset > 0)? Encoding.GetEncoding(1251).GetString(rspData, 0, offset)
													: "Нет информации об ошибке Вебсервиса.");
				}

				_requestedData = new byte[offset];
				// Copies only the bytes read, so Response has exactly the body's length.
				Buffer.BlockCopy(rspData, 0, _requestedData, 0, offset);
				rspData = null;
			}
			catch (WebException ex)
			{
				if (ex.Response != null) ex.Response.Close();
				throw new Exception(string.Format("Webservice {0}/{1} calling error: {2}.", asmxName, action, ex.Status), ex);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Webservice {0}/{1} calling error: {2}.", asmxName, action, statusCode), ex);
			}
			finally
			{
				_callDuration.Stop();
			}
		}

		public void CallServiceAsync(string alias, string asmxName, string action, AsyncWebCallFinishedCallback cbCallFinished)
		{
			AsyncException	= null;
			_requestedData	= null;
			_nullResult		= false;
			_callDuration	= new Stopwatch();

			Alias = alias;
			AsmxName = asmxName;
			Action = action;

			_callDuration.Start();

			WebRequest request = _requestFactory(alias, asmxName, action);
			request.ContentType = _contentHeader;
			try
			{
				using (var stream = request.GetRequestStream())
				{
					EncodingHelper.EncodeParams(_params.GetAsDictionary(), _reqEncoding, stream);
				}

				// Returns at once; rspCallback continues the call later, with the call's state
				// carried in a new CallCtx.
				request.BeginGetResponse(rspCallback, new CallCtx
														{
															Request			= request, 
															ClientCallback  = cbCallFinished
														});
			}
			catch (WebException ex)
			{
				_callDuration.Stop();
				throw new Exception(string.Format("Webservice {0}/{1} calling error: {2}.", asmxName, action, ex.Status), ex);
			}
			catch (Exception ex)
			{
				_callDuration.Stop();
				throw new Exception(string.Format("Webservice {0}/{1} calling error: {2}.", asmxName, action, HttpStatusCode.OK), ex);
			}
		}

		private void rspCallback(IAsyncResult ar)
		{
			var ctx = (CallCtx) ar.AsyncState;

			try
			{
				ctx.Response = (HttpWebResponse) ctx.Request.EndGetResponse(ar);
				// Only 200 and 201 go on to reading; the body of a 201 is still read so that
				// onFinished can turn it into the error text.
				if(ctx.Response.StatusCode != HttpStatusCode.OK && 
					ctx.Response.StatusCode != HttpStatusCode.Created)
				{
					AsyncException = new Exception(string.Format("Webservice {0}/{1} calling error: {2}.", 
																	AsmxName, 
																	Action, 
																	ctx.Response.StatusCode));
					onFinished(ctx);
					
					return;
				}

				ctx.RspStream = ctx.Response.GetResponseStream();
				// Async reads go straight into _requestedData, which starts as one 64 KiB block.
				_requestedData = new byte[BufferSizeBytes];

				ctx.RspStream.BeginRead(_requestedData, 0, _requestedData.Length, readCallback, ctx);
			}
			catch (WebException ex)
			{
				if (ex.Response != null) ex.Response.Close();
				AsyncException = new Exception(string.Format("Webservice {0}/{1} calling error: {2}.",
																AsmxName,
																Action, 
																ex.Status), ex);
				onFinished(ctx);
				return;
			}
			catch(Exception ex)
			{
				AsyncException = new Exception(string.Format("Webservice {0}/{1} calling error: {2}.",
																AsmxName,
																Action, 
																ctx.GetHttpStatusCode()),ex);
				onFinished(ctx);
				return;
			}
		}

		private void readCallback(IAsyncResult ar)
		{
			var ctx = (CallCtx) ar.AsyncState;
			try
			{
				var readBytes = ctx.RspStream.EndRead(ar);
				if (readBytes > 0)
				{
					ctx.Offset += readBytes;

					// Adds another 64 KiB block once the reads have filled the array, before
					// asking for more data.
					if(ctx.Offset >= _requestedData.Length)
					{
						Array.Resize(ref _requestedData, _requestedData.Length + BufferSizeBytes);
					}

					ctx.RspStream.BeginRead(_requestedData, ctx.Offset, _requestedData.Length - ctx.Offset, readCallback, ctx);
					return;
				}

				// At end of stream, trims the array to the bytes actually read.
				if (ctx.Offset < _requestedData.Length)
				{
					Array.Resize(ref _requestedData, ctx.Offset);
				}

				onFinished(ctx);
				return;
			}
			catch (WebException ex)
			{
				AsyncException = new Exception(string.Format("Webservice {0}/{1} calling error: {2}.",
																AsmxName,
																Action, 
																ex.Status),ex);
				onFinished(ctx);
				return;
			}
			catch (Exception ex)
			{
				AsyncException = new Exception(string.Format("Webservice {0}/{1} calling error: {2}.",
																AsmxName,
																Action, 
																ctx.GetHttpStatusCode()),ex);
				onFinished(ctx);
				return;
			}
		}

		/// <summary>
		/// Single exit for every async path: stops the timing, turns a 201 body into
		/// AsyncException, closes the response and stream, records an empty result, then runs the
		/// client callback.
		/// </summary>
		private void onFinished(CallCtx ctx)
		{
			_callDuration.Stop();

			if(ctx.Response != null &&
				ctx.Response.StatusCode == HttpStatusCode.Created)
			{
				var err = ctx.Offset > 0
							? Encoding.GetEncoding(1251).GetString(_requestedData, 0, ctx.Offset)
							: "No error info from Webservice.";

				AsyncException = new Exception(
					string.Format("WebService {0}, method {1} returned an error: {2}", 
									AsmxName, Action, err));
			}

			ctx.Finish();

			if(_nullResult = ctx.Offset == 0) OnNullResponse();

			if(ctx.ClientCallback != null)
			{
				try
				{
					ctx.ClientCallback(this);
				}
				catch (Exception ex)
				{
					// An exception thrown by the client callback goes to this hook instead of
					// leaving the callback thread.
					OnErrorAsyncFinalizing(ex);
				}
			}
		}

		/// <summary>
		/// Hook that runs whenever a call read no body bytes; it does nothing here.
		/// </summary>
		protected virtual void OnNullResponse()
		{
		}

		protected virtual void OnErrorAsyncFinalizing(Exception ex)
		{
		}
	}
}
