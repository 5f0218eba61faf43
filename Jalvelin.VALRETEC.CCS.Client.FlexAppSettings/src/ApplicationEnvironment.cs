using System;
using Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces;

namespace Jalvelin.VALRETEC.CCS.Client.ApplicationCommon
{
    /// <summary>
    /// Where the application's web site and web service are: "http" on port 80 of the frame's
    /// address unless the url names its own scheme and port.
    /// </summary>
    public class ApplicationEnvironment : IApplicationEnvironment
    {
        public string Protocol { get; set; }
        public string Port { get; set; }
        public string WebSiteHomePageUri { get; set; }
        public string WebSiteUri { get; set; }
        public string WebSiteBinUri { get; set; }
        public string WebServiceComputerName { get; set; }
        public IUiVersion UiVersion { get; private set; }

        public void Initialize(string url, string ipAddress, IUiVersion uiVersion)
        {
            Uri uri;
            bool absolute = Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http");
            Protocol = absolute ? uri.Scheme : "http";
            Port = absolute ? uri.Port.ToString() : "80";
            WebServiceComputerName = ipAddress;
            WebSiteUri = string.Format("{0}://{1}:{2}/", Protocol, ipAddress, Port);
            WebSiteHomePageUri = WebSiteUri;
            WebSiteBinUri = WebSiteUri + "ClientBin/";
            UiVersion = uiVersion;
        }
    }
}
