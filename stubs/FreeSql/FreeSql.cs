// Stand-in for the FreeSql package (and FreeSql.Provider.SqlServer's bulk copy), which the NuGet registry here
// does not serve. It holds only the members that IxvoLio.Abp.FreeSql calls and hands the work to linq2db over a
// real database (SQLite, or SQL Server through Microsoft.Data.SqlClient). Lazy loading of navigation members
// (UseLazyLoading) is not part of it; its Async methods finish their work before they return, but for
// ExecuteSqlBulkCopyAsync, which runs on the thread pool.
using FreeSql;
using FreeSql.Internal;
using LinqToDB.Data;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Linq.Expressions;

/// <summary>
/// 一个数据库的 FreeSql 连接
/// </summary>
public interface IFreeSql : IDisposable
{
    IInsert<T1> Insert<T1>(T1 source) where T1 : class;
    IInsert<T1> Insert<T1>(T1[] source) where T1 : class;
    IInsert<T1> Insert<T1>(IEnumerable<T1> source) where T1 : class;
    IDelete<T1> Delete<T1>() where T1 : class;
    /// <param name="dywhere">主键值，主键值数组，实体，实体数组(仅作条件)</param>
    IDelete<T1> Delete<T1>(object dywhere) where T1 : class;
    IUpdate<T1> Update<T1>() where T1 : class;
    /// <param name="dywhere">主键值，主键值数组，实体，实体数组(仅作条件)</param>
    IUpdate<T1> Update<T1>(object dywhere) where T1 : class;
    ISelect<T1> Select<T1>() where T1 : class;
    IAdo Ado { get; }
    /// <summary>
    /// 在事务中执行：期间本连接的所有操作都用该事务，正常返回则提交，抛出异常则回滚并重新抛出
    /// </summary>
    void Transaction(Action handler);
    void Transaction(IsolationLevel isolationLevel, Action handler);
}

namespace FreeSql
{
    /// <summary>
    /// 数据库类型
    /// </summary>
    public enum DataType { SqlServer, Sqlite }

    /// <summary>
    /// 构建 IFreeSql
    /// </summary>
    public class FreeSqlBuilder
    {
        private DataType dataType;
        private string connectionString;
        private bool entityFromDbFirst;

        public FreeSqlBuilder UseConnectionString(DataType dataType, string connectionString)
        {
            this.dataType = dataType;
            this.connectionString = connectionString;
            return this;
        }

        /// <summary>
        /// 从数据库结构读取实体的主键和自增列
        /// </summary>
        public FreeSqlBuilder UseConfigEntityFromDbFirst(bool value)
        {
            entityFromDbFirst = value;
            return this;
        }

        public FreeSqlBuilder UseLazyLoading(bool value) => this;

        public IFreeSql Build() => new FreeSqlProvider(dataType, connectionString, entityFromDbFirst);
    }

    public interface IAdo
    {
        /// <summary>
        /// 执行 SQL 查询，参数取自匿名对象的属性(@名称)；T 为 object/dynamic 时每行是 ExpandoObject
        /// </summary>
        List<T> Query<T>(string sql, object parms = null);
    }

    public interface ISelect<T1> where T1 : class
    {
        ISelect<T1> Where(Expression<Func<T1, bool>> exp);
        ISelect<T1> WhereIf(bool condition, Expression<Func<T1, bool>> exp);
        ISelect<T1> OrderBy<TMember>(Expression<Func<T1, TMember>> column);
        ISelect<T1> OrderBy<TMember>(bool condition, Expression<Func<T1, TMember>> column);
        ISelect<T1> OrderByDescending<TMember>(Expression<Func<T1, TMember>> column);
        /// <summary>
        /// 从这条 SQL 的结果中查询
        /// </summary>
        ISelect<T1> WithSql(string sql);
        ISelect<T1> Count(out long count);
        /// <param name="pageNumber">页码，从 1 开始</param>
        ISelect<T1> Page(int pageNumber, int pageSize);
        long Count();
        bool Any(Expression<Func<T1, bool>> exp);
        List<T1> ToList(bool includeNestedMembers = false);
        decimal Sum<TMember>(Expression<Func<T1, TMember>> column);
        TMember Max<TMember>(Expression<Func<T1, TMember>> column);
        TMember Min<TMember>(Expression<Func<T1, TMember>> column);
        double Avg<TMember>(Expression<Func<T1, TMember>> column);
        /// <summary>
        /// 按相同条件删除
        /// </summary>
        IDelete<T1> ToDelete();
    }

