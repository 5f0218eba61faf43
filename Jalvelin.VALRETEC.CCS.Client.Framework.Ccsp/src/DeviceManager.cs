using System.Collections.Generic;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp;
using Jalvelin.VALRETEC.CCS.Client.Framework.CcsFtp;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// The one entry point of the models and views to the frames: it creates the protocol adapters
    /// and hands each request to the adapter of its type (the file-transfer types to the
    /// file-transfer adapter, the rest, and every value change, to the CCS-P adapter).
    /// </summary>
    public class DeviceManager : IProtocalAdapter
    {
        /// <summary>
        /// The TCP port of a frame's CCS-P service, used when Instance is first created.
        /// </summary>
        public static int CcspPort = 4520;

        private static readonly object _instanceLock = new object();
        private static DeviceManager _instance;

        private readonly IProtocalAdapter _ccspAdapter;
        private readonly IProtocalAdapter _ccsFtpAdapter;

        public static DeviceManager Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new DeviceManager();
                    }
                    return _instance;
                }
            }
        }

        private DeviceManager()
        {
            _ccspAdapter = new Ccsp.CcspAdapter(CcspPort);
            _ccsFtpAdapter = new CcsFtpAdapter();
        }

        private IProtocalAdapter AdapterOf(RequestType requestType)
        {
            return requestType >= RequestType.REQUESTTYPE_NONE ? _ccsFtpAdapter : _ccspAdapter;
        }

        public IRequestSession CreateRequestSession(ResponseCallback2 callback, ResponseErrorCallback onError)
        {
            return _ccspAdapter.CreateRequestSession(callback, onError);
        }

        public void Request(List<RequestContext> rcList)
        {
            foreach (RequestContext rc in rcList)
            {
                Request(rc);
            }
        }

        public void Request(RequestContext rc)
        {
            if (rc != null && rc.Argument != null)
            {
                AdapterOf(rc.Argument.RequestType).Request(rc);
            }
        }

        public void CancelRequest(object userToken)
        {
            _ccspAdapter.CancelRequest(userToken);
            _ccsFtpAdapter.CancelRequest(userToken);
        }

        public bool Assign(string uri, object value, bool isRelativeValueChange = false, string propertyName = null)
        {
            return _ccspAdapter.Assign(uri, value, isRelativeValueChange, propertyName);
        }

        public bool Poll(string uri, string propertyName)
        {
            return _ccspAdapter.Poll(uri, propertyName);
        }

        public void Terminate()
        {
            _ccspAdapter.Terminate();
            _ccsFtpAdapter.Terminate();
        }
    }
}
