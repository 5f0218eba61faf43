// Stand-in for Silverlight's System.Windows.Resources.StreamResourceInfo: a resource's stream and
// content type.
using System.IO;

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public Stream Stream { get; internal set; }
        public string ContentType { get; private set; }

        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
            ContentType = contentType;
        }
    }
}
