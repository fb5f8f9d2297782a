// Stand-in for the Unity engine: UnityWebRequest (GET only, as the game uses it), on top of
// System.Net.Http.HttpClient. SendWebRequest starts the request in the background and returns an
// operation that a coroutine can yield on; it is done once the response (or failure) is in.

using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] Bytes;

        public byte[] data => Bytes;

        /// <summary>The body decoded as UTF-8 (null before anything arrived).</summary>
        public string text => Bytes == null ? null : Encoding.UTF8.GetString(Bytes);

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        CancellationTokenSource cancel;
        volatile bool done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }

        /// <summary>Seconds before the request is abandoned; 0 means no limit.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => done;

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = new CancellationTokenSource();
            if (timeout > 0)
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = cancel.Token;
            // Run finishes on a thread-pool thread, so result, responseCode, error and the
            // handler's bytes can change between any two reads, while Unity updates them on the
            // main thread between frames; done is set last, in the finally block.
            Task.Run(() => Run(op, token));
            return op;
        }

        async Task Run(UnityWebRequestAsyncOperation op, CancellationToken token)
        {
            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method), url))
                using (var resp = await client.SendAsync(req, token).ConfigureAwait(false))
                {
                    responseCode = (long)resp.StatusCode;
                    var body = await resp.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    if (downloadHandler != null)
                        downloadHandler.Bytes = body;
                    if (resp.IsSuccessStatusCode)
                    {
                        result = Result.Success;
                    }
                    else
                    {
                        result = Result.ProtocolError;
                        error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                // Dispose on a request that has a timeout cancels the same token, so an abort also
                // lands here and reports Request timeout, whereas Unity reports an abort as
                // Request aborted.
                error = timeout > 0 ? "Request timeout" : "Request aborted";
            }
            catch (Exception e)
            {
                // Bad URLs, refused connections and DNS failures all count as connection errors.
                result = Result.ConnectionError;
                error = e.Message;
            }
            finally
            {
                done = true;
                op.MarkDone();
            }
        }

        public void Dispose()
        {
            cancel?.Cancel();
            cancel?.Dispose();
            cancel = null;
            downloadHandler?.Dispose();
        }
    }
}
