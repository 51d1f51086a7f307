/*
 * Map entry that holds a Xamarin.Forms.Maps Pin in Marker, together with Id_tache and the text
 * fields Title, Detail, Adresse, Localite, Departement, ID_RGT and Nom_rgt.
 */
using Xamarin.Forms.Maps;

namespace VELTAREX.Models
{
    public class Location
    {
        /// <summary>
        /// Not virtual and never set here, so Marker stays null until a caller assigns a pin.
        /// </summary>
        public Pin Marker
        {
            get;
            set;
        }

        public virtual int Id_tache
        {
            get;
            set;
        }

        public virtual string Departement
        {
            get;
            set;
        }

        public virtual string ID_RGT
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

        public virtual string Adresse
        {
            get;
            set;
        }

        public virtual string Nom_rgt
        {
            get;
            set;
        }

        public virtual string Localite
        {
            get;
            set;
        }
    }
}
