/*
 * SQLite row model for the pbsTache table, keyed by an auto-increment Id and linked to a task
 * through IdTache.
 */
using SQLite;
namespace VELTAREX.Models
{
    [Table("pbsTache")]
    public class PbTacheModel
    {
        [AutoIncrement]
        [PrimaryKey]
        public virtual int Id { get; set; }

        public virtual int IdTache { get; set; }

        public virtual string IPON_PT { get; set; }

        public virtual bool IsRealised { get; set; }

        public virtual int Ordre { get; set; }
    }
}
