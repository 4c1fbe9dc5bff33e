// Plain stand-in for the Unity engine: web requests done with System.Net.Http in the background.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] payload;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            payload = data;
        }
    }

    public class DownloadHandler
    {
        internal volatile byte[] received;

        public string text => received == null ? "" : Encoding.UTF8.GetString(received);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's enum also has DataProcessingError, which is left out here, so a request in this
        /// stub ends in Success, ConnectionError or ProtocolError.
        /// </summary>
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false });

        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation operation;
        volatile bool aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>
        /// This attaches a DownloadHandlerBuffer, so downloadHandler.text reads the response body.
        /// Unity's Delete attaches no download handler.
        /// </summary>
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; }
        public string method { get; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        // Starts the request in the background; the operation is done when it has finished.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent.");
            }
            operation = new UnityWebRequestAsyncOperation();
            result = Result.InProgress;
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null && uploadHandler.payload != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.payload);
            }
            foreach (var h in headers)
            {
                bool onContent = string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase);
                if (onContent)
                {
                    message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                else if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            DownloadHandler download = downloadHandler;
            UnityWebRequestAsyncOperation op = operation;
            Task.Run(async () =>
            {
                try
                {
                    using (HttpResponseMessage response = await client.SendAsync(message, cancel.Token))
                    {
                        byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                        int status = (int)response.StatusCode;
                        responseCode = status;
                        if (download != null)
                        {
                            download.received = body;
                        }
                        if (status >= 200 && status < 300)
                        {
                            result = Result.Success;
                        }
                        else
                        {
                            result = Result.ProtocolError;
                            error = "HTTP/1.1 " + status + " " + response.ReasonPhrase;
                        }
                    }
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = aborted ? "Request aborted" : "Cannot connect to destination host (" + e.Message + ")";
                }
                finally
                {
                    message.Dispose();
                    op.isDone = true;
                }
            });
            return operation;
        }

        public void Abort()
        {
            if (operation != null && !operation.isDone)
            {
                aborted = true;
                cancel.Cancel();
            }
        }

        public void Dispose() => Abort();
    }
}
