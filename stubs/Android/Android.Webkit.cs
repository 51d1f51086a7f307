// Stands in for Mono.Android's Android.Webkit.MimeTypeMap: file extensions and the MIME types the phone knows.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Android.Webkit
{
    public class MimeTypeMap
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            ["pdf"] = "application/pdf",
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["png"] = "image/png",
            ["gif"] = "image/gif",
            ["bmp"] = "image/bmp",
            ["txt"] = "text/plain",
            ["csv"] = "text/csv",
            ["htm"] = "text/html",
            ["html"] = "text/html",
            ["xml"] = "text/xml",
            ["doc"] = "application/msword",
            ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel",
            ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["ppt"] = "application/vnd.ms-powerpoint",
            ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ["zip"] = "application/zip",
            ["mp4"] = "video/mp4"
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>The extension after the last dot of the file name in the URL, or "" when there is none.</summary>
        public static string GetFileExtensionFromUrl(string url)
        {
            var m = Regex.Match(url ?? "", @"\.([A-Za-z0-9_\-]+)(?:[?#].*)?$");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>Null for a type no app of the phone opens.</summary>
        public string GetMimeTypeFromExtension(string extension) => extension != null && Types.TryGetValue(extension.ToLowerInvariant(), out var type) ? type : null;
    }
}
