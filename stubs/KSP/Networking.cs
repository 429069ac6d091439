// Stand-in for the game (KSP / Unity): UnityWebRequest over System.Net.Http, with Unity's way of reporting results. Plain state, no physics or rendering.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Runs each request as a thread-pool task over one shared HttpClient and copies the outcome
    /// into Unity-style fields, setting done last so pollers read finished results. Unlike Unity,
    /// these fields change off the main thread.
    /// </summary>
    public class UploadHandler : IDisposable
    {
        public byte[] data;
        public string contentType = "application/octet-stream";
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text { get { return data == null ? "" : Encoding.UTF8.GetString(data); } }
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone { get { return webRequest.isDone; } }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false })
        { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public string method;
        public int timeout;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public long responseCode { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        volatile bool done, aborted;
        public bool isDone { get { return done; } }

        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource cancel;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            CancellationToken token = cancel.Token;
            Task.Run(() => Run(token));
            return new UnityWebRequestAsyncOperation { webRequest = this };
        }

        async Task Run(CancellationToken token)
        {
            try
            {
                HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null && uploadHandler.data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (KeyValuePair<string, string> h in headers)
                {
                    if (msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) continue;
                    if (msg.Content == null) continue;
                    msg.Content.Headers.Remove(h.Key);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using (HttpResponseMessage resp = await client.SendAsync(msg, token))
                {
                    byte[] body = await resp.Content.ReadAsByteArrayAsync(token);
                    if (downloadHandler != null) downloadHandler.data = body;
                    int code = (int)resp.StatusCode;
                    responseCode = code;
                    if (code < 200 || code > 299)
                    {
                        isHttpError = true;
                        // Unity's wording: HTTP/1.1 and the standard reason phrase, whatever the server sent.
                        string reason = new HttpResponseMessage(resp.StatusCode).ReasonPhrase ?? resp.ReasonPhrase;
                        error = "HTTP/1.1 " + code + " " + reason;
                    }
                }
            }
            catch (Exception e)
            {
                responseCode = 0;
                isNetworkError = true;
                SocketException se = FindSocketError(e);
                if (e is OperationCanceledException) error = aborted ? "Request aborted" : "Request timeout";
                else if (se != null && se.SocketErrorCode == SocketError.HostNotFound) error = "Cannot resolve destination host";
                else if (e is HttpRequestException) error = "Cannot connect to destination host";
                else error = "Unknown Error";
            }
            done = true;
        }

        static SocketException FindSocketError(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is SocketException) return (SocketException)e;
            return null;
        }

        public void Abort()
        {
            if (cancel != null && !done) { aborted = true; cancel.Cancel(); }
        }

        /// <summary>
        /// Only aborts a running request and leaves the upload and download handlers undisposed,
        /// while Unity disposes them by default.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }
    }
}
