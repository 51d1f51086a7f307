/*
 * Declares a generic repository contract over sqlite-net for entity types that are classes with a
 * parameterless constructor. It covers two void lifecycle calls, async single and list reads,
 * inserts, updates, deletes and raw SQL queries.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using SQLite;
 
namespace VELTAREX.Repositories
{
    public interface IRepository<T> where T : class, new()
    {
        void InitDatabase();
        void DisposeDbConnectionAsync();

        Task<List<T>> Get();
        Task<T> Get(int id);
        Task<bool> IsTableEmpty();
        Task<int> Insert(T entity);
        Task<int> InsertOrUpdate(T entity);
        Task<int> Update(T entity);
        Task<int> Delete(T entity);
        Task<int> DeleteAll(TableMapping table);
        Task<T> Get(Expression<System.Func<T,bool>> predicate);

        /// <summary>
        /// Both arguments are optional and default to null; TValue is the type of the sort key that
        /// orderBy selects.
        /// </summary>
        Task<List<T>> Get<TValue>(Expression<System.Func<T, bool>> predicate = null, Expression<System.Func<T, TValue>> orderBy = null);

        AsyncTableQuery<T> AsQueryable();
        Task<IList<T>> ExecuteQuery(string query);
        Task<IList<object>> ExecuteAnyQuery(System.Type of, string query);
    }
}
