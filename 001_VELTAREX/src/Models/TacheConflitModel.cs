/*
 * Plain shape with a status code, a task name and a task id.
 */
namespace VELTAREX.Models
{
    public class TacheConflitModel
    {
        public int Statut { get; set; }

        public string TacheName { get; set; }

        public int Idtache { get; set; }
    }
}
