// Stand-in for UnityEngine.WWW (Unity engine, legacy web access): real HTTP, yieldable until the reply arrives.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        public string url { get; }
        public bool isDone { get; private set; }
        public string error { get; private set; }
        public byte[] bytes { get; private set; }
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public override bool keepWaiting => !isDone;

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            WebTransport.Send(postData == null ? "GET" : "POST", url, headers ?? new Dictionary<string, string>(), postData,
                cancel.Token, reply =>
                {
                    bytes = reply.body ?? Array.Empty<byte>();
                    error = reply.error?.Replace("HTTP/1.1 ", "");
                    isDone = true;
                });
        }

        public void Dispose() => cancel.Cancel();
    }
}
