/*
 * SQLite row model for the users table, holding identity, contact, login and activation fields for
 * a user on the device.
 */
using SQLite;
using System;

namespace VELTAREX.Models
{
    [Table("users")]
    public class UserModel
    {
        /// <summary>
        /// The local auto-increment key is separate from Id_user, so the same Id_user could appear
        /// in more than one row unless callers prevent it.
        /// </summary>
        [AutoIncrement]
        [PrimaryKey]
        public virtual int Id { get; set; }

        public virtual int Id_user { get; set; }

        public virtual int Statut { get; set; }

        public virtual string Nom { get; set; }

        public virtual string Prenom { get; set; }

        public virtual string Login { get; set; }

        public virtual string Tel { get; set; }

        public virtual string Email { get; set; }

        /// <summary>
        /// A bool column, stored by sqlite-net as an integer.
        /// </summary>
        public virtual bool Is_login { get; set; }

        public virtual string Cle_activation { get; set; }

        public virtual string Id_device { get; set; }

        public virtual string Password { get; set; }

        /// <summary>
        /// The three nullable dates store NULL until they are set.
        /// </summary>
        public virtual DateTime? Date_activation { get; set; }

        public virtual DateTime? Date_annulation { get; set; }

        public virtual DateTime? Date_desactivation { get; set; }
        public virtual int MsgId { get; set; }
    }
}