    public interface IInsert<T1> where T1 : class
    {
        IInsert<T1> IgnoreColumns(string[] columns);
        IInsert<T1> IgnoreColumns(Expression<Func<T1, object>> columns);
        IInsert<T1> InsertColumns(string[] columns);
        IInsert<T1> InsertColumns(Expression<Func<T1, object>> columns);
        int ExecuteAffrows();
        Task<int> ExecuteAffrowsAsync();
        /// <summary>
        /// 插入并返回(最后一行的)自增值
        /// </summary>
        long ExecuteIdentity();
        Task<long> ExecuteIdentityAsync();
        /// <summary>
        /// 插入并返回数据库中的这些行(自增值已填)
        /// </summary>
        List<T1> ExecuteInserted();
        Task<List<T1>> ExecuteInsertedAsync();
    }

    public interface IUpdate<T1> where T1 : class
    {
        IUpdate<T1> Where(Expression<Func<T1, bool>> exp);
        IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> column, TMember value);
        /// <summary>
        /// 表达式开头的实体成员是要修改的列，表达式是它的新值，如 x => x.Clicks + 1
        /// </summary>
        IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> exp);
        /// <summary>
        /// 按主键更新这个实体的其他列
        /// </summary>
        IUpdate<T1> SetSource(T1 source);
        /// <param name="tempPrimarys">代替主键作为条件的列 x => new { x.A, x.B }</param>
        IUpdate<T1> SetSource(IEnumerable<T1> source, Expression<Func<T1, object>> tempPrimarys = null);
        /// <param name="ignore">返回 true 的值不更新</param>
        IUpdate<T1> SetSourceIgnore(T1 source, Func<object, bool> ignore);
        IUpdate<T1> UpdateColumns(Expression<Func<T1, object>> columns);
        IUpdate<T1> IgnoreColumns(Expression<Func<T1, object>> columns);
        int ExecuteAffrows();
        /// <summary>
        /// 更新并返回更新后的行
        /// </summary>
        List<T1> ExecuteUpdated();
    }

    public interface IDelete<T1> where T1 : class
    {
        IDelete<T1> Where(Expression<Func<T1, bool>> exp);
        IDelete<T1> Where(T1 item);
        IDelete<T1> Where(IEnumerable<T1> items);
        /// <summary>
        /// 没有条件时不删除任何行
        /// </summary>
        int ExecuteAffrows();
        Task<int> ExecuteAffrowsAsync();
    }

    public static class SqlServerBulkCopyExtensions
    {
        /// <summary>
        /// 批量插入(linq2db BulkCopy；SqlServer 上即 SqlBulkCopy)
        /// </summary>
        public static void ExecuteSqlBulkCopy<T>(this IInsert<T> insert, SqlBulkCopyOptions copyOptions = SqlBulkCopyOptions.Default, int? batchSize = null, int? bulkCopyTimeout = null) where T : class
        {
            ((InsertProvider<T>)insert).BulkCopy(new BulkCopyOptions
            {
                KeepIdentity = copyOptions.HasFlag(SqlBulkCopyOptions.KeepIdentity),
                CheckConstraints = copyOptions.HasFlag(SqlBulkCopyOptions.CheckConstraints),
                FireTriggers = copyOptions.HasFlag(SqlBulkCopyOptions.FireTriggers),
                TableLock = copyOptions.HasFlag(SqlBulkCopyOptions.TableLock),
                KeepNulls = copyOptions.HasFlag(SqlBulkCopyOptions.KeepNulls),
                MaxBatchSize = batchSize,
                BulkCopyTimeout = bulkCopyTimeout,
            });
        }

        public static Task ExecuteSqlBulkCopyAsync<T>(this IInsert<T> insert, SqlBulkCopyOptions copyOptions = SqlBulkCopyOptions.Default, int? batchSize = null, int? bulkCopyTimeout = null) where T : class
        {
            return Task.Run(() => insert.ExecuteSqlBulkCopy(copyOptions, batchSize, bulkCopyTimeout));
        }
    }
}
