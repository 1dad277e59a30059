// Stand-in for UnityWebRequest (no Unity engine can be had here): real HTTP through HttpClient. The
// setting STANDIN_WEB_BASE (for example http://127.0.0.1:8150) sends a request for
// https://HOST/PATH to STANDIN_WEB_BASE/HOST/PATH, so fixed web addresses reach a server on this
// machine. The request runs when it is sent, and its operation is done when the coroutine resumes.
using System;
using System.Net.Http;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(www.downloadHandler.data))
                throw new InvalidOperationException("Failed to decode the downloaded texture");
            return texture;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Every request times out after ten seconds, unlike Unity, whose UnityWebRequest has no
        /// timeout unless one is set.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; }

        internal UnityWebRequest(string url, DownloadHandler handler)
        {
            this.url = url;
            downloadHandler = handler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandler());

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                using var response = client.GetAsync(Redirect(url)).GetAwaiter().GetResult();
                responseCode = (long)response.StatusCode;
                downloadHandler.data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        private static string Redirect(string address)
        {
            string webBase = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE");
            if (string.IsNullOrEmpty(webBase)) return address;
            var uri = new Uri(address);
            return webBase.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, new DownloadHandlerTexture());
    }
}
