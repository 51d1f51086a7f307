/*
 * Display row with task id, title, color text, and IsHisto held as a string.
 */
namespace VELTAREX.Models
{
    public class TacheToDisplay
    {
        public virtual int Id_tache { get; set; }

        public virtual string Title { get; set; }

        public virtual string Color { get; set; }

        public virtual string IsHisto { get; set; }
    }
}
