// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers): not Unity itself. It makes the real
// HTTP request through HttpClient and reports it as the scripts read it.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        internal static int inFlight;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private readonly string url;
        private readonly string method;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest PostWwwForm(string uri, string form)
        {
            UnityWebRequest request = new UnityWebRequest(uri, "POST") { uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form)), downloadHandler = new DownloadHandlerBuffer() };
            request.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            return request;
        }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// Runs the request on a thread-pool task and counts it in inFlight until it ends. Unity
        /// drives the request from the engine and requires this call on the main thread.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            UnityWebRequestAsyncOperation operation = new UnityWebRequestAsyncOperation();
            Interlocked.Increment(ref inFlight);
            Task.Run(async () =>
            {
                await Send();
                operation.done = true;
                Interlocked.Decrement(ref inFlight);
            });
            return operation;
        }

        private async Task Send()
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (certificateHandler != null)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => certificateHandler.Validate(certificate.GetRawCertData());
            }
            using HttpClient client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan };
            using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null)
            {
                request.Content = new ByteArrayContent(uploadHandler.data);
            }
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            try
            {
                using HttpResponseMessage response = await client.SendAsync(request);
                responseCode = (long)response.StatusCode;
                if (downloadHandler != null)
                {
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                }
                result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
                error = responseCode >= 400 ? $"HTTP/1.1 {responseCode} {response.ReasonPhrase}" : null;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
            }
        }

        /// <summary>
        /// Does nothing here; Unity's Dispose frees the request's native resources and its
        /// handlers.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        internal byte[] data = new byte[0];

        public string text => Encoding.UTF8.GetString(data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class CertificateHandler
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;

        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);
    }
}
