using LitJson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace repoInterface
{
    /// <summary>
    /// The HTTP layer of RepoController. Each request goes through HttpWebRequest off the caller's thread, carries
    /// the plug-in's User-Agent and the cookies of one store kept for the client's life, and calls its callback
    /// once, with the answer or the error. Custom tickets and anything holding their object dictionaries are read
    /// and written with Newtonsoft.Json; the older types with LitJson, as RepoController reads them.
    /// </summary>
    public class HttpClient
    {
        private readonly string userAgent;
        private readonly CookieContainer cookies = new CookieContainer();

        public HttpClient(string userAgent)
        {
            this.userAgent = userAgent;
        }

        public Dictionary<string, Cookie> GetCookiesList(string host)
        {
            var list = new Dictionary<string, Cookie>();
            foreach (Cookie cookie in cookies.GetCookies(new Uri("https://" + host)))
            {
                list[cookie.Name] = cookie;
            }
            return list;
        }

        public void Login(ConnectionParameters connParam, Action<RepoWebClientException> callback)
        {
            var credentials = new Dictionary<string, string> { { "user", connParam.user }, { "password", connParam.password } };
            HttpPost(connParam.apiAddress + "/v5/login", credentials, (object answer, RepoWebClientException ex) => callback(ex), returnRaw: true);
        }

        public void Logout(ConnectionParameters connParam, Action<RepoWebClientException> callback)
        {
            Send("POST", connParam.apiAddress + "/v5/logout", null, null, (answer, ex) => callback(ex));
        }

        public void HttpGetJson<T>(string uri, Action<T, RepoWebClientException> callback)
        {
            Send("GET", uri, null, null, Json(false, callback));
        }

        public void HttpGetRaw(string uri, Action<string, RepoWebClientException> callback)
        {
            Send("GET", uri, null, null, (answer, ex) => callback(answer == null ? null : Encoding.UTF8.GetString(answer), ex));
        }

        public void HttpGetStream(string uri, Action<Stream, RepoWebClientException> callback)
        {
            Send("GET", uri, null, null, (answer, ex) => callback(answer == null ? null : new MemoryStream(answer), ex));
        }

        /// <summary>
        /// returnRaw sends the body and reads the answer with Newtonsoft.Json, for custom tickets; else LitJson.
        /// </summary>
        public void HttpPost<T, U>(string uri, T body, Action<U, RepoWebClientException> callback, bool returnRaw = false)
        {
            string json = returnRaw ? JsonConvert.SerializeObject(body) : JsonMapper.ToJson(body);
            Send("POST", uri, "application/json", Encoding.UTF8.GetBytes(json), Json(returnRaw, callback));
        }

        public void HttpPatch<T>(string uri, string json, Action<T, RepoWebClientException> callback)
        {
            Send("PATCH", uri, "application/json", Encoding.UTF8.GetBytes(json), Json(true, callback));
        }

        /// <summary>
        /// A string body is sent as it is, so "" sends none.
        /// </summary>
        public void HttpDelete<T, U>(string uri, T body, Action<U, RepoWebClientException> callback)
        {
            string json = body as string ?? JsonConvert.SerializeObject(body);
            Send("DELETE", uri, "application/json", Encoding.UTF8.GetBytes(json), Json(true, callback));
        }

        /// <summary>
        /// Sends each field and then the file, as the form field "file", in one multipart/form-data body.
        /// </summary>
        public void SendMultipartFile<T>(string uri, Dictionary<string, string> fields, string filePath, Action<T, RepoWebClientException> callback)
        {
            string boundary = "----" + Guid.NewGuid().ToString("N");
            var head = new StringBuilder();
            foreach (var field in fields)
            {
                head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, field.Key, field.Value);
            }
            head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n",
                boundary, Path.GetFileName(filePath));
            byte[] body;
            try
            {
                body = Encoding.UTF8.GetBytes(head.ToString()).Concat(File.ReadAllBytes(filePath))
                    .Concat(Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n")).ToArray();
            }
            catch (Exception e)
            {
                callback(default(T), new RepoWebClientException(e.Message));
                return;
            }
            Send("POST", uri, "multipart/form-data; boundary=" + boundary, body, Json(true, callback));
        }

        /// <summary>
        /// Reads the answer as JSON of type T; an empty answer gives default(T) and a parse failure reaches the
        /// callback as the error.
        /// </summary>
        private static Action<byte[], RepoWebClientException> Json<T>(bool newtonsoft, Action<T, RepoWebClientException> callback)
        {
            return (answer, ex) =>
            {
                T result = default(T);
                if (ex == null && answer.Length > 0)
                {
                    try
                    {
                        string text = Encoding.UTF8.GetString(answer);
                        result = newtonsoft ? JsonConvert.DeserializeObject<T>(text) : JsonMapper.ToObject<T>(text);
                    }
                    catch (Exception e)
                    {
                        ex = new RepoWebClientException(e.Message);
                    }
                }
                callback(result, ex);
            };
        }

        /// <summary>
        /// A failed request with a response reaches the callback as that response's error, one without as its
        /// message.
        /// </summary>
        private void Send(string method, string uri, string contentType, byte[] body, Action<byte[], RepoWebClientException> callback)
        {
            Task.Run(() =>
            {
                byte[] answer = null;
                RepoWebClientException error = null;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Method = method;
                    request.UserAgent = userAgent;
                    request.CookieContainer = cookies;
                    if (body != null)
                    {
                        request.ContentType = contentType;
                        using (var stream = request.GetRequestStream())
                        {
                            stream.Write(body, 0, body.Length);
                        }
                    }
                    using (var response = request.GetResponse())
                    using (var buffer = new MemoryStream())
                    {
                        response.GetResponseStream().CopyTo(buffer);
                        answer = buffer.ToArray();
                    }
                }
                catch (WebException e) when (e.Response is HttpWebResponse response)
                {
                    error = new RepoWebClientException(response);
                }
                catch (Exception e)
                {
                    error = new RepoWebClientException(e.Message);
                }
                callback(answer, error);
            });
        }
    }
}
