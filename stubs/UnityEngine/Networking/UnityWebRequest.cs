// Stand-in for UnityEngine.Networking.UnityWebRequest and its handlers (Unity engine): real HTTP through one HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    internal static class WebTransport
    {
        /// <summary>
        /// Every request times out after 60 seconds, whereas Unity's default timeout of 0 waits
        /// without limit.
        /// </summary>
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // URL_REWRITE: space separated "prefix=replacement" pairs; the first matching prefix wins.
        internal static string Rewrite(string url)
        {
            var rules = Environment.GetEnvironmentVariable("URL_REWRITE");
            if (string.IsNullOrWhiteSpace(rules) || url == null) return url;
            foreach (var rule in rules.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = rule.IndexOf('=');
                if (eq > 0 && url.StartsWith(rule.Substring(0, eq), StringComparison.Ordinal))
                    return rule.Substring(eq + 1) + url.Substring(eq);
            }
            return url;
        }

        internal class Reply { public long code; public byte[] body; public string error; public bool connectionFailed; }

        // Runs off the main thread; the caller gets the reply on the main thread through Engine.Post.
        internal static void Send(string method, string url, IDictionary<string, string> headers, byte[] body,
            CancellationToken token, Action<Reply> done)
        {
            Task.Run(async () =>
            {
                var reply = new Reply();
                try
                {
                    using var msg = new HttpRequestMessage(new HttpMethod(method), Rewrite(url));
                    if (body != null) msg.Content = new ByteArrayContent(body);
                    foreach (var h in headers)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        {
                            msg.Content ??= new ByteArrayContent(Array.Empty<byte>());
                            msg.Content.Headers.Remove(h.Key);
                            msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    using var res = await client.SendAsync(msg, token);
                    reply.code = (long)res.StatusCode;
                    reply.body = await res.Content.ReadAsByteArrayAsync(token);
                    if (reply.code >= 400) reply.error = $"HTTP/1.1 {reply.code} {res.ReasonPhrase}";
                }
                catch (Exception e)
                {
                    reply.connectionFailed = true;
                    reply.error = token.IsCancellationRequested ? "Request aborted" : "Cannot connect to destination host (" + e.Message + ")";
                }
                Engine.Post(() => done(reply));
            });
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        readonly string url, method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string url) =>
            new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            // Sending the same request again starts a second exchange here, while Unity throws
            // InvalidOperationException for a request already sent.
            WebTransport.Send(method, url, headers, uploadHandler?.data, cancel.Token, reply =>
            {
                error = reply.error;
                result = reply.connectionFailed ? Result.ConnectionError : reply.code >= 400 ? Result.ProtocolError : Result.Success;
                if (downloadHandler != null) downloadHandler.data = reply.body ?? Array.Empty<byte>();
                op.done = true;
            });
            return op;
        }

        public void Dispose() => cancel.Cancel();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal byte[] data;
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }
}
