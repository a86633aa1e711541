using FreeSql;
using Microsoft.Data.SqlClient;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace IxvoLio.Abp.FreeSql.Interfaces
{
    /// <summary>
    /// 数据仓储(FreeSql)：默认使用第一个配置的库，可切换到其他库
    /// </summary>
    public interface IFreeSqlRepository
    {
        /// <summary>
        /// FreeSql连接
        /// </summary>
        IFreeSql FreeSql { get; }

        #region 切换数据库

        /// <summary>
        /// 切换到其他数据库执行
        /// </summary>
        void ChangeDB(byte dbIndex);

        #endregion

        #region 插入

        /// <summary>
        /// 插入 返回是否成功
        /// </summary>
        bool Insert<T>(T obj) where T : class, new();

        /// <summary>
        /// 插入 返回影响行
        /// </summary>
        Task<int> InsertAsync<T>(T obj) where T : class, new();

        /// <summary>
        /// 插入返回自增ID
        /// </summary>
        long InsertReturnId<T>(T obj) where T : class, new();

        /// <summary>
        /// 插入返回自增ID
        /// </summary>
        Task<long> InsertReturnIdAsyncT<T>(T obj) where T : class, new();

        /// <summary>
        /// 插入多条 返回是否成功
        /// </summary>
        [OverloadResolutionPriority(1)]
        bool Insert<T>(IEnumerable<T> objs) where T : class, new();

        /// <summary>
        /// 插入多条 返回影响行
        /// </summary>
        [OverloadResolutionPriority(1)]
        Task<int> InsertAsync<T>(IEnumerable<T> objs) where T : class, new();

        /// <summary>
        /// 插入多条 返回该批数据
        /// </summary>
        List<T> InsertReturnList<T>(IEnumerable<T> objs) where T : class, new();

        /// <summary>
        /// 插入多条 返回该批数据
        /// </summary>
        Task<List<T>> InsertReturnListAsync<T>(IEnumerable<T> objs) where T : class, new();

        /// <summary>
        /// 插入多条
        /// </summary>
        bool Insert<T>(params T[] objs) where T : class, new();

        /// <summary>
        /// 插入多条(SqlBulkCopy)
        /// </summary>
        void InsertExecuteSqlBulkCopy<T>(IEnumerable<T> objs, SqlBulkCopyOptions copyOptions = SqlBulkCopyOptions.Default, int? batchSize = null, int? bulkCopyTimeout = null) where T : class, new();

        /// <summary>
        /// 插入多条(SqlBulkCopy 异步)
        /// </summary>
        Task InsertSqlBulkCopyAsync<T>(IEnumerable<T> objs, SqlBulkCopyOptions copyOptions = SqlBulkCopyOptions.Default, int? batchSize = null, int? bulkCopyTimeout = null) where T : class, new();

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        bool InsertIgnoreColumns<T>(T obj, string[] ignoreColumns) where T : class, new();

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        bool InsertIgnoreColumns<T>(T obj, Expression<Func<T, object>> ignoreColumns) where T : class, new();

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        [OverloadResolutionPriority(1)]
        bool InsertIgnoreColumns<T>(IEnumerable<T> objs, string[] ignoreColumns) where T : class, new();

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        bool InsertIgnoreColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> ignoreColumns) where T : class, new();

        /// <summary>
        /// 插入指定列
        /// </summary>
        bool InsertColumns<T>(T obj, string[] insertColumns) where T : class, new();

        /// <summary>
        /// 插入指定列
        /// </summary>
        bool InsertColumns<T>(T obj, Expression<Func<T, object>> insertColumns) where T : class, new();

        /// <summary>
        /// 插入指定列
        /// </summary>
        [OverloadResolutionPriority(1)]
        bool InsertColumns<T>(IEnumerable<T> objs, string[] insertColumns) where T : class, new();

        /// <summary>
        /// 插入指定列
        /// </summary>
        bool InsertColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> insertColumns) where T : class, new();

        #endregion

        #region 删除

        /// <summary>
        /// 根据表达式删除数据
        /// </summary>
        bool DeleteByExp<T>(Expression<Func<T, bool>> exp) where T : class, new();

        /// <summary>
        /// 根据表达式删除数据
        /// </summary>
        Task<int> DeleteByExpAsync<T>(Expression<Func<T, bool>> exp) where T : class, new();

        /// <summary>
        /// 根据条件删除
        /// </summary>
        bool Delete<T>(object dywhere) where T : class, new();

        /// <summary>
        /// 根据表达式删除数据
        /// </summary>
        bool Delete<T>(Expression<Func<T, bool>> exp) where T : class, new();

        /// <summary>
        /// 指定实体删除
        /// </summary>
        bool Delete<T>(T obj) where T : class, new();

        /// <summary>
        /// 指定实体批量删除
        /// </summary>
        [OverloadResolutionPriority(1)]
        bool Delete<T>(IEnumerable<T> objs) where T : class, new();

        /// <summary>
        /// 查询后删除数据
        /// </summary>
        bool DeleteFromSelected<T>(Expression<Func<T, bool>> exp) where T : class, new();

        #endregion

        #region 修改

        /// <summary>
        /// 根据条件修改某根列的值
        /// </summary>
        bool Update<T, V>(object dywhere, Expression<Func<T, V>> column, V value) where T : class, new();

        /// <summary>
        /// 更新记录,按Id主键
        /// </summary>
        bool Update<T>(T obj) where T : class, new();

        /// <summary>
        /// 根据条件修改某根列的值
        /// </summary>
        bool Update<T, V>(Expression<Func<T, bool>> exp, Expression<Func<T, V>> column, V value) where T : class, new();

        /// <summary>
        /// 根据条件修改某根几列的值
        /// </summary>
        bool Update<T, V>(Expression<Func<T, bool>> exp, Expression<Func<T, V>> column) where T : class, new();

        /// <summary>
        /// 根据条件修改某根几列的值
        /// </summary>
        bool Update<T, V>(Expression<Func<T, bool>> exp, IEnumerable<Expression<Func<T, V>>> columnList) where T : class, new();

        /// <summary>
        /// 更新源属性
        /// </summary>
        bool UpdateSetSourceIgnore<T>(T source, Func<object, bool> ignore) where T : class, new();

        /// <summary>
        /// 更新指定列
        /// </summary>
        bool UpdateColumns<T>(T obj, Expression<Func<T, object>> columns) where T : class, new();

        /// <summary>
        /// 更新指定列
        /// </summary>
        bool UpdateColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> columns) where T : class, new();

        /// <summary>
        /// 更新忽略列
        /// </summary>
        bool IgnoreColumns<T>(T obj, Expression<Func<T, object>> ignoreColumns) where T : class, new();

        /// <summary>
        /// 更新忽略列
        /// </summary>
        bool IgnoreColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> ignoreColumns) where T : class, new();

        /// <summary>
        /// 更新的数据.实体为null的属性不会更新
        /// </summary>
        IEnumerable<T> ExecuteUpdated<T>(IEnumerable<T> objs) where T : class, new();

        #endregion

        #region 查询

        /// <summary>
        /// Sql语句人工查询
        /// </summary>
        List<dynamic> Query(string sql, object parms = null);

        /// <summary>
        /// 根据条件查询并排序
        /// </summary>
        List<T> Query<T, C>(Expression<Func<T, bool>> exp, Expression<Func<T, C>> columnExp) where T : class, new();

        /// <summary>
        /// 执行自定义SQL
        /// </summary>
        List<T> Query<T>(string sql, object parms = null) where T : class, new();

        /// <summary>
        /// 根据条件查询并排序
        /// </summary>
        List<T> Query<T, C>(Expression<Func<T, bool>> exp = null, Expression<Func<T, C>> column = null, bool AscendingOrder = true) where T : class, new();

        /// <summary>
        /// 分页查询
        /// </summary>
        List<T> QueryPage<T>(Expression<Func<T, bool>> exp, out long totalCount, int pageIndex = 1, int pageSize = 30) where T : class, new();

        /// <summary>
        /// SQL分页
        /// </summary>
        List<T> QueryPage<T>(string sql, out long totalCount, int pageIndex = 1, int pageSize = 30) where T : class, new();

        /// <summary>
        /// 根据条件查询总条数
        /// </summary>
        long Count<T>(Expression<Func<T, bool>> exp) where T : class, new();

        /// <summary>
        /// 是否存在
        /// </summary>
        bool Any<T>(Expression<Func<T, bool>> exp) where T : class, new();

        /// <summary>
        /// 根据条件查询总和
        /// </summary>
        decimal Sum<T, R>(Expression<Func<T, R>> exp) where T : class, new();

        /// <summary>
        /// 获取最大值
        /// </summary>
        decimal Max<T>(Expression<Func<T, decimal>> exp) where T : class, new();

        /// <summary>
        /// 获取最小值
        /// </summary>
        decimal Min<T>(Expression<Func<T, decimal>> exp) where T : class, new();

        /// <summary>
        /// 获取平均值
        /// </summary>
        double Avg<T, R>(Expression<Func<T, R>> exp) where T : class, new();

        #endregion

        #region 事物

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        bool Tran<T>(Action<IFreeSql> tranAct, Action<Exception> errorCallBack = null);

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        bool Tran(Func<IFreeSql, bool> tranFunc, Action<Exception> errorCallBack = null);

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        bool Tran(System.Data.IsolationLevel IsolationLevel, Action<IFreeSql> tranAct, Action<Exception> errorCallBack = null);

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        bool Tran(System.Data.IsolationLevel IsolationLevel, Func<IFreeSql, bool> tranFunc, Action<Exception> errorCallBack = null);

        #endregion

        #region 操作数据库

        /// <summary>
        /// 操作数据库
        /// </summary>
        void DbAct(Action<IFreeSql> dbAct, Action<Exception> callBack = null);

        /// <summary>
        /// 操作数据库带返回值
        /// </summary>
        R DbFuc<R>(Func<IFreeSql, R> dbFuc, Action<Exception> callBack = null);

        #endregion
    }
}
