/*
 * Groups one task row with its two lists of problem rows, so they can be passed around as a single
 * object.
 */
using System;
using System.Collections.Generic;

namespace VELTAREX.Models
{
    public class TacheTravauxModel : ICloneable
    {
        public AppointmentSql Tache { get; set; }
        
        public List<PbTacheModel> PbTaches { get; set; }

        public List<PbTacheDeviceModel> PbTachesDevice { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow: the copy shares the same AppointmentSql and both lists, so a
        /// change made through either object shows in the other.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
