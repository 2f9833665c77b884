// Stand-in for the Unity engine (UnityEngine.Networking): UnityWebRequest with upload/download handlers, real HTTP through one HttpClient (the request runs on the thread pool; the main loop observes completion); only the members the client calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        public string contentType { get; set; } = "application/octet-stream";
        /// <summary>
        /// Dispose does nothing in this stub, unlike Unity, where disposing an upload handler frees
        /// its native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public partial class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public byte[] data => received;
        public string text => received == null ? "" : Encoding.UTF8.GetString(received);
        public void Dispose() { }
    }

    public sealed partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal override void Poll() => webRequest.Observe();
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false, PooledConnectionLifetime = TimeSpan.FromMinutes(2) })
        { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource cts;
        Task<Outcome> task;
        UnityWebRequestAsyncOperation op;
        bool finished;

        sealed partial class Outcome { public long code; public byte[] body; public Result result; public string error; }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => finished;   // set by the player loop, as Unity sets it between frames

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            op = new UnityWebRequestAsyncOperation { webRequest = this };
            cts = new CancellationTokenSource();
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            // Everything the worker needs is copied here; it touches no engine state.
            string u = url, m = method, ctype = null;
            var hs = new List<KeyValuePair<string, string>>(headers);
            byte[] body = uploadHandler?.payload;
            if (uploadHandler != null) ctype = uploadHandler.contentType;
            bool wantBody = downloadHandler != null;
            var token = cts.Token;
            int secs = timeout;
            task = Task.Run(() => Run(u, m, hs, body, ctype, wantBody, token, secs));
            op.Track();
            return op;
        }

        static async Task<Outcome> Run(string url, string method, List<KeyValuePair<string, string>> hs, byte[] body, string ctype, bool wantBody, CancellationToken token, int secs)
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (body != null)
                {
                    msg.Content = new ByteArrayContent(body);
                    if (ctype != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", ctype);
                }
                foreach (var h in hs)
                {
                    if (h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        msg.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        msg.Content.Headers.Remove(h.Key);
                        msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false);
                var bytes = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                var o = new Outcome { code = (long)resp.StatusCode, body = wantBody ? bytes : null, result = Result.Success };
                if ((int)resp.StatusCode >= 400)
                {
                    o.result = Result.ProtocolError;
                    o.error = "HTTP/" + resp.Version.ToString(2) + " " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                }
                return o;
            }
            catch (OperationCanceledException)
            {
                return new Outcome { result = Result.ConnectionError, error = "Request timeout" };
            }
            catch (HttpRequestException e)
            {
                var se = e.InnerException as SocketException;
                string err = se != null && (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.NoData)
                    ? "Cannot resolve destination host" : "Cannot connect to destination host";
                return new Outcome { result = Result.ConnectionError, error = err };
            }
            catch (Exception e)
            {
                return new Outcome { result = Result.ConnectionError, error = e.Message };
            }
        }

        // Main thread: takes the outcome of the finished background request.
        internal void Observe()
        {
            if (finished || task == null || !task.IsCompleted) return;
            var o = task.Result;
            Finish(o.result, o.error, o.code, o.body);
        }

        void Finish(Result r, string err, long code, byte[] body)
        {
            if (finished) return;
            finished = true;
            result = r;
            error = err;
            responseCode = code;
            if (downloadHandler != null) downloadHandler.received = body ?? Array.Empty<byte>();
            op?.Complete();
        }

        public void Abort()
        {
            if (finished || task == null) return;
            cts.Cancel();
            Finish(Result.ConnectionError, "Request aborted", 0, null);
        }

        public void Dispose()
        {
            // Only a running request is cancelled; the upload and download handlers are left
            // undisposed, unlike Unity, whose Dispose also disposes both handlers by default.
            if (!finished && task != null) cts.Cancel();
        }
    }
}
