using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// What a request asks for. The CCS-P types are handled by the CCS-P adapter, the
    /// REQUESTTYPE_ ones by the file-transfer adapter.
    /// </summary>
    public enum RequestType
    {
        Connect,
        SystemTopology,
        Device,
        Parameter,
        ParameterSyncSet,
        ParameterTree,
        MonitorObject,
        AlarmTopology,
        Alarm,
        HttpGetResource,
        HttpPostResource,
        Preset,
        Method,
        LoadXap,
        REQUESTTYPE_NONE,
        REQUESTTYPE_FILE_GET,
        REQUESTTYPE_FILE_PUT,
        REQUESTTYPE_UPGRADE_PUT,
        REQUESTTYPE_FILE_COMMAND,
        REQUESTTYPE_FILE_LIST,
        REQUESTTYPE_FILE_MDIR,
        REQUESTTYPE_FILE_DEL,
        REQUESTTYPE_FTP_CONNECT,
        REQUESTTYPE_FTP_DISCONNECT
    }

    /// <summary>
    /// The object a request is about (Uri), what is asked (RequestType, Command) and its arguments.
    /// </summary>
    public class RequestArguments
    {
        public string Uri { get; private set; }
        public RequestType RequestType { get; private set; }
        public string Command { get; private set; }
        public object Arg1 { get; private set; }
        public object Arg2 { get; private set; }

        public RequestArguments(string uri, RequestType requestType, object arg1)
            : this(uri, requestType, null, arg1, null)
        {
        }

        public RequestArguments(string uri, RequestType requestType, object arg1, object arg2)
            : this(uri, requestType, null, arg1, arg2)
        {
        }

        public RequestArguments(string uri, RequestType requestType, string command, object arg1, object arg2)
        {
            Uri = uri;
            RequestType = requestType;
            Command = command;
            Arg1 = arg1;
            Arg2 = arg2;
        }
    }

    /// <summary>
    /// Answers a request: its arguments, the result (or an error object) and the caller's token.
    /// </summary>
    public delegate void ResponseCallback(RequestArguments args, object response, object userToken);

    /// <summary>
    /// Answers a request of a session with the result wrapped in a Response.
    /// </summary>
    public delegate void ResponseCallback2(RequestArguments args, Response response);

    /// <summary>
    /// Answers a request of a session whose result is an exception.
    /// </summary>
    public delegate void ResponseErrorCallback(RequestArguments args, Exception error);

    /// <summary>
    /// A request as an adapter queues it: the arguments, who is answered, and the caller's token.
    /// A request is answered through Callback, else through the session Rs.
    /// </summary>
    public class RequestContext
    {
        public RequestArguments Argument { get; private set; }
        public ResponseCallback Callback { get; private set; }
        public object UserToken { get; private set; }
        public IRequestSession Rs { get; set; }

        public RequestContext(RequestArguments argument, ResponseCallback callback, object userToken)
        {
            Argument = argument;
            Callback = callback;
            UserToken = userToken;
        }
    }

    public interface IRequestSession
    {
        int SessionId { get; }
        ResponseCallback2 OnResponseCompleted { get; }
        ResponseErrorCallback OnResponseError { get; }
    }

    public class RequestSession : IRequestSession
    {
        public int SessionId { get; private set; }
        public ResponseCallback2 OnResponseCompleted { get; private set; }
        public ResponseErrorCallback OnResponseError { get; private set; }

        public RequestSession(int sessionId, ResponseCallback2 onResponseCompleted, ResponseErrorCallback onResponseError)
        {
            SessionId = sessionId;
            OnResponseCompleted = onResponseCompleted;
            OnResponseError = onResponseError;
        }
    }

    /// <summary>
    /// A result answered to a request session.
    /// </summary>
    public class Response
    {
        public int SessionId { get; private set; }
        public object Result { get; private set; }

        public Response(int sessionId, object result)
        {
            SessionId = sessionId;
            Result = result;
        }
    }

    /// <summary>
    /// What every protocol adapter offers: requests answered through their callbacks, cancelling
    /// by user token, and value changes of an object's property.
    /// </summary>
    public interface IProtocalAdapter
    {
        IRequestSession CreateRequestSession(ResponseCallback2 callback, ResponseErrorCallback onError);
        void Request(List<RequestContext> rcList);
        void Request(RequestContext rc);
        void CancelRequest(object userToken);
        bool Assign(string uri, object value, bool isRelativeValueChange, string propertyName);
        bool Poll(string uri, string propertyName);
        void Terminate();
    }
}
