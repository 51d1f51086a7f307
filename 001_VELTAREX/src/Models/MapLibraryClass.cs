/*
 * CustomMap extends the Forms Map with a list of CustomPin, where each pin is tagged with a
 * Tache_Id. PbDataModel holds two strings, IPON and PT.
 */
using System.Collections.Generic;
using Xamarin.Forms.Maps;

namespace VELTAREX.Models
{
    public class CustomMap : Map
    {
        public List<CustomPin> CustomPins { get; set; }
        
    }

    public class CustomPin : Pin
    {
        public int Tache_Id { get; set; }
    }

    public class PbDataModel
    {
        public string IPON { get; set; }
        public string PT { get; set; }
    }
}
