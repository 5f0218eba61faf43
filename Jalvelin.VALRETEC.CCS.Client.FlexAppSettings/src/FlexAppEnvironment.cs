using Jalvelin.VALRETEC.CCS.Client.ApplicationCommon;

namespace Jalvelin.VALRETEC.CCS.Client.FlexAppSettings
{
    public class FlexAppEnvironment : ApplicationEnvironment
    {
        private static FlexAppEnvironment _instance;
        public static FlexAppEnvironment Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new FlexAppEnvironment();

                return _instance;
            }
        }

        private FlexAppEnvironment() : base()
        {
        }

        /// <summary>
        /// This hides rather than overrides the base method, so calls made through an
        /// ApplicationEnvironment reference skip this defaulting.
        /// </summary>
        public new void Initialize(string uri = "")
        {
            string url = uri;
            if (string.IsNullOrEmpty(url))
                url = "localhost";

            string ipAddress = string.Empty;
            // Any address containing "localhost", including the default, sends this machine's
            // address as ipAddress, while url itself is still passed on unchanged.
            if (url.Contains("localhost"))
                ipAddress = "127.0.0.1";
            else
                ipAddress = url;

            base.Initialize(url, ipAddress, new FlexUiVersion());
        }

    }

}
