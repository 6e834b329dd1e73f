/*
 * Stand-in for the game engine's web requests, written for this project. A request really goes
 * out over HTTP on a background task and its operation is done when the answer arrives, so a
 * coroutine can wait on it. The static Redirect method sends requests for a host name to another
 * base address instead, such as a test server on this machine.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly Dictionary<string, string> _redirects = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public bool isDone => result != Result.InProgress;

        /// <summary>Stand-in only: requests to this host go to toBaseUrl (e.g. http://127.0.0.1:8080) plus the path.</summary>
        public static void Redirect(string host, string toBaseUrl) => _redirects[host] = toBaseUrl.TrimEnd('/');

        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { webRequest = this, task = Task.Run(Send) };

        async Task Send()
        {
            try
            {
                var uri = new Uri(url);
                string target = _redirects.TryGetValue(uri.Host, out string to) ? to + uri.PathAndQuery : url;
                using var cts = new CancellationTokenSource();
                if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var msg = new HttpRequestMessage(new HttpMethod(method), target);
                foreach (var h in _headers) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using HttpResponseMessage resp = await _http.SendAsync(msg, cts.Token);
                byte[] body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                responseCode = (long)resp.StatusCode;
                downloadHandler.data = body;
                downloadHandler.text = Encoding.UTF8.GetString(body);
                if (responseCode >= 400)
                {
                    error = $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}";
                    result = Result.ProtocolError;
                }
                else result = Result.Success;
            }
            catch (OperationCanceledException) { error = "Request timeout"; result = Result.ConnectionError; }
            catch (Exception e) { error = "Cannot connect to destination host: " + e.Message; result = Result.ConnectionError; }
        }

        public void Dispose() { }
    }
}
