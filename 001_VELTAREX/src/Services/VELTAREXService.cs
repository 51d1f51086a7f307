/*
 * Calls the back-end HTTP API. Each method builds a URL from a Config.Instance setting, sends a
 * GET or a POST, and turns the reply into a model, a string, a flag or an exception. Reads and
 * JSON posts share the _httpClient field, while the multipart uploads and the file download each
 * build their own HttpClient. Most GET readers deserialize whatever body arrives. The JSON savers
 * accept 201 or 202, or exactly 200 for the task save and the cancellation check, and the uploads
 * rely on EnsureSuccessStatusCode. Text values pass through EscapeQueryValue before entering a
 * query string, while integer ids are appended as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using VELTAREX.Exceptions;
using VELTAREX.Helpers;
using VELTAREX.Models;
using VELTAREX.Utils;
using Newtonsoft.Json;
using Telerik.XamarinForms.DataControls;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.Services
{
    public class VELTAREXService : IVELTAREXService
    {
        /// <summary>
        /// Shared by the JSON readers and JSON posts of this class; it is set once in the
        /// constructor and never replaced.
        /// </summary>
        HttpClient _httpClient;
 
        readonly string TAG = "VELTAREXService";

        #region constructor
        /// <summary>
        /// One client is made per service instance, so every read and JSON post from that instance
        /// goes through the same client and its settings.
        /// </summary>
        public VELTAREXService()
        {
            _httpClient = new HttpClient();
        }
        #endregion

        /// <summary>
        /// Null becomes an empty value instead of an exception. Otherwise Uri.EscapeDataString
        /// percent-encodes reserved characters, so "a b&amp;c" becomes "a%20b%26c" and cannot split
        /// the query into extra parameters.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        public async Task<UserModel> GetUserByLogin(string loginuser, string cle, int choiceid)
        {
            try
            {
                // With loginuser "a b", cle "k" and choiceid 2, this appends
                // ?loginuser=a%20b&cle=k&choiceid=2 to LoginURL. That setting must therefore carry
                // no query of its own, or a second '?' would be added.
                var url = Config.Instance.LoginURL + "?loginuser=" + EscapeQueryValue(loginuser) + "&cle=" + EscapeQueryValue(cle) + "&choiceid=" + choiceid;

                var response = await _httpClient.GetAsync(url);

                // No status check happens here: whatever body arrives is deserialized, invalid
                // JSON throws a Json.NET exception, and an empty body gives null.
                string responseString = await response.Content.ReadAsStringAsync();



                return JsonConvert.DeserializeObject<UserModel>(responseString);

            }
            catch (Exception e)
            {
                // The catch only rethrows, so an HttpRequestException or a JSON error reaches the
                // caller with its own type.
                throw e;
            }
        }
        public async Task<UserModel> GetUserByCle(string cleactivation)
        {
            try
            {
                // The activation key travels as the id parameter and is escaped like any other
                // text value.
                var url = Config.Instance.UserByURL + "?id=" + EscapeQueryValue(cleactivation);

                var response = await _httpClient.GetAsync(url);

                string responseString = await response.Content.ReadAsStringAsync();



                return JsonConvert.DeserializeObject<UserModel>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #region Methods
        public async Task<VersionModel> GetLastVersion()
        {
            try
            {
                // The Uri constructor throws UriFormatException before any request is sent if the
                // configured address is not absolute.
                var uri = new Uri(Config.Instance.GetLastVersionoURL);


                var response = await _httpClient.GetAsync(uri);

                string responseString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<VersionModel>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the task list for one user, read without a status check like the other list
        /// lookups.
        /// </summary>
        public async Task<List<TacheTravauxModel>> GetActionPbByUserId(int iduser, string cleactiv)
        {
            try
            {

                // The int id needs no escaping, while the key is escaped: 7 and "k/1" give
                // ?id=7&cleactivation=k%2F1.
                var url = Config.Instance.GetUserTacheURL + "?id=" + iduser + "&cleactivation=" + EscapeQueryValue(cleactiv);

                var response = await _httpClient.GetAsync(url);

                string responseString = await response.Content.ReadAsStringAsync();

                // The JSON must be an array. A single JSON object here makes DeserializeObject
                // throw instead of returning a one-item list.
                return JsonConvert.DeserializeObject<List<TacheTravauxModel>>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<List<PbTacheModel>> GetPbByIdTaches(int idtache)
        {
            try
            {

                var url = Config.Instance.GetPbByIdTache + "?id=" + idtache;

                var response = await _httpClient.GetAsync(url);

                string responseString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<PbTacheModel>>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Same pattern as the pending-task lookup, but against the realized-tasks URL and without
        /// any activation key.
        /// </summary>
        public async Task<List<TacheTravauxModel>> GetRealizedTachesByUser(int iduser)
        {
            try
            {

                var url = Config.Instance.GetUserTacheRealizedURL + "?id=" + iduser;

                var response = await _httpClient.GetAsync(url);

                string responseString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<TacheTravauxModel>>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Unlike the other JSON savers, this one requires exactly 200 and throws instead of
        /// returning a flag.
        /// </summary>
        public async Task<ResponseServiceApi> SaveTacheAsync(TacheTravauxModel tache)
        {
            try
            {
                

                // string.Format replaces a {0} placeholder in PostActionURL with nothing and
                // leaves a URL without one unchanged. Any other brace in the setting would make
                // Format throw FormatException.
                var uri = new Uri(string.Format(Config.Instance.PostActionURL, string.Empty));

               

                // The whole task model is sent as the JSON body, using Json.NET's default
                // serializer settings.
                var json = JsonConvert.SerializeObject(tache);

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                // IsSuccessStatusCode already covers 200–299, so the extra test limits acceptance
                // to exactly 200. A 201 or 204 reply falls to the else branch.
                if (response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.OK)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    // The reply is read as a PostActionResponse and wrapped with a fixed OK
                    // status, so callers take the server's data from Data.
                    var obj = JsonConvert.DeserializeObject<PostActionResponse>(responseString);

                    return new ResponseServiceApi()
                    {
                        StatusCode = System.Net.HttpStatusCode.OK,
                        Data = obj
                    };

                }
                else
                {
                    // This exception passes through the catch below unchanged, so callers receive
                    // TacheTravauxException for any status other than 200.
                    throw new TacheTravauxException();
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Cancelled tasks come back as AppointmentSql rows and, as with the other lists, are
        /// deserialized without a status check.
        /// </summary>
        public async Task<List<AppointmentSql>> GetActionsAnnuleesByUser(int iduser)
        {
            try
            {

                var url = Config.Instance.GetActionsAnnuleesURL + "?id=" + iduser;

                var response = await _httpClient.GetAsync(url);


             
                string responseString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<AppointmentSql>>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<ResponseServiceApi> CheckIfTacheAnnulee(int idTache)
        {
            try
            {
                
                // This check is a GET. Only a 200 reply is deserialized, into the same
                // PostActionResponse shape that SaveTacheAsync uses.
                var url = Config.Instance.GetActionAnnuleeURL + "?id=" + idTache;

                var response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.OK)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    var obj = JsonConvert.DeserializeObject<PostActionResponse>(responseString);

                    return new ResponseServiceApi()
                    {
                        StatusCode = System.Net.HttpStatusCode.OK,
                        Data = obj
                    };

                }
                else
                {
                    // Any other status, 201 included, ends here and reaches the caller as
                    // TacheTravauxException.
                    throw new TacheTravauxException();
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public async Task<string> SaveTachePhoto(ActionPhotoModel tachephoto)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostTachePhotoURL, string.Empty));



                var json = JsonConvert.SerializeObject(tachephoto);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);
                // The body is read before the status test so that it can be returned as the result
                // on success.
                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save tache photo ");

                // Only 202 Accepted and 201 Created count as success. A 200 OK reply still throws
                // UploadActionException with the message "Http Message Exception".
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    return responseString;

                }
                else
                {
                    throw new UploadActionException("Http Message Exception");
                }

            }
            catch (SocketException )
            {
                // A SocketException raised during the call becomes a message-less
                // UploadActionException, the same type thrown for a bad status.
                throw new UploadActionException();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

       



        public async Task<string> UploadPhoto(byte[] file, string filename,string curentcleActiv)
        {
            try
            {

                // The file goes up as multipart form data holding a single part.
                var multiContent = new MultipartFormDataContent();

                
                // MemoryStream wraps the byte array without copying it. A null array throws
                // ArgumentNullException, which the last catch rethrows as is.
                Stream stream = new MemoryStream(file);

                // The part name and file name carry their own double quotes, so the header shows
                // name="Pictures" and, for a.jpg, filename="a.jpg".
                multiContent.Add(new StreamContent(stream), "\"Pictures\"", "\"" + filename + "\"");

                // The file name is sent twice: inside the multipart part, and escaped as the
                // fileName query parameter next to the escaped activation key.
                var url = Config.Instance.PostPhotoTacheURL +"?fileName="+EscapeQueryValue(filename)+"&CurentcleActiv="+ EscapeQueryValue(curentcleActiv);


                // This upload uses a new HttpClient instead of the shared field, so settings on
                // _httpClient do not apply to it.
                var httpClient = new HttpClient();

                var response = await httpClient.PostAsync(url, multiContent);

                // A non-2xx status throws HttpRequestException here, which the first catch maps to
                // UploadPhotoException. On success, the body is returned as a string.
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();

            }
            catch (HttpRequestException)
            {
                // Status failures and socket failures both reach the caller as the same
                // UploadPhotoException type.
                throw new UploadPhotoException();
            }
            catch (SocketException )
            {
                throw new UploadPhotoException();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Photos for one task are fetched by int id and deserialized with no status check.
        /// </summary>
        public async Task<List<ActionPhotoModel>> GetPhotosByIdTaches(int idtache)
        {
            try
            {

                var url = Config.Instance.GetPhotosByIdTache + "?id=" + idtache;

                var response = await _httpClient.GetAsync(url);

                string responseString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<ActionPhotoModel>>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<string> SaveTacheFile(FichierMesureModel tachefile)
        {
            try
            {

                // Uses the same {0} handling as the other post URLs: a placeholder becomes empty,
                // and a URL without one stays as it is.
                var uri = new Uri(string.Format(Config.Instance.PostTacheFileURL, string.Empty));

                var json = JsonConvert.SerializeObject(tachefile);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save tache file ");

                // As for photos, only 202 or 201 succeed and return the raw body. Other statuses
                // throw UploadFileMesureActionException with "Http Message Exception".
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    return responseString;

                }
                else
                {
                    throw new UploadFileMesureActionException("Http Message Exception");
                }

            }
            catch (SocketException )
            {
                throw new UploadFileMesureActionException();
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public async Task<string> UploadFile(byte[] file, string filename, string curentcleActiv ,string typefile)
        {
            try
            {

                var multiContent = new MultipartFormDataContent();


                Stream stream = new MemoryStream(file);

                // The multipart part is named MesureFiles here, not Pictures as in the photo
                // uploads.
                multiContent.Add(new StreamContent(stream), "\"MesureFiles\"", "\"" + filename + "\"");

                // typefile travels as the escaped TypeFile parameter. A null typefile sends
                // TypeFile= with an empty value rather than failing.
                var url = Config.Instance.PostFileTacheURL+"?fileName="+EscapeQueryValue(filename)+ "&CurentcleActiv="+ EscapeQueryValue(curentcleActiv)+"&TypeFile="+EscapeQueryValue(typefile);


                var httpClient = new HttpClient();

                var response = await httpClient.PostAsync(url, multiContent);

                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();

            }
            catch (HttpRequestException)
            {
                // Status and socket failures map to UploadFileMesureException, a different type
                // from the UploadFileMesureActionException that SaveTacheFile throws.
                throw new UploadFileMesureException();
            }
            catch (SocketException )
            {
                throw new UploadFileMesureException();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<bool> SaveProbPhoto(ProbPhotoModel probphoto)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostPhotoErreurURL, string.Empty));

                var json = JsonConvert.SerializeObject(probphoto);
               
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save prob photo ");

                // A rejected status is reported as false rather than thrown. Only failures in
                // sending or serializing raise an exception.
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<bool> SaveProbMesure(ProbMesureModel probfichier)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostMesureErreurURL, string.Empty));

                var json = JsonConvert.SerializeObject(probfichier);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save prob file ");

                // Same rule as the problem-photo save: 201 or 202 give true, and every other
                // status gives false.
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<string> SaveTachePlan(ActionPlanModel tacheplan)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostTachePlanURL, string.Empty));



                var json = JsonConvert.SerializeObject(tacheplan);
                 var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save tache plan ");

                // Only 202 or 201 return the body. Any other status throws the same
                // UploadActionException type as SaveTachePhoto, so callers cannot tell a plan
                // failure from a photo failure by type.
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    return responseString;

                }
                else
                {
                    throw new UploadActionException("Http Message Exception");
                }

            }
            catch (SocketException )
            {
                throw new UploadActionException();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// As in UploadPhoto, an error status throws UploadPhotoException.
        /// </summary>
        public async Task<string> UploadPhotoPlan(byte[] file, string filename, string curentcleActiv)
        {
            try
            {

                var multiContent = new MultipartFormDataContent();

                Stream stream = new MemoryStream(file);

                // Uses the same "Pictures" part name as UploadPhoto; only the target URL,
                // PostPhotoPlanTacheURL, differs.
                multiContent.Add(new StreamContent(stream), "\"Pictures\"", "\"" + filename + "\"");

                var url = Config.Instance.PostPhotoPlanTacheURL + "?fileName=" + EscapeQueryValue(filename) + "&CurentcleActiv=" + EscapeQueryValue(curentcleActiv);

                var httpClient = new HttpClient();

                var response = await httpClient.PostAsync(url, multiContent);

                response.EnsureSuccessStatusCode();

                return await response.Content.ReadAsStringAsync();

            }
            catch (HttpRequestException)
            {
                throw new UploadPhotoException();
            }
            catch (SocketException )
            {
                throw new UploadPhotoException();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<List<ActionPlanModel>> GetPlansByIdTaches(int idtache)
        {
            try
            {

                // Plans are looked up by task id the same way as photos, with no status check.
                var url = Config.Instance.GetPlansByIdTache + "?id=" + idtache;

                var response = await _httpClient.GetAsync(url);

                string responseString = await response.Content.ReadAsStringAsync();

                return JsonConvert.DeserializeObject<List<ActionPlanModel>>(responseString);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<bool> SaveTacheComment(ActionCommentModel tachecomment)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostTacheCommentURL, string.Empty));

                var json = JsonConvert.SerializeObject(tachecomment);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save tache comment ");

                // Comment saves follow the boolean rule: true for 201 or 202, false for anything
                // else, including 200.
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<bool> SavePBDevice(PbTacheDeviceModel pbtosave)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostPBTacheDeviceURL, string.Empty));

                var json = JsonConvert.SerializeObject(pbtosave);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save tache pb device ");

                // A 200 reply counts as failure here, because only 202 and 201 are tested.
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    
                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public async Task<bool> SaveTacheEscalade(ActionEscaladeModel tacheescalade)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostTacheEscaladeURL, string.Empty));

                var json = JsonConvert.SerializeObject(tacheescalade);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save tache escalade ");

                // Escalation saves report a rejected status as false and leave exceptions for
                // transport or serialization errors.
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {
                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<List<DocumentModel>> GetDocumentsAsync(string value, string unit, int iduser, string cleactivation)
        {
            try
            {
                // GetDocs is a format string: {0} is the value, {1} the unit, {2} the user id and
                // {3} the key, each escaped.
                var url = string.Format(Config.Instance.GetDocs, EscapeQueryValue(value), EscapeQueryValue(unit), iduser,EscapeQueryValue(cleactivation));

                var response = await _httpClient.GetAsync(url);

                // Only an exact 200 yields the document list. Any other status throws
                // GetDocumentException, which the catch passes on unchanged.
                if (response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.OK)
                { 
                    var responseString = await response.Content.ReadAsStringAsync();

                    return JsonConvert.DeserializeObject<List<DocumentModel>>(responseString);

                }
                else
                {
                    throw new GetDocumentException();

                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<string> DownloadFileAsync(string file, string docName, bool isDocDevice, int iduser, string cleactivation)
        {
            try
            {
                // A separate client is built for this download, so the binary fetch does not go
                // through _httpClient.
                var httpClient = new HttpClient(new HttpClientHandler());
                // DownloadDoc takes, in order, the file, the flag, the user id and the escaped
                // key. The bool is formatted as "True" or "False", so isDocDevice true puts True
                // in place of {1}.
                var uri = string.Format(Config.Instance.DownloadDoc, file,isDocDevice, iduser, EscapeQueryValue(cleactivation));
                var response = await httpClient.GetAsync(new Uri(uri));

                if (response.IsSuccessStatusCode && response.StatusCode == HttpStatusCode.OK)
                {
                    // The whole file is buffered in memory and passed with docName to the
                    // IDownloader that DependencyService resolves. The string that call returns
                    // becomes this method's result.
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    return await DependencyService.Get<IDownloader>().DownloadFile(bytes, docName);

                }
                else
                {
                    // Statuses other than 200 end as DownloadFileException, before any bytes reach
                    // the downloader.
                    throw new DownloadFileException();

                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public async Task<bool> SaveExceptionDevice(DeviceExceptionModel deviceexception)
        {
            try
            {

                var uri = new Uri(string.Format(Config.Instance.PostDeviceExceptionURL, string.Empty));

                var json = JsonConvert.SerializeObject(deviceexception);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save tache exception device ");

                // Device exception reports use the 201/202 rule and report any other status as
                // false.
                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {

                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }
        //Historique App

        public async Task<bool> InsertHisto(HistoriqueModel historique)
        {
            try
            {

                // The history record goes to PostHistoURL with the same {0} handling and boolean
                // result as the other savers.
                var uri = new Uri(string.Format(Config.Instance.PostHistoURL, string.Empty));

                var json = JsonConvert.SerializeObject(historique);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save HISTORIQUE App ");

                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {

                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }
        //Post HistoriqueSynchro
        public async Task<bool> PostHistoSynchro(HistoriqueSynchroModel historiquesynchro)
        {
            try
            {

                // Sync history follows the same pattern: JSON body, shared client, true only for
                // 201 or 202.
                var uri = new Uri(string.Format(Config.Instance.PostHistoSynchroURL, string.Empty));

                var json = JsonConvert.SerializeObject(historiquesynchro);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(uri, content);



                var responseString = await response.Content.ReadAsStringAsync();

                System.Diagnostics.Debug.WriteLine("DEBUG save HISTORIQUE Synchro ");

                if (response.StatusCode == HttpStatusCode.Accepted || response.StatusCode == HttpStatusCode.Created)
                {

                    return true;

                }
                else
                {
                    return false;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
    }
}
