/*
 * SQLite row model for the actions table, holding task identifiers, date ranges, location text,
 * status codes and per-action counters. sqlite-net maps each public property that has a getter and
 * a setter to a column of the same name. The virtual properties can be overridden in subclasses
 * without changing the mapping.
 */
using System;


using SQLite;
using Telerik.XamarinForms.DataControls.Scheduler;

namespace VELTAREX.Models
{
    /// <summary>
    /// The table name comes from this attribute, not the class name, so any query on these rows
    /// must refer to actions.
    /// </summary>
    [Table("actions")]
    public class AppointmentSql
    {
        public AppointmentSql()
        {
        }
        /// <summary>
        /// SQLite assigns Id on insert because of AutoIncrement; a new object holds 0 until it is
        /// inserted.
        /// </summary>
        [AutoIncrement]
        [PrimaryKey]
        public virtual int Id { get; set; }


        public virtual int Id_tache_parent { get; set; }

        public virtual int Id_tache { get; set; }

        /// <summary>
        /// A non-nullable date that is never set is stored as DateTime.MinValue, unlike the
        /// nullable dates, which store NULL.
        /// </summary>
        public virtual DateTime StartDate { get; set; }

        public virtual DateTime EndDate { get; set; }

        public virtual DateTime DateDebutZT { get; set; }

        public virtual DateTime DateFinZT { get; set; }

        /// <summary>
        /// Nullable, so a row that has no value here stores NULL instead of a default date.
        /// </summary>
        public virtual DateTime? DateSynchro { get; set; }

        public virtual string Departement { get; set; }

        public virtual string ID_RGT { get; set; }

        public virtual string Detail { get; set; }

        public virtual string Title { get; set; }

        public virtual string Nature_tache { get; set; }

        public virtual string NumeroFciAcces { get; set; }

        public virtual int Statut_tache { get; set; }

        public virtual string Color { get; set; }

        public virtual string Adresse { get; set; }

        public virtual string CodeInsee { get; set; }

        public virtual int Type_tache { get; set; }

        public virtual string Type_production { get; set; }

        public virtual string Nom_rgt { get; set; }
        public virtual string Order { get; set; }

        public virtual int Nb_el_zt { get; set; }

        public virtual string Localite { get; set; }

        public virtual int Id_chef_equipe { get; set; }

        public virtual int Id_conducteur_travaux { get; set; }

        public virtual int Id_user_device { get; set; }

        public virtual DateTime? Date_enr_tache_device { get; set; }
        public virtual DateTime? DateRealisation { get; set; }
        public virtual DateTime? DateInterruptionSuspension { get; set; }

        public virtual string Latitude { get; set; }
        public virtual string Longitude { get; set; }

        public virtual string Ref_action_tvx { get; set; }

        /// <summary>
        /// These two properties are not virtual, but because they are public with a getter and a
        /// setter they are still mapped to columns.
        /// </summary>
        public bool isconflit { get; set; }

        public string curentcleActiv { get; set; }

        public virtual bool IsSynchronized { get; set; }

        /// <summary>
        /// The five counters are plain integers saved with the row; nothing in this class keeps
        /// them in step with any related records.
        /// </summary>
        public virtual int ActionPhotoCount { get; set; }

        public virtual int ActionPlanCount { get; set; }

        public virtual int ActionCommentaireCount { get; set; }

        public virtual int ActionEscaladeCount { get; set; }

        public virtual int ActionFilesCount { get; set; }
        public virtual DateTime? Date_annulation { get; set; }

    }
}
