/*
 * Uploads exported model files to the Modelo service over HTTP, using endpoints that the
 * constructor fetches as JSON from a plugin-info URL. The single-file Upload posts the token and
 * file size to tokenAccessUri to get a signed URL, PUTs the file there, and then posts the file id
 * to tokenUploadSuccessUri. The multi-file Upload first points tokenAccessUri at a GraphQL
 * endpoint and splits the token into a token and a folder id. It then runs an uploadModel
 * mutation, PUTs each file to its returned URL, and finishes with an uploadModelSuccess mutation.
 * Both flows raise ReportProgress while bytes are sent. Each step throws on failure, which stops
 * the sequence.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ExporterModelo
{
    public class ModeloApiClient
    {
        /// <summary>
        /// The version and plugin fields are filled once from the server's plugin-info document and
        /// cannot change afterwards.
        /// </summary>
        public readonly string pluginVersion;
        public readonly string pluginURL;
        readonly string pluginInfoUri;
        /// <summary>
        /// This field is not readonly because the multi-file Upload overwrites it. From then on,
        /// every later call on the same instance also posts to the GraphQL endpoint.
        /// </summary>
        string tokenAccessUri;
        readonly string tokenUploadSuccessUri;
        /// <summary>
        /// Raised from the chunked PUT loop. Within one Upload call the percentage spans the
        /// combined size of all its files.
        /// </summary>
        public EventHandler<ProgressArgs> ReportProgress;

        /// <summary>
        /// Logging through mxLogger happens only when this is true. Otherwise failures surface only
        /// as the thrown exceptions.
        /// </summary>
        bool isDebug;

        /// <summary>
        /// The constructor blocks on a network round trip. Any failure is rethrown as an
        /// InvalidOperationException with a fixed firewall message, and the original exception is
        /// only logged. Such failures include no connection, a body that is not a flat string
        /// dictionary, and a missing key.
        /// </summary>
        public ModeloApiClient(string pluginInfoUri, bool isDebug)
        {
            this.isDebug = isDebug;
            this.pluginInfoUri = pluginInfoUri;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(pluginInfoUri);
            request.Method = "GET";
            request.Accept = "application/json";


            try
            {
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var serializer = new JavaScriptSerializer();
                        string str = streamReader.ReadToEnd();
                        // The dictionary indexer throws KeyNotFoundException when one of the four
                        // keys is absent, and the catch below turns that into the same connection
                        // error.
                        var doc = (serializer.Deserialize<Dictionary<string, string>>(str));
                        this.pluginVersion = doc["version"];
                        this.pluginURL = doc["plugin"];
                        this.tokenAccessUri = doc["tokenAccessUrl"];
                        this.tokenUploadSuccessUri = doc["tokenUploadSuccessUrl"];

                        if(this.isDebug)
                        {  
                            BRINOFEN.mxLogger.Info("Fetching uploading protocol done. Protocol version: " + pluginVersion + ". The endpoint: " + pluginInfoUri); 
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if(this.isDebug)
                {   
                   BRINOFEN.mxLogger.Error("Fail to fetch or parse " + pluginInfoUri + ". Exception: " + e.Message); 
                }
                throw new InvalidOperationException("Can't reach the Modelo server: Your firewall settings may prevent Modelo from connecting to the Modelo server. Please ask your IT department for assistance.");
            }
        }

        /// <summary>
        /// The file is opened only to read its length, so a missing or locked file throws here
        /// before any request is made. The request body is written before the try block, so a
        /// failure to connect while sending it reaches the caller unwrapped.
        /// </summary>
        BrilaNia.UploadSession GetUploadSessionByToken(string modeloUploadToken, string modelName, string filePath)
        {
            long fileSize = 0;
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            fileSize = fileStream.Length;
            fileStream.Close();

            Dictionary<string, string> payload = new Dictionary<string, string>();
            payload.Add("fileName", modelName);
            payload.Add("fileContentType", "multipart");
            payload.Add("uploadToken", modeloUploadToken);
            payload.Add("fileSize", fileSize.ToString());
            var serializer = new JavaScriptSerializer();
            string jsonString = serializer.Serialize(payload);

            var request = (HttpWebRequest)WebRequest.Create(tokenAccessUri);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";

            byte[] requestBytes = new UTF8Encoding().GetBytes(jsonString);
            request.ContentLength = requestBytes.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }

            try
            {
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string str = streamReader.ReadToEnd();
                        // The response body must map onto UploadSession, whose signedUrl and
                        // fileId are used by the next two steps.
                        var uploadSession = serializer.Deserialize<BrilaNia.UploadSession>(str);
                        if (isDebug) { BRINOFEN.mxLogger.Info("Fetching to S3 upload links done."); }
                        return uploadSession;
                    }
                }
            }
            catch (Exception e)
            {
                string errorMessage = "";
                // The status is classified by searching the exception text, since a WebException
                // from HttpWebRequest carries it as, for example, "(404) Not Found". Any other
                // failure falls through to the generic firewall message.
                if (e.Message.IndexOf("404") != -1)
                {
                    errorMessage = "Failed to initialize uploading. " + tokenAccessUri + ".The upload token '" + modeloUploadToken + "' is not valid. Remote server returns: " + e.Message;
                }
                else if (e.Message.IndexOf("403") != -1)
                {
                    errorMessage = "It looks like you are trying to upload a model that is above 100 MB. To do so, please upgrade your account here to start your free 14 days trial. ";
                }
                else
                {
                    errorMessage = "Can't reach the Modelo file server: Your firewall settings may prevent Modelo from connecting to the Modelo file server. Please ask your IT department for assistance.";
                }
                // Replace throws on an empty old value, hence the IsNullOrEmpty check. When a
                // token is present it is masked as *** in the log, while the thrown message still
                // contains it.
                if (isDebug) { BRINOFEN.mxLogger.Error(string.IsNullOrEmpty(modeloUploadToken) ? errorMessage : errorMessage.Replace(modeloUploadToken, "***")); }
                throw new ArgumentException(errorMessage);
            }
        }

        /// <summary>
        /// The token is expected as token@folderId, for example "abc@42" gives token "abc" and
        /// folder "42". Any parts after a second @ are ignored, and a token without @ is rejected
        /// before any request is sent.
        /// </summary>
        BrilaNia.UploadSessionMX3 GetUploadSessionByToken(string modeloUploadToken, string modelName, IList<string> filePaths)
        {
            //Due to the fact that you can only have one token and we are sending two models, I decided to send it
            //together with the folderId
            // Eg: 643242342@234234
            string[] uploadTokenAndFolderId = modeloUploadToken.Split('@');
            if (uploadTokenAndFolderId.Length < 2)
            {
                throw new ArgumentException("Invalid upload token. Please make sure it is the same as in webpage.");
            }
            modeloUploadToken = uploadTokenAndFolderId[0];
            string folderId = uploadTokenAndFolderId[1];
            // Placeholders are swapped by plain string replacement. The folder id goes in without
            // quotes, so it reaches GraphQL as a literal exactly as typed.
            string payload = @"
                mutation {
                uploadModel(folderId: %%FOLDERID%%, name: ""%%MODEL%%"", filenames: [%%FILENAMES%%]){
                    id
                    uploadUrls{
                        filename
                        url
                    }
                }
            }";
            // For the paths C:\a.mx and C:\b.mx this builds "a.mx","b.mx", and then TrimEnd drops
            // the trailing comma. An empty list leaves the string empty, and Last() then throws
            // InvalidOperationException.
            string fileNameList = "";
            for (int i = 0; i < filePaths.Count(); i++)
            {
                fileNameList += "\"" + Path.GetFileName(filePaths[i]) + "\",";
            }
            fileNameList = fileNameList.TrimEnd(fileNameList.Last()); // Get rid of last comma
            // Backslashes are escaped before quotes so the backslashes added for quotes are not
            // doubled again. For example, My "best" model becomes My \"best\" model inside the
            // GraphQL string literal.
            string safeModelName = (modelName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            string finalPayload = payload.Replace("%%MODEL%%", safeModelName).Replace("%%FILENAMES%%", fileNameList).Replace("%%FOLDERID%%", folderId);
            Dictionary<string, string> mutationPayload = new Dictionary<string, string>();
            mutationPayload.Add("query", finalPayload);
            var serializer = new JavaScriptSerializer();
            // The whole query becomes one JSON string value, so the serializer escapes it a second
            // time for the HTTP body.
            string jsonString = serializer.Serialize(mutationPayload);

            // Start the request
            ServicePointManager.SecurityProtocol =
            SecurityProtocolType.Tls |
            SecurityProtocolType.Tls11 |
            SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(tokenAccessUri);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "*/*";
            request.Headers["Access-Control-Allow-Origin"] = "*";
            // Only the token part travels here, in a header, while the folder id was placed in the
            // query.
            request.Headers["x-access-token"] = modeloUploadToken;

            byte[] requestBytes = new UTF8Encoding().GetBytes(jsonString);
            request.ContentLength = requestBytes.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }

            try
            {
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string str = streamReader.ReadToEnd();
                        // The response must map onto UploadSessionMX3. Its upload id and
                        // uploadUrls list drive the PUT and the final mutation.
                        var uploadSession = serializer.Deserialize<BrilaNia.UploadSessionMX3>(str);
                        if (isDebug) { BRINOFEN.mxLogger.Info("Fetching to S3 upload links done."); }
                        return uploadSession;
                    }
                }
            }
            catch (Exception e)
            {
                string errorMessage = "";
                if (e.Message.IndexOf("404") != -1)
                {
                    errorMessage = "Failed to initialize uploading." + tokenAccessUri + ".The upload token '" + modeloUploadToken + "' is not valid. Remote server returns: " + e.Message;
                }
                else if (e.Message.IndexOf("403") != -1)
                {
                    errorMessage = "It looks like you are trying to upload a model that is above 100 MB. To do so, please upgrade your account here to start your free 14 days trial. ";
                }
                else
                {
                    errorMessage = "Can't reach the Modelo file server: Your firewall settings may prevent Modelo from connecting to the Modelo file server. Please ask your IT department for assistance.";
                }
                if (isDebug) { BRINOFEN.mxLogger.Error(string.IsNullOrEmpty(modeloUploadToken) ? errorMessage : errorMessage.Replace(modeloUploadToken, "***")); }
                throw new ArgumentException(errorMessage);
            }
        }

        /// <summary>
        /// With a single file the total equals that file's size, so the progress runs from 0 to 100
        /// within this one PUT.
        /// </summary>
        void UploadToS3(string filePath, BrilaNia.UploadSession uploadSession)
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            long totalSize = fileStream.Length;
            long uploadedSize = 0;
            fileStream.Close();
            UploadToS3(filePath, uploadSession.signedUrl, ref uploadedSize, totalSize);
        }

        /// <summary>
        /// All file sizes are summed first so the progress is cumulative across files. Each path is
        /// paired with uploadUrls[i] by position, so the returned URLs are taken to be in the same
        /// order as the file names sent in the mutation.
        /// </summary>
        void UploadToS3(IList<string> filePaths, BrilaNia.UploadSessionMX3 uploadSession)
        {
            long totalSize = 0;
            long uploadedSize = 0;
            for (int i = 0; i < filePaths.Count(); i++)
            {
                FileStream fileStream = new FileStream(filePaths[i], FileMode.Open, FileAccess.Read);
                totalSize += fileStream.Length;
                fileStream.Close();
            }
            for (int i = 0; i < filePaths.Count(); i++)
            {
                UploadToS3(filePaths[i], uploadSession.data.uploadModel.uploadUrls[i].url, ref uploadedSize, totalSize);
            }
        }

        /// <summary>
        /// Streams the file in 16 KiB chunks straight to the signed URL. uploadedSize is passed by
        /// ref so it carries over from one file to the next.
        /// </summary>
        void UploadToS3(string filePath, string signedUrl, ref long uploadedSize, long totalSize)
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            long dataLength = fileStream.Length;
            int bufferSize = 4096 * 4;
            byte[] buffer = new byte[bufferSize];

            var request = (HttpWebRequest)WebRequest.Create(signedUrl);
            request.Method = "PUT";
            request.KeepAlive = true;
            request.Timeout = -1; // Indefinitely, i.e. don't timeout
            request.ContentType = "multipart";
            // With ContentLength fixed, chunking off and write buffering disabled, bytes go to the
            // network as they are written. Exactly dataLength bytes must therefore be sent.
            request.ContentLength = dataLength;
            request.SendChunked = false;
            request.AllowWriteStreamBuffering = false;
            request.Headers["Access-Control-Allow-Origin"] = "*";
            request.Headers["x-amz-acl"] = "private";
            Stream requestStream = request.GetRequestStream();

            int bytesRead = fileStream.Read(buffer, 0, buffer.Length);
            while (bytesRead > 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
                bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                // Progress advances by the full buffer size, not by bytesRead, and is capped at
                // the total. For files of 10,000 and 30,000 bytes (total 40,000), the reports are
                // 40% after the first file, then 81%, then 100% once the cap applies.
                uploadedSize = uploadedSize + bufferSize;
                if (uploadedSize > totalSize) { uploadedSize = totalSize; }
                if (ReportProgress != null)
                {
                    ReportProgress(this, new ProgressArgs()
                    {
                        Percentage = (int)((double)uploadedSize / totalSize * 100),
                        Message = "Uploading files to Modelo"
                    });
                }
            }
            // The request stream must be closed before GetResponse so the request completes and
            // the server's reply can be read.
            requestStream.Close();
            fileStream.Close();
            try
            {
                // GetResponse is where a rejected PUT surfaces. The reply body is read and then
                // discarded.
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var serializer = new JavaScriptSerializer();
                        var temp = streamReader.ReadToEnd();
                        if (isDebug) { BRINOFEN.mxLogger.Info("Uploading model to S3 done."); }
                    }
                }
            }
            catch (Exception e)
            {
                string errorMessage = "Fail to complete uploading. ";
                // For a 403 the message includes the signed URL and the server text. Any other
                // error gets the generic storage-server message.
                if (e.Message.IndexOf("403") != -1)
                {
                    errorMessage += "URL is " + signedUrl + ", server returns: " + e.Message;
                }
                else
                {
                    errorMessage += ("Can't reach the Modelo file storage server: Your firewall settings may prevent Modelo from connecting to the Modelo file storage server. Please ask your IT department for assistance.");
                }
                if (isDebug) { BRINOFEN.mxLogger.Error("  " + errorMessage); }
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// Reports completion for the single-file flow. It re-reads the file size through FileInfo
        /// and sends it with the fileId from the session obtained earlier.
        /// </summary>
        void NotifyUploadEnd(string modeloUploadToken, string filePath, BrilaNia.UploadSession uploadSession)
        {
            Dictionary<string, string> payload = new Dictionary<string, string>();
            payload.Add("fileId", uploadSession.fileId);
            payload.Add("fileSpace", (new FileInfo(filePath)).Length.ToString());
            payload.Add("fileContentType", "K-multipart");
            payload.Add("uploadToken", modeloUploadToken);
            var serializer = new JavaScriptSerializer();
            string jsonString = serializer.Serialize(payload);

            var request = (HttpWebRequest)WebRequest.Create(tokenUploadSuccessUri);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";

            byte[] requestBytes = new UTF8Encoding().GetBytes(jsonString);
            request.ContentLength = requestBytes.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }

            try
            {
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string str = streamReader.ReadToEnd();
                    }
                    if (isDebug) { BRINOFEN.mxLogger.Info("Updating model information done"); }
                    return;
                }
            }
            catch (Exception e)
            {
                string errorMessage = "Failed to finalize uploading. Errors in updating model status: " + e.Message;
                if (isDebug) { BRINOFEN.mxLogger.Error(errorMessage); }
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// Finishes the multi-file flow with an uploadModelSuccess mutation for the upload id. It
        /// posts to tokenAccessUri, which the multi-file Upload has already set to the GraphQL
        /// endpoint.
        /// </summary>
        void NotifyUploadEnd(string modeloUploadToken, BrilaNia.UploadSessionMX3 uploadSession)
        {
            // Split('@')[0] keeps just the token part. A string without @ is kept whole.
            modeloUploadToken = modeloUploadToken.Split('@')[0];
            string payload = @"
                    mutation{
                        uploadModelSuccess(id: %%ID%%){
                        id
                        name
                        status
                        }
                    }";
            // The id is inserted without quotes, so GraphQL reads it as a literal exactly as the
            // server returned it.
            string finalPayload = payload.Replace("%%ID%%", uploadSession.data.uploadModel.id);

            Dictionary<string, string> mutationPayload = new Dictionary<string, string>();
            mutationPayload.Add("query", finalPayload);
            var serializer = new JavaScriptSerializer();
            string jsonString = serializer.Serialize(mutationPayload);

            var request = (HttpWebRequest)WebRequest.Create(tokenAccessUri);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers["x-access-token"] = modeloUploadToken;

            byte[] requestBytes = new UTF8Encoding().GetBytes(jsonString);
            request.ContentLength = requestBytes.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }

            try
            {
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        string str = streamReader.ReadToEnd();
                    }
                    if (isDebug) { BRINOFEN.mxLogger.Info("Updating model information done"); }
                    return;
                }
            }
            catch (Exception e)
            {
                string errorMessage = "Failed to finalize uploading. Errors in updating model status: " + e.Message;
                if (isDebug) { BRINOFEN.mxLogger.Error(errorMessage); }
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// The three steps must run in this order: the session supplies the signed URL for the PUT
        /// and the fileId for the notification. An exception in any step skips the steps after it.
        /// </summary>
        public void Upload(string modeloUploadToken, string modelName, string filePath)
        {
            var uploadSession = GetUploadSessionByToken(modeloUploadToken, modelName, filePath);
            UploadToS3(filePath, uploadSession);
            NotifyUploadEnd(modeloUploadToken, filePath, uploadSession);
        }

        public void Upload(string modeloUploadToken, string modelName, IList<string> filePaths)
        {
            // This must be set before the session request, because both GraphQL calls post to
            // tokenAccessUri.
            tokenAccessUri = GlobalVars.GRAPHQL_ENDPOINT;
            var uploadSession = GetUploadSessionByToken(modeloUploadToken, modelName, filePaths);
            UploadToS3(filePaths, uploadSession);
            NotifyUploadEnd(modeloUploadToken, uploadSession);
        }

        /// <summary>
        /// Percentage is an integer from 0 to 100 when the total size is positive. Message is the
        /// fixed text set by the upload loop.
        /// </summary>
        public class ProgressArgs : EventArgs
        {
            public int Percentage { get; set; }
            public string Message { get; set; }
        }
    }
}
