using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SQLite;
using VELTAREX.Models;
using VELTAREX.Services;
using Xamarin.Forms;

namespace VELTAREX.Repositories
{
    /// <summary>
    /// SQLite-net repository of one model, on the connection the platform's ISQLite hands out.
    /// </summary>
    public class Repository<T> : IRepository<T> where T : class, new()
    {
        private SQLiteAsyncConnection _connection;

        private SQLiteAsyncConnection Connection
        {
            get { return _connection ?? (_connection = DependencyService.Get<ISQLite>().GetConnection()); }
        }

        /// <summary>
        /// Only the user repository's InitDatabase is called, so it creates the tables of every model.
        /// </summary>
        public void InitDatabase()
        {
            var connection = Connection.GetConnection();
            using (connection.Lock())
            {
                connection.CreateTables(CreateFlags.None, typeof(UserModel), typeof(AppointmentSql), typeof(PbTacheModel),
                    typeof(PbTacheDeviceModel), typeof(ActionPhotoModel), typeof(ActionPlanModel), typeof(ActionCommentModel),
                    typeof(ActionEscaladeModel), typeof(FichierMesureModel), typeof(LibellePhotoModel), typeof(ProbPhotoModel),
                    typeof(ProbMesureModel), typeof(DeviceExceptionModel));
            }
        }

        public void DisposeDbConnectionAsync()
        {
            _connection?.CloseAsync();
            _connection = null;
        }

        public Task<List<T>> Get()
        {
            return Connection.Table<T>().ToListAsync();
        }

        public Task<T> Get(int id)
        {
            return Connection.FindAsync<T>(id);
        }

        public async Task<bool> IsTableEmpty()
        {
            return await Connection.Table<T>().CountAsync() == 0;
        }

        public Task<int> Insert(T entity)
        {
            return Connection.InsertAsync(entity);
        }

        public Task<int> InsertOrUpdate(T entity)
        {
            return Connection.InsertOrReplaceAsync(entity);
        }

        public Task<int> Update(T entity)
        {
            return Connection.UpdateAsync(entity);
        }

        public Task<int> Delete(T entity)
        {
            return Connection.DeleteAsync(entity);
        }

        public Task<int> DeleteAll(TableMapping table)
        {
            return Connection.DeleteAllAsync(table);
        }

        public Task<T> Get(Expression<Func<T, bool>> predicate)
        {
            return Connection.FindAsync(predicate);
        }

        public Task<List<T>> Get<TValue>(Expression<Func<T, bool>> predicate = null, Expression<Func<T, TValue>> orderBy = null)
        {
            var query = AsQueryable();
            if (predicate != null)
                query = query.Where(predicate);
            if (orderBy != null)
                query = query.OrderBy(orderBy);
            return query.ToListAsync();
        }

        public AsyncTableQuery<T> AsQueryable()
        {
            return Connection.Table<T>();
        }

        public async Task<IList<T>> ExecuteQuery(string query)
        {
            return await Connection.QueryAsync<T>(query);
        }

        public async Task<IList<object>> ExecuteAnyQuery(Type of, string query)
        {
            return await Connection.QueryAsync(await Connection.GetMappingAsync(of), query);
        }
    }
}
