/*
 * Tests for WebServiceContext against a local HttpListener. Each test instance starts the listener
 * on a free port, with a background loop that records each request's path, content type and body
 * and answers with the configured status and body. A test sets _replyStatus and _replyBody, makes
 * the call, then compares what the server received with what the context read back, for both
 * CallService and the callback-based CallServiceAsync. Dispose closes the listener, which makes
 * GetContext throw and ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garrino.Efir.Communication;
using Xunit;

public class WebServiceContextTests : IDisposable
{
	static readonly Encoding Win1251 = Encoding.GetEncoding(1251);

	readonly HttpListener _listener = new HttpListener();
	readonly int _port = FreePort();
	/// <summary>
	/// Written on the server loop's thread and read by the test after the call returns.
	/// </summary>
	string _receivedPath, _receivedBody, _receivedType;
	int _replyStatus = 200;
	byte[] _replyBody = Win1251.GetBytes("ответ");

	public WebServiceContextTests()
	{
		_listener.Prefixes.Add("http://127.0.0.1:" + _port + "/");
		_listener.Start();
		Task.Run(() =>
		{
			while (_listener.IsListening)
			{
				HttpListenerContext ctx;
				// GetContext throws once the listener is closed, and returning here ends the task.
				try { ctx = _listener.GetContext(); } catch (Exception) { return; }
				_receivedPath = ctx.Request.Url.AbsolutePath;
				_receivedType = ctx.Request.ContentType;
				_receivedBody = new StreamReader(ctx.Request.InputStream, Encoding.ASCII).ReadToEnd();
				// The 20 ms delay gives CallDuration a lower bound, which the tests check against
				// 15 ms.
				Thread.Sleep(20);
				ctx.Response.StatusCode = _replyStatus;
				ctx.Response.OutputStream.Write(_replyBody, 0, _replyBody.Length);
				ctx.Response.Close();
			}
		});
	}

	public void Dispose() { _listener.Close(); }

	/// <summary>
	/// Takes a free port from the system and releases it at once. The port then serves the HTTP
	/// listener or, left unused, as a closed port.
	/// </summary>
	static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		var port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	WebServiceContext Context(int port, bool withParameters = true)
	{
		// The factory builds a POST request whose URL path is alias/asmx/method, and the context
		// writes the form body.
		var ctx = new WebServiceContext((alias, asmx, method) =>
		{
			var rq = WebRequest.Create("http://127.0.0.1:" + port + "/" + alias + "/" + asmx + "/" + method);
			rq.Method = "POST";
			return rq;
		});
		if (!withParameters) return ctx;
		// "name" is added before "id", yet the body starts with id=7, so the parameters are posted
		// sorted by name. Иван in 1251 becomes %c8%e2%e0%ed.
		ctx.AddParameter("name", "Иван");
		ctx.AddParameter("id", "7");
		return ctx;
	}

	/// <summary>
	/// Waits up to 10 s for the callback, then returns the exception the context stored instead of
	/// throwing it.
	/// </summary>
	static Exception CallAsync(WebServiceContext ctx)
	{
		using (var done = new ManualResetEventSlim())
		{
			ctx.CallServiceAsync("site", "Svc.asmx", "Get", c => done.Set());
			Assert.True(done.Wait(10000));
			return ctx.AsyncException;
		}
	}

	[Fact]
	public void CallService_PostsFormAndReadsReply()
	{
		var ctx = Context(_port);
		ctx.CallService("site", "Svc.asmx", "Get");

		Assert.Equal("/site/Svc.asmx/Get", _receivedPath);
		Assert.Equal("application/x-www-form-urlencoded; charset=windows-1251", _receivedType);
		Assert.Equal("id=7&name=%c8%e2%e0%ed", _receivedBody);
		Assert.Equal("ответ", Win1251.GetString(ctx.Response));
		Assert.False(ctx.NullResult);
		Assert.InRange(ctx.CallDuration, TimeSpan.FromMilliseconds(15), TimeSpan.FromSeconds(10));

		// A method without parameters posts an empty form.
		ctx = Context(_port, false);
		ctx.CallService("site", "Svc.asmx", "List");
		Assert.Equal("", _receivedBody);
		Assert.Equal("ответ", Win1251.GetString(ctx.Response));
	}

	[Fact]
	public void CallServiceAsync_PostsFormAndReadsReply()
	{
		var ctx = Context(_port);
		Assert.Null(CallAsync(ctx));

		Assert.Equal("id=7&name=%c8%e2%e0%ed", _receivedBody);
		Assert.Equal("ответ", Win1251.GetString(ctx.Response));
		Assert.False(ctx.NullResult);
		Assert.InRange(ctx.CallDuration, TimeSpan.FromMilliseconds(15), TimeSpan.FromSeconds(10));
	}

	[Fact]
	public void Created_BecomesTheErrorText()
	{
		// The 201 reply body becomes the error text. The blocking call wraps it in an outer
		// exception that names the status, while the async call reports it in one message.
		_replyStatus = 201;
		_replyBody = Win1251.GetBytes("нет такого окна");

		var e = Assert.Throws<Exception>(() => Context(_port).CallService("site", "Svc.asmx", "Get"));
		Assert.Equal("Webservice Svc.asmx/Get calling error: Created.", e.Message);
		Assert.Equal("нет такого окна", e.InnerException.Message);

		Assert.Equal("WebService Svc.asmx, method Get returned an error: нет такого окна", CallAsync(Context(_port)).Message);
	}

	[Fact]
	public void EmptyReply_SetsNullResult()
	{
		// An empty reply is not an error: NullResult is set and Response is an empty array.
		_replyBody = new byte[0];
		var ctx = Context(_port);
		ctx.CallService("site", "Svc.asmx", "Get");
		Assert.True(ctx.NullResult);
		Assert.Empty(ctx.Response);

		ctx = Context(_port);
		Assert.Null(CallAsync(ctx));
		Assert.True(ctx.NullResult);
		Assert.Empty(ctx.Response);
	}

	[Fact]
	public void ErrorStatusAndClosedPort_AreWrapped()
	{
		// Status 500 shows up as the WebException status ProtocolError in both call forms.
		_replyStatus = 500;
		var e = Assert.Throws<Exception>(() => Context(_port).CallService("site", "Svc.asmx", "Get"));
		Assert.Equal("Webservice Svc.asmx/Get calling error: ProtocolError.", e.Message);
		Assert.Equal("Webservice Svc.asmx/Get calling error: ProtocolError.", CallAsync(Context(_port)).Message);

		// No listener holds this port, so the connection fails. The async call throws at once
		// instead of storing the exception for the callback.
		var closed = FreePort();
		e = Assert.Throws<Exception>(() => Context(closed).CallService("site", "Svc.asmx", "Get"));
		Assert.Equal("Webservice Svc.asmx/Get calling error: ConnectFailure.", e.Message);
		e = Assert.Throws<Exception>(() => Context(closed).CallServiceAsync("site", "Svc.asmx", "Get", null));
		Assert.Equal("Webservice Svc.asmx/Get calling error: ConnectFailure.", e.Message);
	}
}
