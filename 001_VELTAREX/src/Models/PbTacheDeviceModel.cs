/*
 * SQLite row model for the pbTacheDevice table, with an auto-increment key and a shallow Clone.
 */
using SQLite;
using System;

namespace VELTAREX.Models
{
    [Table("pbTacheDevice")]
    public class PbTacheDeviceModel :  ICloneable
    {
        [AutoIncrement]
        [PrimaryKey]
        public virtual int Id { get; set; }

        public virtual int IdTache { get; set; }

        public virtual string ID_PB { get; set; }

        public virtual int Iduser { get; set; }

        public virtual DateTime? Date_declaration { get; set; }

        public virtual bool IsSynchronized { get; set; }

        public virtual int Statut { get; set; }

        /// <summary>
        /// MemberwiseClone copies every field, Id included; all members are value types or strings,
        /// so the copy shares no mutable state with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

}
