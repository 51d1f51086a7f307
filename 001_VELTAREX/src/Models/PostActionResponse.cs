/*
 * Plain response shape made of a status code, a title and a task id.
 */
namespace VELTAREX.Models
{
    public class PostActionResponse
    {
        public int Statut { get; set; }
        public string Title { get; set; }
        public int Idtache { get; set; }
    }
}
