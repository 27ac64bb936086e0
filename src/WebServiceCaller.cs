using System;
using System.Net;

namespace Garrino.Efir.Communication
{
    public interface IWebServiceContext
    {
        void AddParameter(string name, string data);
        void CallService(string alias, string asmxName, string action);
        void CallServiceAsync(string alias, string asmxName, string action, AsyncWebCallFinishedCallback cbCallFinished);
        Exception AsyncException { get; }
        string Alias { get; }
        string AsmxName { get; }
        string Action { get; }
        TimeSpan CallDuration { get; }
        byte[] Response { get; }
        bool NullResult { get; }
    } // IWebServiceContext

    public delegate void AsyncWebCallFinishedCallback(IWebServiceContext context);

    public delegate WebRequest RequestFactoryCallback(string alias, string asmxName, string methodName);
}
