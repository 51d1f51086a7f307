/*
 * Defines the rows that SQLite-net maps to local tables: comments, escalations, photos, photo
 * labels, measurement files, plans, and logs of failed photos, failed measurement files and device
 * exceptions. Each class is bound to its table by the Table attribute, and each property name
 * becomes a column. Every class has an integer auto-increment primary key that the database fills
 * on insert. The comment, escalation, photo, measurement-file and plan records all carry
 * Id_tache_trav, PB, curentcleActiv and a Statut integer, and these five classes expose Clone as a
 * shallow memberwise copy.
 */
using System;

using SQLite;

using Xamarin.Forms;

namespace VELTAREX.Models
{
    /// <summary>
    /// SQLite-net takes the table name from this string and the column names from the property
    /// names, so renaming either one makes the code point at another table or column, and rows
    /// already stored under the old name are no longer read into this class.
    /// </summary>
    [Table("commentaire")]
    public class ActionCommentModel : ICloneable
    {
        /// <summary>
        /// Leave this at 0 on a new object: SQLite assigns the key on insert, and SQLite-net writes
        /// the generated value back into the property, so it only identifies a row after the object
        /// has been saved.
        /// </summary>
        [PrimaryKey, AutoIncrement] 
        public virtual int Id_comment
        {
            get;
            set;
        }

        public virtual int Id_resp_comment
        {
            get;
            set;
        }

        public virtual string Comment
        {
            get;
            set;
        }

        public virtual string Type_comment
        {
            get;
            set;
        }

        /// <summary>
        /// Coordinates are stored as text, so the column accepts any string, and parsing or
        /// formatting the numbers is left to the caller.
        /// </summary>
        public virtual string Latitude
        {
            get;
            set;
        }

        public virtual string Longitude
        {
            get;
            set;
        }

        /// <summary>
        /// This DateTime is not nullable, so a record built without setting it holds
        /// DateTime.MinValue rather than null.
        /// </summary>
        public virtual DateTime Date_comment
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
             get;
             set;
        }

        public virtual int Statut
        {
            get;
            set;
        }

        public virtual string curentcleActiv
        {
            get;
            set;
        }

        public virtual string PB
        {
            get;
            set;
        }

        public virtual string id_Technique
        {
            get;
            set;
        }

        /// <summary>
        /// MemberwiseClone copies every property, and each one here is an int, a DateTime or an
        /// immutable string, so later edits to the copy never reach the original. The copy keeps
        /// the same Id_comment, so calling Update on it writes to the original's row.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Same column layout as the comment record, but keyed by Id_interruption and using
    /// Type_escalade and Date_escalade in place of the comment's type and date.
    /// </summary>
    [Table("escalades")]
    public class ActionEscaladeModel :  ICloneable
    {
        [PrimaryKey, AutoIncrement]
        public virtual int Id_interruption
        {
            get;
            set;
        }

        public virtual int Id_resp_escalade
        {
            get;
            set;
        }

        public virtual string Type_escalade
        {
            get;
            set;
        }

        public virtual string Comment
        {
            get;
            set;
        }

        public virtual string Latitude
        {
            get;
            set;
        }

        public virtual string Longitude
        {
            get;
            set;
        }

        public virtual DateTime Date_escalade
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual int Statut
        {
            get;
            set;
        }

        public virtual string curentcleActiv
        {
            get;
            set;
        }

        public virtual string PB
        {
            get;
            set;
        }

        public virtual string id_Technique
        {
            get;
            set;
        }

        /// <summary>
        /// Shallow copy that keeps Id_interruption; since every member is a value type or a string,
        /// the copy shares no mutable state with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Photo row that pairs Nom_photo and Type_photo with the same comment, coordinate, date,
    /// Statut and linking columns as the comment record.
    /// </summary>
    [Table("photos")]
    public class ActionPhotoModel :  ICloneable
    {
        [PrimaryKey, AutoIncrement] 
        public virtual int Id_photo
        {
            get;
            set;
        }

        public virtual int Id_resp_photo
        {
            get;
            set;
        }

        public virtual string Nom_photo
        {
            get;
            set;
        }

        public virtual string Type_photo
        {
            get;
            set;
        }

        public virtual string Comment
        {
            get;
            set;
        }

        public virtual string Latitude
        {
            get;
            set;
        }

        public virtual string Longitude
        {
            get;
            set;
        }

        public virtual DateTime Date_photo
        {
            get;
            set;
        }

        public virtual string PB
        {
            get;
            set;
        } 

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual int Statut
        {
            get;
            set;
        }

        public string curentcleActiv
        {
            get;
            set;
        }

        public virtual string id_Technique
        {
            get;
            set;
        }

        /// <summary>
        /// Shallow copy with the same Id_photo, so an Update issued through the copy targets the
        /// original's row.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Unlike the action records, this table has no Statut, curentcleActiv or date column and no
    /// Clone. Each row pairs Libelle_photo and Detail_photo with a Type_photo and the PB,
    /// Id_tache_trav and Id_Technique values.
    /// </summary>
    [Table("libelle_photo")]
    public class LibellePhotoModel
    {
        [PrimaryKey, AutoIncrement] 
        public virtual int Id
        {
            get;
            set;
        }

