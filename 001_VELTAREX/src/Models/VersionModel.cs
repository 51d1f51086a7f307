/*
 * Version record with no sqlite-net attributes, so, unlike the other models, it declares no table
 * name or key.
 */
using SQLite;
using System;

namespace VELTAREX.Models
{
    public class VersionModel
    {
        public virtual int Id { get; set; }

        public virtual int Id_version { get; set; }

        public virtual string Version { get; set; }

        public virtual DateTime Date_version { get; set; }

        public virtual bool Hors_Ligne { get; set; }
    }
}
