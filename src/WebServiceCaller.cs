/*
 * Declares callbacks for a finished asynchronous web call and for building a WebRequest from
 * alias, asmx name and method.
 */
using System;
using System.Net;

namespace Garrino.Efir.Communication
{
    public delegate void AsyncWebCallFinishedCallback(IWebServiceContext context);

    public delegate WebRequest RequestFactoryCallback(string alias, string asmxName, string methodName);
}
