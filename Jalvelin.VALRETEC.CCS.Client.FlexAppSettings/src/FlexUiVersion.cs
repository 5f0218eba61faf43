using System;
using Jalvelin.VALRETEC.CCS.Client.Modules.Services;

namespace Jalvelin.VALRETEC.CCS.Client.FlexAppSettings
{
    public class FlexUiVersion : UiVersion
    {
        /// <summary>
        /// These values together form the user interface version, here 1.2.0 with build "4".
        /// </summary>
        public FlexUiVersion()
        {
            Major = 1; // Software Major Version
            Minor = 2; // Software Minor Version
            Patch = 0; // Software Patch
            Build = "4"; // Build Number
        }
    }
}
