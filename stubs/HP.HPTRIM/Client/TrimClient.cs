// Stand-in: Service API client library (see README). Its protocol, shared with stubs/CmServer: JSON bodies,
// the request type's name in the path; GET reads, POST updates, PUT sends a file with its request.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using HP.HPTRIM.ServiceModel;
using Newtonsoft.Json;

namespace HP.HPTRIM.Service.Client
{
    public class TrimClient : IDisposable
    {
        public static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        private readonly HttpClientHandler _handler = new HttpClientHandler();
        private readonly HttpClient        _client;
        private readonly string            _url;

        public TrimClient(string url)
        {
            _url    = url.TrimEnd('/') + "/";
            _client = new HttpClient(_handler);
        }

        public ICredentials Credentials
        {
            get { return _handler.Credentials; }
            set { _handler.Credentials = value; }
        }

        public bool AlwaysSendBasicAuthHeader { get; set; }

        public T Get<T>(string path)
        {
            return Read<T>(Send(HttpMethod.Get, path, null));
        }

        public T Get<T>(object request)
        {
            return Read<T>(Send(HttpMethod.Get, request.GetType().Name, request));
        }

        public T Post<T>(object request)
        {
            return Read<T>(Send(HttpMethod.Post, request.GetType().Name, request));
        }

        public T PostFileWithRequest<T>(FileInfo file, object request)
        {
            var upload = new { FileName = file.Name, File = File.ReadAllBytes(file.FullName), Request = request };
            return Read<T>(Send(HttpMethod.Put, request.GetType().Name, upload));
        }

        public string GetDocument(RecordDownload request, string destDir)
        {
            var response = Send(HttpMethod.Get, request.GetType().Name, request);
            var path     = Path.Combine(destDir, Path.GetFileName(response.Content.Headers.ContentDisposition.FileNameStar));
            File.WriteAllBytes(path, response.Content.ReadAsByteArrayAsync().Result);
            return path;
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        private HttpResponseMessage Send(HttpMethod method, string path, object body)
        {
            var message = new HttpRequestMessage(method, _url + path);
            if (body != null)
            {
                message.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");
            }

            var credential = Credentials as NetworkCredential;
            if (AlwaysSendBasicAuthHeader && credential != null)
            {
                var userAndPassword = Encoding.UTF8.GetBytes(string.Format("{0}:{1}", credential.UserName, credential.Password));
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(userAndPassword));
            }

            var response = _client.Send(message);
            if (!response.IsSuccessStatusCode)
            {
                throw new WebException(response.ReasonPhrase);
            }
            return response;
        }

        private static T Read<T>(HttpResponseMessage response)
        {
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result, JsonSettings);
        }
    }
}
