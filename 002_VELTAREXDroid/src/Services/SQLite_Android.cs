/*
 * Opens an async SQLite connection to a database file in the app's personal folder. An empty file
 * is created first when none exists, and each call returns a new connection object.
 */
using System.IO;
using VELTAREX.Services;
using SQLite;

namespace VELTAREX.Droid.Services
{
    public class SQLite_Android : ISQLite
    {
        public SQLite_Android() { }
        public SQLiteAsyncConnection GetConnection()
        {
            var sqliteFilename = "VELTAREX.sqlite";
            // On Android, SpecialFolder.Personal resolves to the app's private files directory.
            string documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            var path = Path.Combine(documentsPath, sqliteFilename);
            
            if (!File.Exists(path))
            {
                // Creates an empty file when the database does not exist yet, and closes it.
                var s = new FileStream(path, FileMode.OpenOrCreate);
                s.Dispose();
            }

            return new SQLiteAsyncConnection(path);
        }
    }
}
