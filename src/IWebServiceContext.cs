/*
 * Contract for a web service call. Parameters are added first, then a blocking or callback-based
 * call is made. Properties expose the target, timing, raw response and any asynchronous error.
 */
using System;

namespace Garrino.Efir.Communication
{
	using System;

	public interface IWebServiceContext
	{
	  void AddParameter(String name, String data);
	  void CallService(String alias, String asmxName, String action);
	  void CallServiceAsync(String alias, String asmxName, String action,
	    AsyncWebCallFinishedCallback cbCallFinished);

	  Exception AsyncException { get; }
	  String Alias { get; }
	  String AsmxName { get; }
	  String Action { get; }
	  TimeSpan CallDuration { get; }
	  Byte[] Response { get; }
	  Boolean NullResult { get; }
	}
}
