// Stands in for Xamarin.Forms.Maps' Geocoder and Xamarin.FormsMaps.Init: forward geocoding answered from the
// phone's address list, setting PHONE_ADDRESSES ("address=lat,lon" entries separated by ';'; an address matches
// when it is the same text, ignoring case and surrounding spaces). Init must have run first, as on a phone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin
{
    public static class FormsMaps
    {
        internal static bool IsInitialized;

        public static void Init(object activity, object bundle)
        {
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Maps
{
    public class Geocoder
    {
        public Task<IEnumerable<Position>> GetPositionsForAddressAsync(string address)
        {
            if (!FormsMaps.IsInitialized)
            {
                throw new InvalidOperationException("Xamarin.FormsMaps.Init() must be called before the Geocoder is used");
            }
            var positions = new List<Position>();
            foreach (var entry in (Environment.GetEnvironmentVariable("PHONE_ADDRESSES") ?? "").Split(';'))
            {
                var separator = entry.LastIndexOf('=');
                if (separator > 0 && string.Equals(entry.Substring(0, separator).Trim(), address.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    var latLon = entry.Substring(separator + 1).Split(',');
                    positions.Add(new Position(double.Parse(latLon[0], CultureInfo.InvariantCulture), double.Parse(latLon[1], CultureInfo.InvariantCulture)));
                }
            }
            return Task.FromResult<IEnumerable<Position>>(positions);
        }
    }
}
