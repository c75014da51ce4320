/*
 * Wraps a remote REST service through a two-step login, then reads session data, projects,
 * contributions and documents, and turns each JSON reply into the plain response classes declared
 * after the client. GetTempSesion stores session_temp and security_id, and GetSesionId uses them
 * to obtain a bearer token and the shared headers dictionary, so those two calls must come first.
 * Every JSON request goes through OWebRequest, which shows a message box on failure and returns
 * null. File downloads use WebClient with the same bearer token. The document methods compare the
 * server's date_last_change, read as Unix seconds, with the model's stored date to decide whether
 * to download again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Smart.Objetos;

namespace Lanravio.BIMserver.api
{
    public class BIMSCRestAPI
    {
        /// <summary>
        /// Lazily created shared instance behind Instance; CheckFile also reads it directly instead
        /// of using this.
        /// </summary>
        private static BIMSCRestAPI client;

        /// <summary>
        /// Creates the instance on first read and returns that same object afterwards; objects made
        /// with the public constructor keep their own session fields and do not share state with
        /// it.
        /// </summary>
        public static BIMSCRestAPI Instance
        {
            get
            {
                if (client == null)
                {
                    client = new BIMSCRestAPI();
                }
                return client;
            }
        }

        /// <summary>
        /// Sent in the first login body as client_id and client_secret.
        /// </summary>
        private const string bsAppID = "YOUR_APP_ID";
        private const string bsDeveloperID = "YOUR_DEVELOPER_ID";
        /// <summary>
        /// Prefix for URLs built with string.Format; several methods write the full URL as a
        /// literal instead.
        /// </summary>
        private const String baseURL = "https://apis.bimserver.center/v1/BIMSERVER";

        /// <summary>
        /// Set by GetTempSesion and used only to build the URL in GetSesionId.
        /// </summary>
        private String session_temp;
        private String security_id;
        /// <summary>
        /// Null until GetSesionId succeeds, which IsSessionValid treats as having no session;
        /// WebClient downloads add it as their own Authorization header.
        /// </summary>
        private String bearerToken;
        /// <summary>
        /// Null before GetSesionId, in which case OWebRequest adds no extra headers to the request.
        /// </summary>
        private Dictionary<String, string> headers;

        public BIMSCRestAPI()
        {
        }

        /// <summary>
        /// First login step: POSTs the credentials, a null redirect_uri and five scopes as JSON,
        /// then keeps session_temp and security_id from the reply for GetSesionId.
        /// </summary>
        public BIMSC_TempSesionResponse GetTempSesion()
        {
            var url = "https://apis.bimserver.center/v1/BIMSERVER/login";
            var body = new Newtonsoft.Json.Linq.JObject
            {
                ["client_id"] = bsAppID,
                ["client_secret"] = bsDeveloperID,
                ["redirect_uri"] = null,
                ["scope"] = new Newtonsoft.Json.Linq.JArray { "DATA_USER_READ", "PROJECTS_USER_READ", "PROJECTS_USER_WRITE", "CONTRIBUTIONS_USER_READ", "CONTRIBUTIONS_USER_WRITE" }
            };
            string response = OWebRequest(url, body.ToString(), "POST", "application/json");

            var tempSesionResponse = Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_TempSesionResponse>();
            session_temp = tempSesionResponse.session_temp;
            security_id = tempSesionResponse.security_id;

            return tempSesionResponse;
        }

        /// <summary>
        /// Second login step, for example session_temp "abc" and security_id "x" give GET
        /// .../login/abc?security_id=x; the returned session_id becomes the bearer token.
        /// </summary>
        public BIMSC_SesionIdResponse GetSesionId()
        {
            string response = OWebRequest(baseURL + string.Format("/login/{0}?security_id={1}", session_temp, security_id), null, "GET");

            var sesionIdResponse = Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_SesionIdResponse>();
            bearerToken = sesionIdResponse.session_id;

            // A new dictionary is built on each call, so logging in again replaces the
            // Authorization entry instead of adding a second one.
            headers = new Dictionary<string, string>();
            headers.Add("Authorization", "Bearer " + bearerToken);

            return sesionIdResponse;
        }

        public BIMSC_SessionDataResponse GetSessionData()
        {
            string response = OWebRequest("https://apis.bimserver.center/v1/BIMSERVER/session", null, "GET", null, headers);
            // A null reply means OWebRequest has already shown an error, and the caller gets null.
            if (response == null) return null;
            var sessionDataResponse = Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_SessionDataResponse>();
            return sessionDataResponse;
        }

        public BIMSC_UserProjectsResponse GetUserProjects(String num_projects, String sort, String order)
        {
            // Arguments are concatenated as given, e.g. ("10", "date_last_change", "desc") gives
            // projects?sort_by=date_last_change&order_by=desc&limit=10.
            var response = OWebRequest("https://apis.bimserver.center/v1/BIMSERVER/projects?sort_by=" + sort + "&order_by=" + order + "&limit=" + num_projects, null, "GET", null, headers);
            return Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_UserProjectsResponse>();
        }

        public BIMSC_ContributionsResponse GetProjectContributions(int project_id)
        {
            // Lists one project's contributions with the most recently changed first.
            var response = OWebRequest("https://apis.bimserver.center/v1/BIMSERVER/contributions?sort_by=date_last_change&order_by=desc&project_id=" + project_id.ToString(), null, "GET", null, headers);
            return Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_ContributionsResponse>();
        }

        public BIMSC_ContributionDetailResponse GetContributionDetail(int id)
        {
            // The two expand parameters ask for documents and owner inline, which is why the
            // record deserializes into BIMSC_ContributionDetail.
            var response = OWebRequest(baseURL + string.Format("/contributions/{0}?expand=documents&expand=owner", id), null, "GET", null, headers);
            return Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_ContributionDetailResponse>();
        }

        /// <summary>
        /// Always fetches the document's metadata; only when a destination path is given and a
        /// record came back does it download record.url there and set local_path, so CheckFile
        /// passes null to read metadata alone.
        /// </summary>
        public BIMSC_DocumentResponse GetDocument(int id, String dest_local_path)
        {
            var response = OWebRequest(baseURL + string.Format("/documents/{0}", id), null, "GET", null, headers);
            var documentResponse = Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_DocumentResponse>();

            if (dest_local_path != null && documentResponse.record != null)
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("Authorization", "Bearer " + bearerToken);
                    client.DownloadFile(documentResponse.record.url, dest_local_path);
                    documentResponse.record.local_path = dest_local_path;
                }
            }

            return documentResponse;
        }

        /// <summary>
        /// Returns false with no token, otherwise asks the server and requires status "OK"; a null
        /// result from GetSessionData throws on data.status and is caught, so it also yields false.
        /// </summary>
        public bool IsSessionValid()
        {
            if (bearerToken == null) return false;
            try
            {
                var data = GetSessionData();
                if (data.status != "OK") return false;
                return true;
            }
            catch (System.Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads the model's linked document into model.File only when the model has no
        /// ServerUpdateDate yet or that date is older than the server's, then stores the server
        /// date on the model; a null path, record or date skips the download.
        /// </summary>
        public BIMSC_DocumentResponse UpdDocument(Smart.Objetos.IFCModel model)
        {
            var response = OWebRequest(baseURL + string.Format("/documents/{0}", model.LinkId), null, "GET", null, headers);
            var documentResponse = Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_DocumentResponse>();
            string path = model.File;
            if (path != null && documentResponse.record != null && documentResponse.record.date_last_change != null)
            {
                double unix_seconds = 0;
                // A value that fails to parse leaves 0 and so maps to the epoch; "86400" gives
                // 1970-01-02 00:00 UTC, then converted to local time.
                double.TryParse(documentResponse.record.date_last_change, out unix_seconds);
                // Nullable so it can be compared with the nullable ServerUpdateDate on the model.
                var serverFileDate = (DateTime?)new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                serverFileDate = serverFileDate?.AddSeconds(unix_seconds).ToLocalTime();

                // The null test comes first so a model never synced before is always downloaded.
                if (model.ServerUpdateDate == null || model.ServerUpdateDate < serverFileDate)
                {
                    using (var client = new WebClient())
                    {
                        client.Headers.Add("Authorization", "Bearer " + bearerToken);
                        client.DownloadFile(documentResponse.record.url, path);
                        documentResponse.record.local_path = path;
                        model.ServerUpdateDate = serverFileDate;
                    }
                }
            }
            return documentResponse;
        }

        /// <summary>
        /// Same flow as UpdDocument, but forceDownload skips the date test, any existing file is
        /// deleted first, and the download is awaited; the metadata GET still runs synchronously
        /// before the first await.
        /// </summary>
        public async Task<BIMSC_DocumentResponse> UpdDocumentAsync(Smart.Objetos.IFCModel model, bool forceDownload)
        {
            var response = OWebRequest(baseURL + string.Format("/documents/{0}", model.LinkId), null, "GET", null, headers);
            var documentResponse = Newtonsoft.Json.Linq.JObject.Parse(response).ToObject<BIMSC_DocumentResponse>();
            string path = model.File;
            if (path != null && documentResponse.record != null && documentResponse.record.date_last_change != null)
            {
                double unix_seconds = 0;
                double.TryParse(documentResponse.record.date_last_change, out unix_seconds);
                var serverFileDate = (DateTime?)new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                serverFileDate = serverFileDate?.AddSeconds(unix_seconds).ToLocalTime();

                // A lifted < with a null ServerUpdateDate is false, so unlike UpdDocument a model
                // with no stored date is downloaded here only when forceDownload is set.
                if (forceDownload || model.ServerUpdateDate < serverFileDate)
                {
                    if (File.Exists(path)) File.Delete(path);

                    using (var client = new WebClient())
                    {
                        client.Headers.Add("Authorization", "Bearer " + bearerToken);
                        await client.DownloadFileTaskAsync(documentResponse.record.url, path);
                        documentResponse.record.local_path = path;
                        model.ServerUpdateDate = serverFileDate;
                    }
                }
            }
            return documentResponse;
        }

        /// <summary>
        /// Sends one HTTP request and returns the whole reply body as a string, or null after
        /// showing a message box when getting or reading the response throws.
        /// </summary>
        static private string OWebRequest(String url, String body, String method,
                                       String contentType = null,
                                       Dictionary<String, string> headers = null
                                            )
        {
            String responseString = null;
            var request = (HttpWebRequest)WebRequest.Create(url);
            // 300000 ms, i.e. five minutes, for slow replies.
            request.Timeout = 300000;
            if (contentType != null) request.ContentType = contentType;


            if (headers != null)
            {
                foreach (var h in headers)
                {
                    request.Headers.Add(h.Key, h.Value);
                }
            }

            request.Method = method;
            // GET calls pass null, so no request stream is opened for them.
            if (body != null && body != "")
            {
                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(body);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }

            // Only getting and reading the response is inside this try; an exception while writing
            // the body reaches the caller directly.
            try
            {
                var response = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(response.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Error HTTP statuses also arrive here as WebException from GetResponse, so they
                // end in a null return too.
                MessageBox.Show("WebException Raised. The following error occurred:\n" + ex.Message, "Conectivity Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("The following Exception was raised:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return responseString;
        }

        /// <summary>
        /// Returns the server's last-change time for a document id as local time, or null when no
        /// record comes back; a non-numeric id makes int.Parse throw FormatException.
        /// </summary>
        public DateTime? CheckFile(String id)
        {
            DateTime? fileDate = null;
            var doc = client.GetDocument(int.Parse(id), null).record;
            if (doc != null)
            {
                double unix_seconds = 0;
                double.TryParse(doc.date_last_change, out unix_seconds);
                fileDate = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
                fileDate = fileDate?.AddSeconds(unix_seconds).ToLocalTime();
            }
            return fileDate;
        }

        public BIMSC_DocumentResponse UpdateModelReference(IFCModel model)
        {
            if (!File.Exists(model.File))
            {
                // Try to derive the new path from the one in BBDD
                var temp = Directory.GetParent(model.File);
                var sub_folder = temp.Name;
                temp = Directory.GetParent(temp.FullName);
                // The grandparent folder name must split on '_' into at least three parts, or the
                // index reads below throw.
                var proyId = temp.Name.Split('_');
                var id = proyId[1];
                var num = proyId[2];
                // Needs a live session, since the user id comes from the server's session data.
                var path = Variables.BIMservercenterpath + "\\user_" + GetSessionData().record.id;
                path += "\\proy_" + id + "_" + num + "\\" + sub_folder;
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                path = Path.Combine(path, Path.GetFileName(model.File));
                model.File = path;
            }
            return UpdDocument(model);
        }
    }

    /// <summary>
    /// Error object that the response classes carry next to status.
    /// </summary>
    public class BIMSC_Error
    {
        public string message { get; set; }
        public int code { get; set; }
    }

    /* RESPONSES */
    public class BIMSC_TempSesionResponse
    {
        /// <summary>
        /// Property names match the JSON keys exactly, so JObject.ToObject fills them without
        /// attributes.
        /// </summary>
        public string status { get; set; }
        public string session_temp { get; set; }
        public string security_id { get; set; }
        public string url { get; set; }
        public BIMSC_Error error { get; set; }
    }

    public class BIMSC_SesionIdResponse
    {
        public string status { get; set; }
        public string session_id { get; set; }
        public BIMSC_Error error { get; set; }
    }

    public class BIMSC_SessionData
    {
        /// <summary>
        /// Used by UpdateModelReference to name the user_{id} folder.
        /// </summary>
        public int id { get; set; }
        public string name { get; set; }
        public string lastname { get; set; }
        public string email { get; set; }
        public string img { get; set; }
        public string country { get; set; }
        public string lang { get; set; }
    }

    public class BIMSC_SessionDataResponse
    {
        public string status { get; set; }
        public BIMSC_SessionData record { get; set; }
    }

    public class BIMSC_UserProjectsResponse
    {
        public string status { get; set; }
        public int total { get; set; }
        public List<BIMSC_Project> records { get; set; }
        public BIMSC_Error error { get; set; }
    }

    /* RESPONSES CONTAINER */
    public class BIMSC_Project
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string url { get; set; }
        public Boolean is_owner_entity { get; set; }
        public BIMSC_Owner owner { get; set; }
        public int status { get; set; }
        public int privacity { get; set; }
        public int collaboration { get; set; }
        public int type { get; set; }
        public string date_create { get; set; }
        public string date_last_change { get; set; }
        public int num_contributions { get; set; }
        public string size { get; set; }
        public int requirements { get; set; }
        public int issues { get; set; }
        public string img { get; set; }
        public List<string> img_rotation { get; set; }
    }

    public class BIMSC_Owner
    {
        public int id { get; set; }
        public string name { get; set; }
        public string lastname { get; set; }
        public string img { get; set; }
        public string country { get; set; }
    }

    public class BIMSC_App
    {
        public int id { get; set; }
    }

    public class BIMSC_Label
    {
        public int id { get; set; }
        public string text { get; set; }
    }

    /// <summary>
    /// Base for BIMSC_ContributionDetail; the object-typed members take whatever JSON shape arrives
    /// for them.
    /// </summary>
    public class BIMSC_Contribution
    {
        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string url { get; set; }
        public string img { get; set; }
        public List<string> img_rotation { get; set; }
        public List<BIMSC_Label> labels { get; set; }
        public int num_likes { get; set; }
        public bool has_user_like { get; set; }
        public int status { get; set; }
        public bool locked { get; set; }
        public bool pending { get; set; }
        public bool accepted { get; set; }
        public string date_create { get; set; }
        public string date_last_change { get; set; }
        public int num_documents { get; set; }
        public string size { get; set; }
        public int num_errors { get; set; }
        public string validator_date { get; set; }
        public object user_last_like { get; set; }
        public object validator { get; set; }
        public BIMSC_Owner owner { get; set; }
        public object entity { get; set; }
        public BIMSC_App app { get; set; }
    }

    public class BIMSC_ContributionsResponse
    {
        public string status { get; set; }
        public int total { get; set; }
        public List<BIMSC_Contribution> records { get; set; }
        public BIMSC_Error error { get; set; }
    }

    public class BIMSC_Document
    {
        public int id { get; set; }
        public string name { get; set; }
        public string size { get; set; }
        /// <summary>
        /// Read by the document methods and CheckFile as Unix seconds held in a string.
        /// </summary>
        public string date_last_change { get; set; }
        public string url { get; set; }
        /// <summary>
        /// Never sent by the server; set locally after a successful download.
        /// </summary>
        public string local_path { get; set; }
    }

    public class BIMSC_DocumentResponse
    {
        public string status { get; set; }
        public BIMSC_Document record { get; set; }
        public BIMSC_Error error { get; set; }
    }

    /// <summary>
    /// A contribution as GetContributionDetail returns it, with its documents expanded.
    /// </summary>
    public class BIMSC_ContributionDetail : BIMSC_Contribution
    {
        public List<BIMSC_Document> documents { get; set; }
    }

    public class BIMSC_ContributionDetailResponse
    {
        public string status { get; set; }
        public BIMSC_ContributionDetail record { get; set; }
        public BIMSC_Error error { get; set; }
    }
}
