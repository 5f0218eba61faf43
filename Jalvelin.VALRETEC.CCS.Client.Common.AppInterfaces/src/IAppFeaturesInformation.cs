/*
 * Describes a source of feature entries: DownloadAppFeatures starts loading them, and isReady or
 * the Ready event tells when Features can be read.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
  public interface IAppFeaturesInformation
    {
        IFeatures[] Features { get; }
        bool isReady { get; }
        event EventHandler<EventArgs> Ready;
        void DownloadAppFeatures();
    }
}