        public virtual string Libelle_photo
        {
            get;
            set;
        }

        public virtual string Detail_photo
        {
            get;
            set;
        }

        public virtual string Type_photo
        {
            get;
            set;
        }

        public virtual string PB
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual string Id_Technique
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Measurement-file row with Libelle_fichier and Detail_fichier; unlike the other action
    /// records it has no coordinate columns and no technique id column.
    /// </summary>
    [Table("fichier_mesure")]
    public class FichierMesureModel :  ICloneable
    {
        [PrimaryKey, AutoIncrement]
        public virtual int Id
        {
            get;
            set;
        }

        public virtual int Statut
        {
            get;
            set;
        }

        public virtual int Id_resp_fichier
        {
            get;
            set;
        }

        public virtual string Detail_fichier
        {
            get;
            set;
        }

        public virtual string Libelle_fichier
        {
            get;
            set;
        }

        public virtual string Type_fichier
        {
            get;
            set;
        }

        public virtual string Nom_fichier
        {
            get;
            set;
        }

        public virtual DateTime Date_fichier
        {
            get;
            set;
        }

        public virtual string PB
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual string curentcleActiv
        {
            get;
            set;
        }
        
        /// <summary>
        /// Shallow copy that keeps the same Id, so the copy and the original refer to one database
        /// row.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Plan row whose image is referenced by Nom_photo_plan; its other columns match the comment
    /// record.
    /// </summary>
    [Table("plans")]
    public class ActionPlanModel :  ICloneable
    {
        [PrimaryKey, AutoIncrement]
        public virtual int Id_plan
        {
            get;
            set;
        }

        public virtual int Id_resp_plan
        {
            get;
            set;
        }

        public virtual string Nom_photo_plan
        {
            get;
            set;
        }

        public virtual string Type_plan
        {
            get;
            set;
        }

        public virtual string Comment
        {
            get;
            set;
        }

        public virtual string Latitude
        {
            get;
            set;
        }

        public virtual string Longitude
        {
            get;
            set;
        }

        public virtual DateTime Date_plan
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual int Statut
        {
            get;
            set;
        }

        public virtual string curentcleActiv
        {
            get;
            set;
        }

        public virtual string Id_technique
        {
            get;
            set;
        }

        public virtual string PB
        {
            get;
            set;
        }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Same shape as ProbMesureModel: an Active flag, the item's own date and a Date_synchro, plus
    /// Type_erreur, Message and Libelle text. Neither class can be cloned.
    /// </summary>
    [Table("prob_photos")]
    public class ProbPhotoModel
    {
        [PrimaryKey, AutoIncrement] 
        public virtual int Id
        {
            get;
            set;
        }

        public virtual int Id_resp_photo
        {
            get;
            set;
        }

        public virtual string  Nom_photo
        {
            get;
            set;
        }

        public virtual bool Active
        {
            get;
            set;
        }

        public virtual DateTime Date_photo
        {
            get;
            set;
        }

        public virtual DateTime Date_synchro
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual string Type_erreur
        {
            get;
            set;
        }

        public virtual string Message
        {
            get;
            set;
        }

        public virtual string Libelle
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Device exception row that stores the error code and its texts next to Interface, Marque and
    /// Version_android as free text, plus two timestamps, Date_exception and Date_synchro.
    /// </summary>
    [Table("device_exception")]
    public class DeviceExceptionModel
    {
        [PrimaryKey, AutoIncrement] 
        public virtual int Id
        {
            get;
            set;
        }

        public virtual int Id_user
        {
            get;
            set;
        }

        public virtual string Code_ER
        {
            get;
            set;
        }

        public virtual string Libelle
        {
            get;
            set;
        }

        public virtual DateTime Date_exception
        {
            get;
            set;
        }

        public virtual DateTime Date_synchro
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual string Explication
        {
            get;
            set;
        }

        public virtual string Message
        {
            get;
            set;
        }

        public virtual string Interface
        {
            get;
            set;
        }

        public virtual string Marque
        {
            get;
            set;
        }

        public virtual string Version_android
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Mirrors ProbPhotoModel, with Id_resp_fichier, Nom_fichier and Date_fichier in place of the
    /// photo fields.
    /// </summary>
    [Table("prob_fichier_mesure")]
    public class ProbMesureModel
    {
        [PrimaryKey, AutoIncrement] 
        public virtual int Id
        {
            get;
            set;
        }

        public virtual int Id_resp_fichier
        {
            get;
            set;
        }

        public virtual string  Nom_fichier
        {
            get;
            set;
        }

        public virtual bool Active
        {
            get;
            set;
        }

        public virtual DateTime Date_fichier
        {
            get;
            set;
        }

        public virtual DateTime Date_synchro
        {
            get;
            set;
        }

        public virtual int Id_tache_trav
        {
            get;
            set;
        }

        public virtual string Type_erreur
        {
            get;
            set;
        }

        public virtual string Message
        {
            get;
            set;
        }

        public virtual string Libelle
        {
            get;
            set;
        }
    }
}
