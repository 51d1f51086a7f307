/*
 * Calendar item for the Telerik calendar. Through IAppointment the control reads StartDate,
 * EndDate, Title, Detail, Color and IsAllDay; the other properties are extra values that only the
 * app's own code can reach.
 */
using System;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;

namespace VELTAREX.Models
{
    public class Appointment : IAppointment
    {
        public virtual int Id_tache
        {
            get;
            set;
        }

        /// <summary>
        /// Nothing here checks that EndDate is after StartDate, so callers must set the two
        /// consistently.
        /// </summary>
        public virtual DateTime StartDate
        {
            get;
            set;
        }

        public virtual DateTime EndDate
        {
            get;
            set;
        }

        public virtual Color Color
        {
            get;
            set;
        }

        public virtual string Detail
        {
            get;
            set;
        }

        public virtual string Title
        {
            get;
            set;
        }

        public virtual bool IsAllDay
        {
            get;
            set;
        }

        public virtual int Statut_tache
        {
            get;
            set;
        }

        public virtual int Id_chef_equipe
        {
            get;
            set;
        }

        public virtual int Id_user_device
        {
            get;
            set;
        }

        public virtual bool IsPlaning
        {
            get;
            set;
        }

        public virtual bool IsManyDay
        {
            get;
            set;
        }
    }
}
