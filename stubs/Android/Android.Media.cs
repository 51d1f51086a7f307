// Stands in for Mono.Android's Android.Media.ExifInterface: the tags are written into the JPEG through Magick.NET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImageMagick;

namespace Android.Media
{
    public class ExifInterface : IDisposable
    {
        public const string TagDatetimeDigitized = "DateTimeDigitized";
        public const string TagDatetimeOriginal = "DateTimeOriginal";
        public const string TagGpsLatitude = "GPSLatitude";
        public const string TagGpsLongitude = "GPSLongitude";
        public const string TagGpsAltitude = "GPSAltitude";
        public const string TagGpsLatitudeRef = "GPSLatitudeRef";
        public const string TagGpsLongitudeRef = "GPSLongitudeRef";
        public const string TagGpsAltitudeRef = "GPSAltitudeRef";

        private readonly string _filename;
        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>();

        public ExifInterface(string filename)
        {
            if (!System.IO.File.Exists(filename))
                throw new System.IO.FileNotFoundException(filename);
            _filename = filename;
        }

        public void SetAttribute(string tag, string value)
        {
            _attributes[tag] = value;
        }

        public void SaveAttributes()
        {
            using (var image = new MagickImage(_filename))
            {
                var profile = image.GetExifProfile() ?? new ExifProfile();
                foreach (var a in _attributes)
                {
                    // Only these tags are written; other tags set through SetAttribute are dropped
                    // without error, while Android's ExifInterface saves every tag it supports.
                    switch (a.Key)
                    {
                        case TagDatetimeDigitized: profile.SetValue(ExifTag.DateTimeDigitized, a.Value); break;
                        case TagDatetimeOriginal: profile.SetValue(ExifTag.DateTimeOriginal, a.Value); break;
                        case TagGpsLatitude: profile.SetValue(ExifTag.GPSLatitude, Rationals(a.Value)); break;
                        case TagGpsLongitude: profile.SetValue(ExifTag.GPSLongitude, Rationals(a.Value)); break;
                        case TagGpsAltitude: profile.SetValue(ExifTag.GPSAltitude, Rationals(a.Value)[0]); break;
                        case TagGpsLatitudeRef: profile.SetValue(ExifTag.GPSLatitudeRef, a.Value); break;
                        case TagGpsLongitudeRef: profile.SetValue(ExifTag.GPSLongitudeRef, a.Value); break;
                        case TagGpsAltitudeRef: profile.SetValue(ExifTag.GPSAltitudeRef, byte.Parse(a.Value, CultureInfo.InvariantCulture)); break;
                    }
                }
                image.SetProfile(profile);
                // Keeps the picture's own JPEG quality.
                image.Write(_filename);
            }
        }

        /// <summary>"48/1,51/1,23760/1000," as rationals.</summary>
        private static Rational[] Rationals(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split('/'))
            .Select(p => new Rational(uint.Parse(p[0], CultureInfo.InvariantCulture), uint.Parse(p[1], CultureInfo.InvariantCulture)))
            .ToArray();

        public void Dispose()
        {
        }
    }
}
