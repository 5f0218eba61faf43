/*
 * Sends HTTP GET and POST requests with a time-based query suffix and reports the replies through
 * events keyed by the resource that was asked for. DownloadResource groups keys in
 * _queryContextMap by the request URI they share, so only the first key for a URI starts a request
 * and the rest wait for its answer. The GET completion removes the group under the lock and
 * answers every key, either by pulling a named entry out of a zip reply or by handing a plain
 * reply to each of them. UploadResource posts a string body in three asynchronous steps (request
 * stream, write, response) and reports the reply or the failure under the URL without its suffix.
 * Failures reach the handlers as HttpError objects in place of the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.IO.Compression;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts;
using System.Windows.Threading;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    public class HttpRequestService
    {
        private class QueryContext
        {
            public string ResourceName { get; set; }
        }


        private Dispatcher _dispatcher;
        /// <summary>
        /// Milliseconds to wait for a GET before the OnTimeout handlers registered in
        /// DownloadResource are called; 60000 is one minute.
        /// </summary>
        public Int32 DefaultTimeout = 60000;
        /// <summary>
        /// Maps a request URI to the resource keys waiting on it; a URI is present only while its
        /// GET is in flight, and every access locks this dictionary because completions arrive on
        /// pool threads.
        /// </summary>
        private Dictionary<String, List<String>> _queryContextMap = new Dictionary<string, List<String>>();
        

        public HttpRequestService()
        {
            // Application.Current must exist when this is constructed.
            _dispatcher = Application.Current.Dispatcher;
        }

        /// <summary>
        /// We submit http request to server and wait response from device for 1 minute.
        /// There is an WaitCompletedCallback action to handle the situation when device time out to response our query.
        /// When time is out, server will send back nothing.
        /// </summary>
        public event OnHttpRequestTimeout OnTimeout;
        /// <summary>
        /// Aborts the request passed as state when the wait timed out; a state that is not an
        /// HttpWebRequest is ignored.
        /// </summary>
        private void DefaultTimeoutCallback(object state, bool timedOut)
        {
            if (timedOut)
            {
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }
        public event OnHttpGetResourceRequestResponse OnHttpGetResourceResponsed;
        public event OnHttpPostResourceRequestResponse OnHttpPostResourceResponsed;

        public void DownloadResource(string resourceKey)
        {
            // Drops everything up to the first '/', then the last segment: the key a/b/c.txt gives
            // request URI b, which every key in that folder shares; resourceName must still
            // contain a '/'.
            string resourceName = resourceKey.Remove(0, resourceKey.IndexOf('/') + 1);
            string requestUri = resourceName.Remove(resourceName.LastIndexOf('/'));

            lock (_queryContextMap)
            {
                // A request for this URI is already pending, so the key only joins its group.
                if (_queryContextMap.ContainsKey(requestUri))
                {
                    _queryContextMap[requestUri].Add(resourceKey);
                    return;
                }

                _queryContextMap.Add(requestUri, new List<string>());
                _queryContextMap[requestUri].Add(resourceKey);
            }

            // The current time makes each request URI distinct; completions cut the URI back at
            // this suffix to find their group.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestUri + "?Cmd=IgnoreCache=" + DateTime.Now);
            request.Method = "GET";

            IAsyncResult result = request.BeginGetResponse(new AsyncCallback(OnDownloadResourceCompleted), request);
            if (OnTimeout != null)
            {
                // When OnTimeout has handlers, they are called once, either after DefaultTimeout
                // or when the request completes, with the request as state and a flag that tells
                // whether the wait timed out.
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, new WaitOrTimerCallback(OnTimeout.Invoke), request, DefaultTimeout, true);
            }
        }

        /// <summary>
        /// Completes a GET: finds and removes the keys waiting on the URI, then raises
        /// OnHttpGetResourceResponsed once per key, with text content or, if anything throws, with
        /// an HttpError.
        /// </summary>
        private void OnDownloadResourceCompleted(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                Stream streamResponse = response.GetResponseStream();

                // Cuts the suffix off to get back the key used in _queryContextMap.
                string requestUri = request.RequestUri.OriginalString.Substring(0, request.RequestUri.OriginalString.IndexOf("?Cmd=IgnoreCache="));
                /// Get http request context
                /// 
                List<string> queryContext = null;
                lock (_queryContextMap)
                {
                    /// This request may have been aborted by timeout callback
                    /// 
                    if (_queryContextMap.ContainsKey(requestUri))
                    {
                        // Removing the group means a later DownloadResource for the same URI sends
                        // a fresh request.
                        queryContext = _queryContextMap[requestUri];
                        _queryContextMap.Remove(requestUri);
                    }
                    else
                    {
                        return;
                    }
                }

                StreamReader streamReader = null;
                string content = string.Empty;

                // These content types are opened as a zip archive; anything else is read as text.
                if (response.ContentType == "application/zip" || response.ContentType == "application/octet-stream" || response.ContentType == "application/x-zip-compressed")
                {
                    // the file is zip compress. Currently the implementation is that we open the zip file
                    // and get an assoicated help file.

                    if (queryContext != null)
                    {
                        ZipArchive ziparchive = new ZipArchive(streamResponse);

                        foreach (string query in queryContext)
                        {
                            // The file name is the key's last segment, matched against entry names
                            // regardless of case; the first match wins.
                            string[] parts = query.Split(new char[] {'/'});
                            String resourceName = parts[parts.Length - 1];

                            Stream helpfileStream = null;
                            streamReader = null;
                            content = string.Empty;

                            Uri helpUri = new Uri(resourceName, UriKind.Relative);

                            ZipArchiveEntry helpFile = ziparchive.Entries.FirstOrDefault(f => f.Name.Equals(resourceName, StringComparison.InvariantCultureIgnoreCase));

                            if (helpFile != null)
                            {
                                helpfileStream = helpFile.Open();
                            }

                            // If the zip archive contains the specific file, then
                            // we open the help file
                            if (helpfileStream != null)
                            {
                                streamReader = new StreamReader(helpfileStream);
                            }

                            // A key with no matching entry gets an empty string.
                            if (streamReader != null)
                            {
                                content = streamReader.ReadToEnd();
                                streamReader.Close();
                            }

                            // Call on http get resource response even content length is zero, so that window enter close action can be executed successfully
                            if (OnHttpGetResourceResponsed != null)
                            {
                                OnHttpGetResourceResponsed(query, content);
                            }
                        }
                    }
                }
                else
                {
                    // The whole reply is read once as text.
                    streamReader = new StreamReader(streamResponse);

                    if (streamReader != null)
                    {
                        content = streamReader.ReadToEnd();
                        streamReader.Close();
                    }

                    // Call on http get resource response even content length is zero, so that window enter close action can be executed
                    if (OnHttpGetResourceResponsed != null)
                    {
                        // A plain reply is the content of every resource key waiting on it.
                        foreach (string query in queryContext)
                        {
                            OnHttpGetResourceResponsed(query, content);
                        }
                    }
                }

                /// Close connection
                /// 
                if (streamResponse != null)
                {
                    streamResponse.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                // Same lookup as in the success path; if the group is already gone, the failure is
                // dropped.
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;

                string requestUri = request.RequestUri.OriginalString.Substring(0, request.RequestUri.OriginalString.IndexOf("?Cmd=IgnoreCache="));
                /// Get http request context
                /// 
                List<string> queryContext = null;
                lock (_queryContextMap)
                {
                    /// This request may have been aborted by timeout callback
                    /// 
                    if (_queryContextMap.ContainsKey(requestUri))
                    {
                        queryContext = _queryContextMap[requestUri];
                        _queryContextMap.Remove(requestUri);
                    }
                    else
                    {
                        return;
                    }
                }

                // The message comes from the innermost exception; GetBaseException returns ex
                // itself when nothing is nested.
                Exception baseException = ex.GetBaseException();

                string message = "";
                if (baseException != null)
                {
                    message = baseException.Message;
                }
                else
                {
                    message = ex.Message;
                }

                foreach(string query in queryContext)
                {
                    // Every waiting key gets the error, when a handler listens.
                    if (OnHttpGetResourceResponsed != null)
                    {
                        OnHttpGetResourceResponsed(query, new HttpError(message));
                    }

                    /// Log forensics
                    /// 
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        // One log line is written per waiting key, each naming the request URI.
                        Log.Write(LogDictionary.Category.CcspAdapter, string.Format("(HttpRequestService::OnDownloadResourceCompleted):\nFailed to download web resource: {0}\nReason: {1}", requestUri, message));
                    }
                }
            }
        }

        /// <summary>
        /// Each request carries its own body to the request-stream callback.
        /// </summary>
        public void UploadResource(string url, string postData,string contentType=null)
        {
            // The same time suffix is added here; the response handlers strip it again to report
            // under the plain url.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "?Cmd=IgnoreCache=" + DateTime.Now);
            request.ContentType = contentType;
            request.Method = "POST";

            // The body travels in the lambda's closure, not in a field.
            request.BeginGetRequestStream(result => WriteDataToStreamAsync(result, postData), request);
        }

        /// <summary>
        /// Second upload step: writes the body as UTF-8 to the request stream, closes it and only
        /// then starts reading the response.
        /// </summary>
        private void WriteDataToStreamAsync(IAsyncResult asynchronousResult, string postData)
        {
            // A null body is not sent.
            if (postData == null)
            {
                return;
            }

            HttpWebRequest postRequest = (HttpWebRequest)asynchronousResult.AsyncState;
            Stream postStream;
            try
            {
                postStream = postRequest.EndGetRequestStream(asynchronousResult);
            }
            catch (WebException e)
            {
                // A target that can't be reached answers the POST with the reason too.
                if (OnHttpPostResourceResponsed != null)
                {
                    OnHttpPostResourceResponsed(postRequest.RequestUri.OriginalString.Substring(0, postRequest.RequestUri.OriginalString.IndexOf("?Cmd=IgnoreCache=")), new HttpError(e.Message));
                }
                return;
            }
            
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(postData);
            postStream.Write(byteArray, 0, byteArray.Length);
            postStream.Close();

            postRequest.BeginGetResponse(new AsyncCallback(OnUploadResourceCompleted), postRequest);         
        }

        /// <summary>
        /// Final upload step: reads the reply text and raises OnHttpPostResourceResponsed with the
        /// url it was sent to.
        /// </summary>
        private void OnUploadResourceCompleted(IAsyncResult asynchronousResult)
        {
            try
            {                
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                Stream streamResponse = response.GetResponseStream();
                StreamReader streamReader = new StreamReader(streamResponse);
  
                string responseString = streamReader.ReadToEnd().ToString();
                string requestUri = request.RequestUri.OriginalString.Substring(0, request.RequestUri.OriginalString.IndexOf("?Cmd=IgnoreCache="));
                
                if (OnHttpPostResourceResponsed != null)
                {
                     OnHttpPostResourceResponsed(requestUri, responseString);
                }
                
                 /// Close connection
                /// 
                if (streamResponse != null)
                {
                    streamResponse.Close();
                }

                if (streamReader != null)
                {
                    streamReader.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
            catch (WebException e)
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                string requestUri = request.RequestUri.OriginalString.Substring(0, request.RequestUri.OriginalString.IndexOf("?Cmd=IgnoreCache="));

                if (OnHttpPostResourceResponsed != null)
                {
                    // Upload failures answer the POST under the URI it was asked for.
                    OnHttpPostResourceResponsed(requestUri, new HttpError(e.Message));
                }
            }
        }

            
    }
}
