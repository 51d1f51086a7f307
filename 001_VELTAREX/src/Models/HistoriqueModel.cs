/*
 * Plain records with no SQLite attributes. HistoriqueModel pairs the _dde and _act sets of
 * activation key, date and device id with the statuses before and after an action and a
 * Code_action. HistoriqueSynchroModel holds a user id, an activation key and an integer
 * Type_Synchro.
 */
using System;
using SQLite;
using Xamarin.Forms;

namespace VELTAREX.Models
{
    public class HistoriqueModel
    {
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
        public virtual string Cle_activation_dde
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a missing date stays null instead of becoming DateTime.MinValue.
        /// </summary>
        public virtual DateTime? Date_activation_dde
        {
            get;
            set;
        }

        public virtual string Id_device_dde
        {
            get;
            set;
        }

        public virtual DateTime? Date_demande
        {
            get;
            set;
        }

        public virtual string Cle_activation_act
        {
            get;
            set;
        }

        public virtual DateTime? Date_activation_act
        {
            get;
            set;
        }

        public virtual string Id_device_act
        {
            get;
            set;
        }

        public virtual int Statut_avant_action
        {
            get;
            set;
        }

        /// <summary>
        /// The name contains an accented letter, so code and any serializer key built from it must
        /// match it exactly.
        /// </summary>
        public virtual int Statut_après_action
        {
            get;
            set;
        }

        public virtual string Code_action
        {
            get;
            set;
        }
    }

    public class HistoriqueSynchroModel
    {
        public virtual int Id_user
        {
            get;
            set;
        }

        public virtual string Cle_activation
        {
            get;
            set;
        }

        
        public virtual int Type_Synchro
        {
            get;
            set;
        }
    }
}
