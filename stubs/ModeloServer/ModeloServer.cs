// Stand-in for the vendor's model service, which can't be had here: the update-info document, the
// single-file upload protocol (upload session, signed PUT, completion), the GraphQL mutations of
// the multi-file upload, and the plugin download. It answers only what the add-in calls and keeps
// what it receives in a folder.
//
//   mono build/ModeloServer.exe --port P --store DIR --token T [--token T2] --version V --plugin FILE
//
// It listens on 127.0.0.1 only and answers proxy-form requests too, so http_proxy=http://127.0.0.1:P
// routes the add-in's fixed http addresses to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModeloServer
{
    // One place a signed PUT may store a file: a single-file session or one file of a model.
    class Slot
    {
        public string FilePath;
        public bool Stored;
        public long Size;
    }

    // A single-file upload session (tokenAccessUrl, signed PUT, tokenUploadSuccessUrl).
    class Session
    {
        public string FileId, Token, OriginalName, Status, CreatedOn;
        public Slot Slot;
    }

    // A multi-file upload (GraphQL uploadModel, one signed PUT per file, uploadModelSuccess).
    class Model
    {
        public string Id, Token, FolderId, Name, Status, Dir;
        public List<string> FileNames = new List<string>();
        public List<Slot> Slots = new List<Slot>();
    }

    class HttpError : Exception
    {
        public int Code;
        public HttpError(int code, string message) : base(message) { Code = code; }
    }

    class Program
    {
        const long MaxFileSize = 100L * 1024 * 1024; // "above 100 MB" is refused with 403

        static int port;
        static string store, version, pluginFile, baseUrl;
        static readonly HashSet<string> tokens = new HashSet<string>();
        static readonly object sync = new object();
        static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        static readonly Dictionary<string, Model> models = new Dictionary<string, Model>();
        static readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();
        static int nextModelId = 1;

        static int Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--store": store = Path.GetFullPath(args[i + 1]); break;
                    case "--token": tokens.Add(args[i + 1]); break;
                    case "--version": version = args[i + 1]; break;
                    case "--plugin": pluginFile = Path.GetFullPath(args[i + 1]); break;
                    default: return Usage("unknown option " + args[i]);
                }
            }
            if (args.Length % 2 != 0 || port <= 0 || store == null || tokens.Count == 0 || version == null || pluginFile == null)
                return Usage(null);
            if (!File.Exists(pluginFile))
                return Usage("no plugin file " + pluginFile);
            Directory.CreateDirectory(store);
            baseUrl = "http://127.0.0.1:" + port + "/";

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("can't listen on " + baseUrl + ": " + e.Message);
                return 1;
            }
            AcceptAnyHost(listener);
            Console.WriteLine("listening on " + baseUrl);
            Console.Out.Flush();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        // Proxy-form requests (GET http://plugin.exporter.example/info/revit.json) carry the proxied
        // host, and Mono's HttpListener hands a request only to a prefix of that host or to a
        // wildcard one; but a wildcard prefix ("http://*:P/") makes Mono bind 0.0.0.0 (and next to
        // the 127.0.0.1 prefix the second bind fails). So the wildcard prefix is put on the
        // 127.0.0.1 socket's own prefix list (Mono's internal EndPointListener.AddPrefix, as
        // HttpListener.Prefixes.Add does): any host is answered, and only on loopback.
        static void AcceptAnyHost(HttpListener listener)
        {
            try
            {
                Assembly system = typeof(HttpListener).Assembly;
                const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                var byAddress = (Hashtable)system.GetType("System.Net.EndPointManager").GetField("ip_to_endpoints", any).GetValue(null);
                object endPoint = ((Hashtable)byAddress[IPAddress.Loopback])[port];
                object prefix = Activator.CreateInstance(system.GetType("System.Net.ListenerPrefix"), any, null,
                    new object[] { "http://*:" + port + "/" }, null);
                endPoint.GetType().GetMethod("AddPrefix", any).Invoke(endPoint, new object[] { prefix, listener });
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("warning: proxy-form requests will be refused (this is not Mono's HttpListener): " + e.Message);
            }
        }

        static int Usage(string error)
        {
            if (error != null) Console.Error.WriteLine(error);
            Console.Error.WriteLine("usage: ModeloServer.exe --port P --store DIR --token T [--token T2] --version V --plugin FILE");
            return 2;
        }

        static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string method = request.HttpMethod;
            string path = request.Url.AbsolutePath;
            try
            {
                if (method == "GET" && path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    SendJson(response, 200, InfoDocument());
                else if (method == "GET" && path == "/plugin/" + Path.GetFileName(pluginFile))
                    SendFile(response, pluginFile);
                else if (method == "POST" && path == "/api/upload/session")
                    SendJson(response, 200, CreateSession(ReadJson(request)));
                else if (method == "PUT" && path.StartsWith("/upload/"))
                    StoreUpload(request, path.Substring("/upload/".Length), response);
                else if (method == "POST" && path == "/api/upload/success")
                    SendJson(response, 200, CompleteSession(ReadJson(request)));
                else if (method == "POST" && path == "/graphql")
                    SendJson(response, 200, GraphQL(request.Headers["x-access-token"], ReadJson(request)));
                else
                    throw new HttpError(404, "No such resource: " + method + " " + path);
            }
            catch (HttpError e)
            {
                SendError(response, e.Code, e.Message, path == "/graphql");
            }
            catch (Exception e)
            {
                SendError(response, 400, e.Message, path == "/graphql");
            }
        }

        // ---- update-info document ----

        static JObject InfoDocument()
        {
            // All values are strings: the add-in reads it as Dictionary<string,string>.
            return new JObject
            {
                ["version"] = version,
                ["plugin"] = baseUrl + "plugin/" + Path.GetFileName(pluginFile),
                ["tokenAccessUrl"] = baseUrl + "api/upload/session",
                ["tokenUploadSuccessUrl"] = baseUrl + "api/upload/success",
            };
        }

        // ---- single-file upload ----

        static JObject CreateSession(JObject body)
        {
            string fileName = (string)body["fileName"];
            string token = (string)body["uploadToken"];
            long fileSize;
            if (token == null || !tokens.Contains(token))
                throw new HttpError(404, "Unknown upload token.");
            if (string.IsNullOrEmpty(fileName) || !long.TryParse((string)body["fileSize"], out fileSize) || fileSize < 0)
                throw new HttpError(400, "fileName and fileSize are required.");
            if (fileSize > MaxFileSize)
                throw new HttpError(403, "The file is above 100 MB.");

            var session = new Session
            {
                FileId = Guid.NewGuid().ToString("N"),
                Token = token,
                OriginalName = fileName,
                Status = "pending",
                CreatedOn = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                Slot = new Slot { FilePath = Path.Combine(store, SafeName(fileName)) },
            };
            string slotId = Guid.NewGuid().ToString("N");
            lock (sync)
            {
                sessions[session.FileId] = session;
                slots[slotId] = session.Slot;
            }
            return new JObject
            {
                ["fileId"] = session.FileId,
                ["originalName"] = session.OriginalName,
                ["status"] = session.Status,
                ["signedUrl"] = baseUrl + "upload/" + slotId,
                ["createdOn"] = session.CreatedOn,
                ["path"] = session.Slot.FilePath,
            };
        }

        static JObject CompleteSession(JObject body)
        {
            string fileId = (string)body["fileId"];
            string token = (string)body["uploadToken"];
            Session session;
            lock (sync)
            {
                if (fileId == null || !sessions.TryGetValue(fileId, out session) || session.Token != token)
                    throw new HttpError(404, "Unknown file id.");
                if (!session.Slot.Stored)
                    throw new HttpError(409, "Nothing was uploaded for this file id.");
                if ((string)body["fileSpace"] != session.Slot.Size.ToString())
                    throw new HttpError(409, "fileSpace " + (string)body["fileSpace"] + " does not match the "
                        + session.Slot.Size + " bytes stored.");
                session.Status = "completed";
            }
            Console.WriteLine("upload complete: " + session.Slot.FilePath + " (" + session.Slot.Size + " bytes)");
            Console.Out.Flush();
            return new JObject
            {
                ["fileId"] = session.FileId,
                ["originalName"] = session.OriginalName,
                ["status"] = session.Status,
                ["createdOn"] = session.CreatedOn,
                ["path"] = session.Slot.FilePath,
                ["fileSpace"] = session.Slot.Size.ToString(),
            };
        }

        // ---- signed PUT (both kinds of upload) ----

        static void StoreUpload(HttpListenerRequest request, string slotId, HttpListenerResponse response)
        {
            Slot slot;
            lock (sync)
            {
                if (!slots.TryGetValue(slotId, out slot))
                    throw new HttpError(403, "The signed URL is not valid.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(slot.FilePath));
            long size;
            using (var file = new FileStream(slot.FilePath, FileMode.Create, FileAccess.Write))
            {
                request.InputStream.CopyTo(file);
                size = file.Length;
            }
            lock (sync)
            {
                slot.Stored = true;
                slot.Size = size;
            }
            response.StatusCode = 200;
            response.ContentLength64 = 0;
            response.Close();
        }

        // ---- GraphQL (multi-file upload) ----

        static JObject GraphQL(string token, JObject body)
        {
            if (token == null || !tokens.Contains(token))
                throw new HttpError(404, "Unknown access token.");
            // Only the query text is read from the body. A GraphQL server following the spec also
            // takes the body's "variables" and "operationName", which this stub ignores.
            string query = (string)body["query"] ?? "";

            Dictionary<string, object> arguments;
            if ((arguments = MutationArguments(query, "uploadModel")) != null)
                return Data("uploadModel", UploadModel(token, arguments));
            if ((arguments = MutationArguments(query, "uploadModelSuccess")) != null)
                return Data("uploadModelSuccess", UploadModelSuccess(token, arguments));
            throw new HttpError(400, "Only the mutations uploadModel and uploadModelSuccess are served.");
        }

        static JObject Data(string field, JObject value)
        {
            // The whole value object is returned whatever fields the query's selection set names.
            // A GraphQL server following the spec returns only the selected fields.
            return new JObject { ["data"] = new JObject { [field] = value } };
        }

        static JObject UploadModel(string token, Dictionary<string, object> arguments)
        {
            string folderId = arguments.ContainsKey("folderId") ? arguments["folderId"] as string : null;
            string name = arguments.ContainsKey("name") ? arguments["name"] as string : null;
            var fileNames = arguments.ContainsKey("filenames") ? arguments["filenames"] as List<string> : null;
            if (string.IsNullOrEmpty(folderId) || string.IsNullOrEmpty(name) || fileNames == null || fileNames.Count == 0)
                throw new HttpError(400, "uploadModel needs folderId, name and filenames.");

            var model = new Model { Token = token, FolderId = folderId, Name = name, Status = "uploading" };
            var urls = new JArray();
            lock (sync)
            {
                model.Id = (nextModelId++).ToString();
                model.Dir = Path.Combine(store, SafeName(name));
                foreach (string fileName in fileNames)
                {
                    var slot = new Slot { FilePath = Path.Combine(model.Dir, SafeName(fileName)) };
                    string slotId = Guid.NewGuid().ToString("N");
                    slots[slotId] = slot;
                    model.FileNames.Add(fileName);
                    model.Slots.Add(slot);
                    urls.Add(new JObject { ["filename"] = fileName, ["url"] = baseUrl + "upload/" + slotId });
                }
                models[model.Id] = model;
            }
            return new JObject { ["id"] = model.Id, ["uploadUrls"] = urls };
        }

        static JObject UploadModelSuccess(string token, Dictionary<string, object> arguments)
        {
            string id = arguments.ContainsKey("id") ? arguments["id"] as string : null;
            Model model;
            long total;
            lock (sync)
            {
                if (id == null || !models.TryGetValue(id, out model) || model.Token != token)
                    throw new HttpError(404, "Unknown model id.");
                var missing = model.FileNames.Where((f, i) => !model.Slots[i].Stored).ToList();
                if (missing.Count > 0)
                    throw new HttpError(409, "Not uploaded yet: " + string.Join(", ", missing));
                model.Status = "completed";
                total = model.Slots.Sum(s => s.Size);
            }
            Console.WriteLine("upload complete: " + model.Dir + Path.DirectorySeparatorChar + " (" + model.Slots.Count
                + " files, " + total + " bytes): " + string.Join(", ", model.Slots.Select(s => Path.GetFileName(s.FilePath))));
            Console.Out.Flush();
            return new JObject { ["id"] = model.Id, ["name"] = model.Name, ["status"] = model.Status };
        }

        // Finds `name(` in the query and reads its arguments: `arg: value, ...` where a value is a
        // string literal, a bare literal (number, enum, true/false), or a list of these: the add-in
        // writes its arguments into the query. Returns null when the query has no such field.
        static Dictionary<string, object> MutationArguments(string query, string name)
        {
            Match m = Regex.Match(query, @"\b" + name + @"\s*\(");
            if (!m.Success) return null;
            int pos = m.Index + m.Length;
            var result = new Dictionary<string, object>();
            while (true)
            {
                SkipSpace(query, ref pos);
                if (pos >= query.Length) throw new HttpError(400, "Unterminated arguments of " + name + ".");
                if (query[pos] == ')') return result;
                Match arg = Regex.Match(query.Substring(pos), @"^([_A-Za-z][_0-9A-Za-z]*)\s*:");
                if (!arg.Success) throw new HttpError(400, "Syntax error in the arguments of " + name + ".");
                pos += arg.Length;
                result[arg.Groups[1].Value] = ReadValue(query, ref pos);
            }
        }

        static object ReadValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw new HttpError(400, "Missing value.");
            char c = s[pos];
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (pos++; pos < s.Length && s[pos] != '"'; pos++)
                {
                    if (s[pos] == '\\' && pos + 1 < s.Length)
                    {
                        char e = s[++pos];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u': sb.Append((char)Convert.ToInt32(s.Substring(pos + 1, 4), 16)); pos += 4; break;
                            default: sb.Append(e); break; // \" \\ \/
                        }
                    }
                    else sb.Append(s[pos]);
                }
                if (pos >= s.Length) throw new HttpError(400, "Unterminated string.");
                pos++;
                return sb.ToString();
            }
            if (c == '[')
            {
                var list = new List<string>();
                pos++;
                while (true)
                {
                    SkipSpace(s, ref pos);
                    if (pos >= s.Length) throw new HttpError(400, "Unterminated list.");
                    if (s[pos] == ']') { pos++; return list; }
                    // A nested list item comes back from ReadValue as a List<string>, so the cast
                    // to string turns it into null here. GraphQL would keep it as a list.
                    list.Add(ReadValue(s, ref pos) as string);
                }
            }
            // Only letters, digits, '_', '-' and '.' are accepted in a bare value. A variable
            // reference such as $name, or an input object in braces, is refused with the syntax
            // error below, though GraphQL accepts both as argument values.
            int start = pos;
            while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '_' || s[pos] == '-' || s[pos] == '.'))
                pos++;
            if (pos == start) throw new HttpError(400, "Syntax error at '" + c + "'.");
            string bare = s.Substring(start, pos - start);
            return bare == "null" ? null : bare;
        }

        // Whitespace and commas are insignificant in GraphQL.
        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && (char.IsWhiteSpace(s[pos]) || s[pos] == ','))
                pos++;
        }

        // ---- helpers ----

        // A name as a file name inside the store: no directories, no characters a file system refuses.
        static string SafeName(string name)
        {
            string safe = new string(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == '\\' ? '_' : ch).ToArray()).Trim();
            if (safe == "" || safe == "." || safe == "..") safe = "_";
            return safe;
        }

        static JObject ReadJson(HttpListenerRequest request)
        {
            string text;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            try
            {
                return JObject.Parse(text);
            }
            catch (JsonException e)
            {
                throw new HttpError(400, "The body is not a JSON object: " + e.Message);
            }
        }

        static void SendJson(HttpListenerResponse response, int code, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            response.StatusCode = code;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static void SendError(HttpListenerResponse response, int code, string message, bool graphql)
        {
            JToken body = graphql
                ? new JObject { ["errors"] = new JArray { new JObject { ["message"] = message } } }
                : new JObject { ["message"] = message };
            try { SendJson(response, code, body); } catch (Exception) { }
        }

        static void SendFile(HttpListenerResponse response, string file)
        {
            using (var stream = File.OpenRead(file))
            {
                response.StatusCode = 200;
                response.ContentType = "application/octet-stream";
                response.ContentLength64 = stream.Length;
                stream.CopyTo(response.OutputStream);
            }
            response.Close();
        }
    }
}
