/*
 * Internal class with no members, so it holds no data and is visible only within the assembly.
 */
using SQLite;

namespace VELTAREX.Models
{
    class SQliteDatabaseModel
    {
    }
}
