// Stand-in for UnityEngine.Networking.UnityWebRequest: a real GET through HttpClient, finished off
// the main thread and awaited by a coroutine as in Unity.
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        /// <summary>
        /// Requests here time out after 30 seconds, unlike UnityWebRequest, whose default timeout
        /// of 0 sets no limit.
        /// </summary>
        private static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(30) };

        public string url { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new();

        public static UnityWebRequest Get(string uri) => new() { url = uri };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await client.GetAsync(url);
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e.InnerException?.Message ?? e.Message;
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// This does nothing here, whereas Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }
}
