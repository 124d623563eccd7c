// Stand-in for UnityEngine.WWW (Unity engine, legacy web access): real HTTP, yieldable until the reply arrives.
using System.Collections.Generic;
using System.Threading;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, System.IDisposable
    {
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        bool done;
        public string error { get; private set; }
        public override bool keepWaiting => !done;

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            WebTransport.Send(postData == null ? "GET" : "POST", url, headers ?? new Dictionary<string, string>(), postData,
                cts.Token, reply => { error = reply.error; done = true; });
        }

        // Aborts a request still in flight, as Unity's does.
        public void Dispose() => cts.Cancel();
    }
}
