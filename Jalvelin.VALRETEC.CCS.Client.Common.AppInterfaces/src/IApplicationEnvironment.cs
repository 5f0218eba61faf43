/*
 * Holds the settable web connection settings: protocol, port, home page, site and bin URIs, and
 * the web service computer name. Every value, including the port, is a plain string, so the
 * interface itself does no parsing or validation.
 */
using Unity;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IApplicationEnvironment
    {
        string Protocol
        {
            get;
            set;
        }

        string Port
        {
            get;
            set;
        }

        string WebSiteHomePageUri
        {
            get;
            set;
        }

        string WebSiteUri
        {
            get;
            set;
        }

        string WebSiteBinUri
        {
            get;
            set;
        }

        string WebServiceComputerName
        {
            get;
            set;
        }
    }
}
