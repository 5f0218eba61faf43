// Stand-in for a frame's web service: GET serves the files under a folder (a folder asked for as
// "<name>.zip" is served zipped), POST answers with what it received, anything else is 404.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class WebServer
    {
        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();

        public WebServer(string root)
        {
            _root = root;
            Directory.CreateDirectory(root);
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    Answer(_listener.GetContext());
                }
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
            {
                // stopped
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            byte[] body = null;
            string path = Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            if (context.Request.HttpMethod == "POST")
            {
                string received = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                body = Encoding.UTF8.GetBytes(string.Format("Received {0} bytes: {1}", Encoding.UTF8.GetByteCount(received), received));
                response.ContentType = "text/plain";
            }
            else if (File.Exists(path))
            {
                body = File.ReadAllBytes(path);
                response.ContentType = path.EndsWith(".zip") || path.EndsWith(".xap") ? "application/zip" : "text/plain";
            }
            else if (path.EndsWith(".zip") && Directory.Exists(path.Substring(0, path.Length - 4)))
            {
                MemoryStream zip = new MemoryStream();
                ZipFile.CreateFromDirectory(path.Substring(0, path.Length - 4), zip);
                body = zip.ToArray();
                response.ContentType = "application/zip";
            }
            if (body == null)
            {
                response.StatusCode = 404;
            }
            else
            {
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }
    }
}
