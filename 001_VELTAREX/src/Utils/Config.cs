/*
 * Turns a short server code into the API base URL and the endpoint URLs the app calls, held on one
 * shared instance reached through Instance. Encode checks a code and pads it with the separator to
 * 8 or 32 characters. It then permutes the characters with swaps taken from a fixed-seed sequence
 * and splits the result into groups of four joined by the delimiter. Decode runs those steps
 * backwards. SetUrl must run before the URL fields are read: it decodes its code, fills the base
 * URL template, builds the endpoint fields from it and picks a client name from the decoded code.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace VELTAREX.Utils
{
    public class Config
    {
        #region Base Url
        /// <summary>
        /// Empty, not null, until SetUrl runs. If the code decodes to an empty string, SetUrl keeps
        /// it empty and the endpoints built from it become bare relative paths.
        /// </summary>
        public string BaseApiURL = string.Empty;
        public string BaseApiTravauxURL = string.Empty;

        /// <summary>
        /// These fields have no initializer, so each stays null until it is assigned, mostly by
        /// SetUrl.
        /// </summary>
        public string UserByURL;
        public string GetLastVersionoURL;
        public string ClientName;
        public string LoginURL;
        public string GetUserTacheURL;
        public string GetIdTacheURL;
        public string GetIdTacheTravauxURL;
        public string PostMesureErreurURL;
        public string PostTacheURL;
        public string PostActionURL;
        public string PostTachePhotoURL;
        public string PostTacheFileURL;
        public string GetLastPhotoURL;
        public string GetLastPhotoPlanURL;
        public string PostTachePlanURL;
        public string PostPhotoTacheURL;
        public string PostPhotoPlanTacheURL;
        public string PostTacheCommentURL;
        public string PostTacheEscaladeURL;
        public string PostFileTacheURL;
        public string GetLastFileURL;
        public string PhotoURL;
        public string GetDocs;
        public string DownloadDoc;
        public string PostPhotoErreurURL;
        public string PostDeviceExceptionURL;
        public string PostPBTacheDeviceURL;
        public string PostHistoURL;
        public string GetUserTacheRealizedURL;
        public string GetActionsAnnuleesURL;
        public string GetActionAnnuleeURL;
        public string GetPbByIdTache;
        public string GetPhotosByIdTache;
        public string GetPlansByIdTache;
        public string PostHistoSynchroURL;

        /// <summary>
        /// Publicly settable, so assigning it changes the object that Instance returns from then
        /// on.
        /// </summary>
        public static Config _instance { get; set; }
        /// <summary>
        /// Creates the shared Config on first read and returns that same object afterwards; its
        /// endpoint fields stay unset until SetUrl is called on it.
        /// </summary>
        public static Config Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Config();
                }
                return _instance;
            }
        }
        #endregion
        #region Qrs

        /// <summary>
        /// SetUrl inserts this into the template only for server names of five characters or fewer.
        /// </summary>
        public string _saasUrlSuffix = ".fieldsaas.example";
        /// <summary>
        /// SetUrl replaces the {serverName}, {saasName} and {tag} placeholders with parts of the
        /// decoded code.
        /// </summary>
        public string _baseUrl = "https://{serverName}{saasName}/VeltaRexDeviceWebServices{tag}/api/";
        /// <summary>
        /// Starting seed for GetShuffleExchanges. Shuffle and DeShuffle only undo each other while
        /// both use the same value, so changing it makes existing codes decode to different text.
        /// </summary>
        public int _key = 2017;
        /// <summary>
        /// A decoded tag equal to this is left out of the URL instead of being appended.
        /// </summary>
        public string _defaultTag = "00";
        /// <summary>
        /// Encode swaps '.' for this character and Decode swaps it back.
        /// </summary>
        public string _Dot = "*";
        /// <summary>
        /// FormatKey adds this as padding, and Decode removes every occurrence of it.
        /// </summary>
        public string _Separator = "#";
        /// <summary>
        /// Encode joins the four-character groups with this, and Decode strips it before
        /// unshuffling.
        /// </summary>
        public string _Delimiter = "-";
        /// <summary>
        /// Encode replaces '_' with this character and Decode restores it.
        /// </summary>
        public string _Underscore = "%";

        /// <summary>
        /// check if the key is 4 to 32 characters long and holds a "t" followed by 2 digits
        /// </summary>
        /// <param name="text"></param>
        /// <returns>
        /// true if the parameter is conform
        /// else false
        /// </returns>
        public bool IsValidKey(string text)
        {
            bool IsValid = false;
            // The upper bound of 32 keeps FormatKey's padding count from going negative.
            if (text.Length >= 4 && text.Length <= 32)
            {
                // Matches anywhere in the text and is case-sensitive, so 'dev01t00' passes and
                // 'DEV01T00' fails.
                Regex rg = new Regex("t[0-9]{2}");
                IsValid = rg.IsMatch(text);
            }
            return IsValid;
        }

        /// <summary>
        /// Advances s in place to sin(s)*10000 and returns its fractional part. The fraction lies
        /// in [0, 1) even when s is negative, so the sequence depends only on the starting value.
        /// </summary>
        public static double Seed(ref double s)
        {
            s = Math.Sin(s) * 10000;
            return s - Math.Floor(s);
        }

        /// <summary>
        /// change the parameter characteristics
        /// </summary>
        /// <param name="text"></param>
        /// <returns>
        /// transformaed string
        /// </returns>
        public string FormatKey(string text)
        {
            // Treats the last three characters as the tag part. It pads the rest with _Separator
            // to 5 characters, or to 29 when the rest is longer than 5, so the result is 8 or 32
            // long. For example, 'abct05' becomes 'abc##t05'.
            int lenght = 5;
            string textBeforeNumber = text.Substring(0, text.Length - 3);
            string number = text.Substring(text.Length - 3);

            if (textBeforeNumber.Length > 5)
            {
                lenght = 29;
            }
            // The repeat count is never negative for text that passed IsValidKey, because at most
            // 29 characters come before the tag.
            string separatorRepeated = string.Concat(Enumerable.Repeat(_Separator, (lenght - textBeforeNumber.Length)));

            return textBeforeNumber + separatorRepeated + number;

        }



        /// <summary>
        /// get the encoded base url code
        /// </summary>
        /// <param name="text"></param>
        /// <returns>
        /// the encoded code if the parameter is conform
        /// else an empty string
        /// </returns>
        public string Encode(string text)
        {
            // Returns an empty string when the prepared key fails IsValidKey.
            string Result = "";
            // Dots and underscores become single characters here, so the length check sees the
            // same length.
            text = text.Replace(".", _Dot);
            text = text.Replace("_", _Underscore);
            if (IsValidKey(text))
            {
                text = FormatKey(text);
                Result = Shuffle(text);
                // FormatKey yields 8 or 32 characters, so Length / 4 groups cover every character.
                // An 8-character key becomes two groups of four joined by '-'.
                var splittedInParts = Enumerable.Range(0, Result.Length / 4)
                    .Select(i => Result.Substring(i * 4, 4)).ToList();

                Result = string.Join(_Delimiter, splittedInParts);
            }
            return Result;
        }

        /// <summary>
        /// get the correct code from the passed parameter
        /// </summary>
        /// <param name="text"></param>
        /// <returns>
        /// the decoded code
        /// </returns>
        public string Decode(string text)
        {
            // Undoes Encode in reverse order: delimiters, then shuffle, then padding, dots and
            // underscores. The padding is removed only after DeShuffle, because removing it
            // earlier would change the length that DeShuffle uses to rebuild the swap positions.
            text = text.Replace(_Delimiter, string.Empty);
            return DeShuffle(text).Replace(_Separator, string.Empty)
                .Replace(_Dot, ".")
                .Replace(_Underscore, "_");
        }

        /// <summary>
        /// change the parameter characteristics
        /// </summary>
        /// <param name="shuffled"></param>
        /// <returns>
        /// transformaed string
        /// </returns>
        public string DeShuffle(string shuffled)
        {
            // Make array of a string
            int size = shuffled.Length;
            char[] shuffledArray = shuffled.ToCharArray();

            // Get exchange positions
            int[] arrExchangeValues = GetShuffleExchanges(size);

            // For each member of the string starting with the
            // second, go to the reverse position of the
            // corresponding exchange value and switch the two
            // values
            for (int i = 1; i < size; i++)
            {
                // This index is the one Shuffle used for the same position; with size 8 and i = 1,
                // both read entry 6. Applying the swaps from position 1 upward undoes them in the
                // opposite order to Shuffle.
                int exchange = arrExchangeValues[(size - i) - 1];
                char temp = shuffledArray[i];
                shuffledArray[i] = shuffledArray[exchange];
                shuffledArray[exchange] = temp;
            }
            return new String(shuffledArray);
        }


        /// <summary>
        /// compute the exchange positions used to shuffle the string
        /// </summary>
        /// <param name="size"></param>
        /// <returns>
        /// transformaed int array
        /// </returns>
        public int[] GetShuffleExchanges(int size)
        {
            // Size must be at least 1; a size of 0 asks for an array of length -1, which throws
            // OverflowException.
            int[] arrExchangeValues = new int[size - 1];
            // Restarting from _key on every call gives Shuffle and DeShuffle the same positions
            // for the same length.
            double preSeed = _key;
            for (int i = size - 1; i > 0; i--)
            {
                // Because the fraction is below 1, the entry for position i falls in 0..i.
                // Position size-1 is stored at index 0.
                double exchange = Math.Floor(Seed(ref preSeed) * (i + 1));
                arrExchangeValues[(size - 1) - i] = (int)exchange;
            }
            return arrExchangeValues;
        }



        /// <summary>
        /// shuffle the parameter characteristics
        /// </summary>
        /// <param name="toShuffle"></param>
        /// <returns>
        /// transformaed string
        /// </returns>
        public string Shuffle(string toShuffle)
        {
            int size = toShuffle.Length;
            char[] initialArray = toShuffle.ToCharArray();

            int[] arrExchangeValues = GetShuffleExchanges(size);

            // A Fisher-Yates pass from the last position down to 1, using the fixed exchanges
            // instead of random draws, so each length always maps to the same permutation.
            for (int i = size - 1; i > 0; i--)
            {
                int exchange = arrExchangeValues[(size - 1) - i];
                char temp = initialArray[i];
                initialArray[i] = initialArray[exchange];
                initialArray[exchange] = temp;
            }
            return new String(initialArray);
        }

        /// <summary>
        /// set all the base url api
        /// </summary>
        /// <param name="code">the base url api code used to set the url list</param>
        public void SetUrl(string code)
        {
            string finalUrl = "";
            // A decoded code such as 'dev01t05' ends with a two-character tag; everything before
            // its last three characters is the server name.
            string inputIdUrl = Decode(code);
            if (inputIdUrl != "")
            {
                string tag = inputIdUrl.Substring(inputIdUrl.Length - 2);
                // For 'dev01t00' the tag '00' equals _defaultTag and {tag} becomes empty, while
                // 'dev01t05' keeps '05'.
                if (tag == _defaultTag)
                {
                    tag = "";
                }
                // The decoded text needs at least three characters, or Substring throws.
                string server = inputIdUrl.Substring(0, inputIdUrl.Length - 3);
                finalUrl = _baseUrl;
                // Mirrors FormatKey's switch at five characters: longer names are used as they
                // are, shorter ones get _saasUrlSuffix.
                if (server.Length > 5)
                {
                    finalUrl = finalUrl.Replace("{saasName}", "");
                }
                else
                {
                    finalUrl = finalUrl.Replace("{saasName}", _saasUrlSuffix);
                }

                finalUrl = finalUrl.Replace("{tag}", tag);
                finalUrl = finalUrl.Replace("{serverName}", server);
            }

            // Decodes the code a second time, so ClientName is set even when the URL stays empty;
            // an empty decode gives 'OTHER'.
            ClientName = GetClientByServer(Decode(code));
            BaseApiURL = finalUrl;
            // Each endpoint is BaseApiURL plus a fixed path, so calling SetUrl again rebuilds all
            // of them from the new base.
            LoginURL = BaseApiURL + "User";
            UserByURL = BaseApiURL + "User/GetUserByCle";
            GetUserTacheURL = BaseApiURL + "Tache/GetByIduser";
            GetIdTacheURL = BaseApiURL + "Tache/GetById";
            GetLastVersionoURL = BaseApiURL + "Version/Get";
            PostTacheURL = BaseApiURL + "Tache/PostTache";
            PostActionURL = BaseApiURL + "Tache/PostAction";
            PostTacheFileURL = BaseApiURL + "FichierMesure/PostTacheFile";
            GetLastFileURL = BaseApiURL + "FichierMesure/GetLastId";
            PostTachePhotoURL = BaseApiURL + "Photo/PostTachePhoto";
            GetLastPhotoURL = BaseApiURL + "Photo/GetLastId";
            GetLastPhotoPlanURL = BaseApiURL + "Plan/GetLastId";
            PostFileTacheURL = BaseApiURL + "FichierMesure/UploadTacheFile";
            PostPBTacheDeviceURL = BaseApiURL + "PbTacheDevice/PostPBDevice/";
            PostMesureErreurURL = BaseApiURL + "ProbMesure/PostProbMesure";
            PostPhotoErreurURL = BaseApiURL + "ProbPhoto/PostProbPhoto";
            PostTachePlanURL = BaseApiURL + "Plan/PostTachePlan";
            PostPhotoTacheURL = BaseApiURL + "TachePhoto/UploadTachePhoto";
            PostPhotoPlanTacheURL = BaseApiURL + "TachePlan/UploadTachePlanPhoto";
            PostTacheCommentURL = BaseApiURL + "Commentaire/PostTacheCommentaire";
            PostTacheEscaladeURL = BaseApiURL + "Escalade/PostTacheEscalade";
            PhotoURL = BaseApiURL + "Tache/Upload";
            // GetDocs and DownloadDoc hold composite-format placeholders {0} to {3} and need
            // string.Format before they can be requested.
            GetDocs = BaseApiURL + "Document/GetDocs?value={0}&unit={1}&iduser={2}&cleactivation={3}";
            DownloadDoc = BaseApiURL + "Document/Get/{0}?isDocDevice={1}&iduser={2}&cleactivation={3}";
            PostDeviceExceptionURL = BaseApiURL + "DeviceException/PostDeviceException";
            PostHistoURL = BaseApiURL + "histo/PostHisto";
            GetUserTacheRealizedURL = BaseApiURL + "Tache/GetActions";
            GetActionsAnnuleesURL = BaseApiURL + "Tache/GetActionsAnnulees";
            GetActionAnnuleeURL = BaseApiURL + "Tache/GetActionAnnulee";
            GetPbByIdTache = BaseApiURL + "PbTache/GetByTache";
            GetPhotosByIdTache = BaseApiURL + "Photo/GetPhotos";
            GetPlansByIdTache = BaseApiURL + "Plan/GetPlans";
            PostHistoSynchroURL = BaseApiURL + "histosynchro/PostHistoSynchro";

        }

        /// <summary>
        /// Looks up the whole decoded code, tag included, after uppercasing it, so a listed server
        /// with a different tag gets the default.
        /// </summary>
        private string GetClientByServer(string server)
        {
            switch (server.ToUpper())
            {
                case "DEV01T00":
                    return "NORTHWIRE";
                case "IXI07T00":
                    return "NORTHWIRE";
                case "IXI08T00":
                    return "NORTHWIRE";
                case "IXI06T00":
                    return "NORTHWIRE";
                case "DEV02T02":
                    return "NORTHWIRE";
                case "DEV02T05":
                    return "FIBER";
                case "IXI10T00":
                    return "EASTLINE";
                case "IXI13T00":
                    return "EASTLINE";
                case "IXI11T00":
                    return "SOUTHCABLE";
                case "DEV02T03":
                    return "SOUTHCABLE";
                case "IXI15T00":
                    return "WESTNET";
                case "IXI14T00":
                    return "WESTNET";
                // Any code that is not listed, including an empty one, maps here.
                default:
                    return "OTHER";
            }
        }
        #endregion
    }
}
