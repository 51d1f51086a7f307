/*
 * Declares one method that returns an SQLiteAsyncConnection for sqlite-net data access.
 */
using SQLite;

namespace VELTAREX.Services
{
    public interface ISQLite
    {
        SQLiteAsyncConnection GetConnection();
    }
}
