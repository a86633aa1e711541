/*
 * Wraps one or more FreeSql connections, keyed by a byte index, behind generic insert, delete,
 * update, query, aggregate and transaction helpers. The constructor registers a lazily built
 * IFreeSql for each configuration in an IdleBus and makes the first configuration's instance
 * current. ChangeDB later swaps that current instance. Nearly every operation hands a lambda to
 * DbFuc or DbAct, which runs it against the current instance and, on an exception, invokes an
 * optional callback before rethrowing. Because the current instance is one field, a switch made
 * through ChangeDB affects every later call on the same repository object.
 */
using FreeSql;
using Microsoft.Data.SqlClient;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Data;

namespace IxvoLio.Abp.FreeSql.Interfaces
{
    /// <summary>
    /// 数据仓储通用基类(FreeSql)
    /// </summary>
    public class FreeSqlRepository : IFreeSqlRepository
    {
        /// <summary>
        /// Holds one lazily created IFreeSql per configured database index. Registration happens
        /// only in the constructor, so the set of reachable databases is fixed once construction
        /// ends.
        /// </summary>
        private readonly IdleBus<byte, IFreeSql> IdleBus_freeSql;

        /// <summary>
        /// The instance every helper runs against. It is set from the first configuration at
        /// construction and replaced only by ChangeDB, and it is shared by all calls on this
        /// object.
        /// </summary>
        private IFreeSql freeSql;

        /// <summary>
        /// The list must hold at least one entry, because the first entry's DBIndex picks the
        /// starting database and FirstOrDefault on an empty list yields null.
        /// </summary>
        public FreeSqlRepository(List<FreeSqlDBConfig> freeSqlDBConfigList)
        {
            IdleBus_freeSql = new IdleBus<byte, IFreeSql>();

            freeSqlDBConfigList.ForEach(option =>
            {
                // Duplicate DBIndex values keep the first registration, and later entries with the
                // same index are skipped without error. For example, indexes 1, 2, 1 register two
                // databases, and the third entry's connection string is never used.
                if (!IdleBus_freeSql.Exists(option.DBIndex))
                {
                    // DBType must name a member of FreeSql's DataType enum, and this generic
                    // TryParse is case-sensitive. An entry that does not parse is skipped
                    // silently, which leaves its index unregistered, so ChangeDB to that index
                    // does nothing.
                    if (Enum.TryParse(option.DBType, out DataType dbtype))
                    {
                        // Only the factory is registered here; the bus builds the IFreeSql when
                        // the index is first fetched. A null UseLazyLoading becomes false through
                        // GetValueOrDefault.
                        IdleBus_freeSql.TryRegister(option.DBIndex, () => new FreeSqlBuilder()
                            .UseConnectionString(dbtype, option.DBConn)
                            .UseConfigEntityFromDbFirst(true)//从数据库同步特性
                            .UseLazyLoading(option.UseLazyLoading.GetValueOrDefault())//支持cs文件编译后，能读取对应属性的虚属性
                            .Build());
                    }
                }
            });

            // The first list entry's index becomes the starting database, not the lowest index,
            // and fetching it from the bus builds that instance now.
            freeSql = IdleBus_freeSql.Get(freeSqlDBConfigList.FirstOrDefault().DBIndex);
        }

        /// <summary>
        /// FreeSql连接
        /// </summary>
        public IFreeSql FreeSql { get => freeSql; }


        #region ----------------------------------------------------------------------------

        /// <summary>
        /// 切换到其他数据库执行
        /// </summary>
        /// <param name="dbIndex">库标识</param>
        public virtual void ChangeDB(byte dbIndex)
        {
            // An index that was never registered is ignored, and the current database stays as it
            // was. Callers therefore cannot tell from this method whether the switch happened.
            if (IdleBus_freeSql.Exists(dbIndex))
                freeSql = IdleBus_freeSql.Get(dbIndex);
        }


        #region ------------------ 插入

        #region --------TargetType

        /// <summary>
        /// 插入 返回是否成功
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual bool Insert<T>(T obj) where T : class, new()
        {
            // Success means at least one row was affected; the row count itself is discarded.
            return DbFuc(db =>
            {
                return db.Insert(obj).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 插入 返回影响行
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual async Task<int> InsertAsync<T>(T obj) where T : class, new()
        {
            // The lambda returns the pending Task, so DbFuc's try block covers only building it.
            // An exception raised while the insert actually runs appears at this await instead of
            // passing through DbFuc's catch and callback.
            return await DbFuc(db =>
            {
                return db.Insert(obj).ExecuteAffrowsAsync();
            });
        }

        /// <summary>
        /// 插入返回自增ID
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual long InsertReturnId<T>(T obj) where T : class, new()
        {
            // ExecuteIdentity returns the database-generated identity value of the inserted row as
            // a long.
            return DbFuc(db =>
            {
                return db.Insert(obj).ExecuteIdentity();
            });
        }

        /// <summary>
        /// 插入返回自增ID
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual async Task<long> InsertReturnIdAsyncT<T>(T obj) where T : class, new()
        {
            // Awaited counterpart of InsertReturnId. As with InsertAsync, failures during
            // execution surface at this await.
            return await DbFuc(db =>
            {
                return db.Insert(obj).ExecuteIdentityAsync();
            });
        }

        #endregion

        #region --------TargetTypes

        /// <summary>
        /// 插入多条 返回是否成功
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <returns></returns>
        [OverloadResolutionPriority(1)]
        public virtual bool Insert<T>(IEnumerable<T> objs) where T : class, new()
        {
            // OverloadResolutionPriority(1) makes this overload win over Insert<T>(T obj) when a
            // collection is passed. Without it, a List<User> would bind to the single-object
            // overload with T = List<User>, and the list type itself would be mapped as the
            // entity.
            return DbFuc(db =>
            {
                return db.Insert(objs).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 插入多条 返回影响行
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <returns></returns>
        [OverloadResolutionPriority(1)]
        public virtual async Task<int> InsertAsync<T>(IEnumerable<T> objs) where T : class, new()
        {
            // The same priority rule routes collections here instead of to InsertAsync<T>(T obj).
            // The affected-row count of the whole batch is returned.
            return await DbFuc(db =>
            {
                return db.Insert(objs).ExecuteAffrowsAsync();
            });
        }


        /// <summary>
        /// 插入多条 返回该批数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <returns></returns>
        public virtual List<T> InsertReturnList<T>(IEnumerable<T> objs) where T : class, new()
        {
            return DbFuc(db =>
            {
                // ExecuteInserted returns the rows as read back after insertion, so
                // database-generated values such as identities appear in the result list.
                return db.Insert(objs).ExecuteInserted();
            });
        }

        /// <summary>
        /// 插入多条 返回该批数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <returns></returns>
        public virtual async Task<List<T>> InsertReturnListAsync<T>(IEnumerable<T> objs) where T : class, new()
        {
            return await DbFuc(db =>
            {
                return db.Insert(objs).ExecuteInsertedAsync();
            });
        }

        #endregion

        #region ---------TargetParams

        /// <summary>
        /// 插入多条 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <returns></returns>
        public virtual bool Insert<T>(params T[] objs) where T : class, new()
        {
            // The IEnumerable<T> overload has higher priority and also accepts an array, so a
            // single array argument goes there. This overload is reached in its expanded form, for
            // example Insert(a, b) with two separate entities.
            return DbFuc(db =>
            {
                return db.Insert(objs).ExecuteAffrows() > 0;
            });
        }

        #endregion

        /// <summary>
        /// 插入多条(SqlBulkCopy)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        public virtual void InsertExecuteSqlBulkCopy<T>(IEnumerable<T> objs, SqlBulkCopyOptions copyOptions = SqlBulkCopyOptions.Default, int? batchSize = null, int? bulkCopyTimeout = null) where T : class, new()
        {
            // ExecuteSqlBulkCopy comes from FreeSql's SQL Server provider, so this path needs a
            // SQL Server connection. batchSize and bulkCopyTimeout are passed through unchanged,
            // nulls included, and no count of copied rows is returned.
            DbAct(db => db.Insert(objs).ExecuteSqlBulkCopy(copyOptions, batchSize, bulkCopyTimeout));
        }

        /// <summary>
        /// 插入多条(SqlBulkCopy 异步)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        public virtual async Task InsertSqlBulkCopyAsync<T>(IEnumerable<T> objs, SqlBulkCopyOptions copyOptions = SqlBulkCopyOptions.Default, int? batchSize = null, int? bulkCopyTimeout = null) where T : class, new()
        {
            // Uses DbFuc rather than DbAct because the bulk copy yields a Task that must be
            // awaited here.
            await DbFuc(db => db.Insert(objs).ExecuteSqlBulkCopyAsync(copyOptions, batchSize, bulkCopyTimeout));
        }


        #region --------TargetType

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="ignoreColumns">需要忽略插入的列,传字段属性名数组格式string[]{"Id","CreateTime"}</param>
        /// <returns></returns>
        public virtual bool InsertIgnoreColumns<T>(T obj, string[] ignoreColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // The names in ignoreColumns are entity property names, and the listed columns are
                // left out of the generated INSERT.
                return db.Insert(obj).IgnoreColumns(ignoreColumns).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="ignoreColumns">需要忽略插入的列 x=> new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool InsertIgnoreColumns<T>(T obj, Expression<Func<T, object>> ignoreColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // The expression form picks ignored columns through an anonymous object, so
                // misspelled columns fail at compile time instead of at run time.
                return db.Insert(obj).IgnoreColumns(ignoreColumns).ExecuteAffrows() > 0;
            });
        }

        #endregion

        #region ----------TargetTypes

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <param name="ignoreColumns">需要忽略插入的列,传字段属性名数组格式string[]{"Id","CreateTime"}</param>
        /// <returns></returns>
        [OverloadResolutionPriority(1)]
        public virtual bool InsertIgnoreColumns<T>(IEnumerable<T> objs, string[] ignoreColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Priority 1 routes a collection here rather than to InsertIgnoreColumns<T>(T,
                // string[]). The expression overload for collections needs no priority, because
                // its lambda ties T to the element type, and that makes the single-object overload
                // inapplicable.
                return db.Insert(objs).IgnoreColumns(ignoreColumns).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 插入忽略某些列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <param name="ignoreColumns">需要忽略插入的列 x=> new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool InsertIgnoreColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> ignoreColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                return db.Insert(objs).IgnoreColumns(ignoreColumns).ExecuteAffrows() > 0;
            });
        }

        #endregion

        #region --------TargetType

        /// <summary>
        /// 插入指定列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="insertColumns">仅插入的列,传字段属性名数组格式string[]{"Id","CreateTime"}</param>
        /// <returns></returns>
        public virtual bool InsertColumns<T>(T obj, string[] insertColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // InsertColumns is the inverse of IgnoreColumns: only the named columns appear in
                // the INSERT, and every other column is left to the database.
                return db.Insert(obj).InsertColumns(insertColumns).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 插入指定列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="insertColumns">仅插入的列 x=> new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool InsertColumns<T>(T obj, Expression<Func<T, object>> insertColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                return db.Insert(obj).InsertColumns(insertColumns).ExecuteAffrows() > 0;
            });
        }

        #endregion

        #region ---------TargetTypes

        /// <summary>
        /// 插入指定列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <param name="insertColumns">仅插入的列,传字段属性名数组格式string[]{"Id","CreateTime"}</param>
        /// <returns></returns>
        [OverloadResolutionPriority(1)]
        public virtual bool InsertColumns<T>(IEnumerable<T> objs, string[] insertColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Every entity in the batch is inserted with the same column subset.
                return db.Insert(objs).InsertColumns(insertColumns).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 插入指定列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <param name="insertColumns">仅插入的列 x=> new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool InsertColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> insertColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                return db.Insert(objs).InsertColumns(insertColumns).ExecuteAffrows() > 0;
            });
        }

        #endregion

        #endregion


        #region ------------------- 删除



        /// <summary>
        /// 根据表达式删除数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public virtual bool DeleteByExp<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Issues one DELETE with the translated predicate. A predicate that matches no
                // rows returns false rather than throwing.
                return db.Delete<T>().Where(exp).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 根据表达式删除数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public virtual async Task<int> DeleteByExpAsync<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return await DbFuc(db =>
            {
                // Returns the raw affected-row count instead of a bool, and execution errors
                // surface at the await.
                return db.Delete<T>().Where(exp).ExecuteAffrowsAsync();
            });
        }

        /// <summary>
        /// 根据条件删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dywhere">支持传Id，Id数组，实体，实体数组</param>
        /// <returns></returns>
        public virtual bool Delete<T>(object dywhere) where T : class, new()
        {
            return DbFuc(db =>
            {
                // FreeSql interprets dywhere as a key value, an array of keys, an entity or an
                // array of entities, each matched by primary key. For example, Delete<User>(new[]
                // { 1, 2 }) removes the rows whose key is 1 or 2.
                return db.Delete<T>(dywhere).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 根据表达式删除数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public virtual bool Delete<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                var query = db.Select<T>().Where(exp);
                // Counting first means zero matches returns false without sending a DELETE.
                var count = query.Count();
                if (count > 0)
                {
                    // The result is true only when the delete removed exactly the counted number
                    // of rows. The count and the delete are separate statements, so if another
                    // session removes one of five matching rows in between, four rows are deleted
                    // and the result is false.
                    return query.ToDelete().ExecuteAffrows() == count;
                }
                else
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// 指定实体删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual bool Delete<T>(T obj) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Where(obj) filters by the entity's primary key values, so only obj's key
                // properties decide which row goes.
                return db.Delete<T>().Where(obj).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 指定实体批量删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <returns></returns>
        [OverloadResolutionPriority(1)]
        public virtual bool Delete<T>(IEnumerable<T> objs) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Priority 1 keeps a collection argument from binding to Delete<T>(T obj) with T
                // set to the collection type. One DELETE covers the keys of all entities.
                return db.Delete<T>().Where(objs).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 查询后删除数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public virtual bool DeleteFromSelected<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                var query = db.Select<T>().Where(exp);
                // Uses the same count-then-delete sequence as Delete<T>(Expression), with the same
                // rule that the result is true only on an exact count match.
                var count = query.Count();
                if (count > 0)
                {
                    return query.ToDelete().ExecuteAffrows() == count;
                }
                else
                {
                    return false;
                }
            });
        }


        #endregion


        #region ---------------------- 修改



        /// <summary>
        /// 根据条件修改某根列的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="dywhere">支持传Id，Id数组，实体，实体数组</param>
        /// <param name="column">修改的列</param>
        /// <param name="value">修改的值</param>
        /// <returns></returns>
        public virtual bool Update<T, V>(object dywhere, Expression<Func<T, V>> column, V value) where T : class, new()
        {
            return DbFuc(db =>
            {
                // dywhere selects rows the same way as in Delete<T>(object), and only the single
                // column is assigned. For example, Update<User, int>(5, x => x.Status, 1) sets
                // Status to 1 on the row with key 5.
                return db.Update<T>(dywhere).Set(column, value).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 更新记录,按Id主键
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual bool Update<T>(T obj) where T : class, new()
        {
            return DbFuc(db =>
            {
                // SetSource writes all mapped columns from obj and locates the row by its primary
                // key.
                return db.Update<T>().SetSource(obj).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 根据条件修改某根列的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="exp">Where条件</param>
        /// <param name="column">修改的列x=>x.UId</param>
        /// <param name="value">修改的值</param>
        /// <returns></returns>
        public virtual bool Update<T, V>(Expression<Func<T, bool>> exp, Expression<Func<T, V>> column, V value) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Unlike the dywhere overload, rows are chosen by a translated predicate; a
                // predicate that matches nothing returns false.
                return db.Update<T>().Where(exp).Set(column, value).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 根据条件修改某根几列的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="exp">Where条件</param>
        /// <param name="column">修改的列x=>x.UId</param>
        /// <returns></returns>
        public virtual bool Update<T, V>(Expression<Func<T, bool>> exp, Expression<Func<T, V>> column) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Set with only an expression carries the assignment inside the expression itself,
                // so there is no separate value parameter.
                return db.Update<T>().Where(exp).Set(column).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 根据条件修改某根几列的值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="V"></typeparam>
        /// <param name="exp">Where条件</param>
        /// <param name="columnList">修改的列表  x=>x.UId</param>
        /// <returns></returns>
        public virtual bool Update<T, V>(Expression<Func<T, bool>> exp, IEnumerable<Expression<Func<T, V>>> columnList) where T : class, new()
        {
            // result stays false when columnList is null or empty. In that case the delegate
            // returns before building any UPDATE, so no statement reaches the database.
            bool result = false;

            return DbFuc(db =>
            {
                if (columnList != null && columnList.Any())
                {
                    var customQuery = db.Update<T>().Where(exp);
                    foreach (var col in columnList)
                    {
                        // Each Set adds to the same update builder, so all listed expressions go
                        // out in a single UPDATE statement.
                        customQuery.Set(col);
                    }

                    result = customQuery.ExecuteAffrows() > 0;
                }

                return result;
            });

        }

        /// <summary>
        /// 更新源属性
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="ignore"></param>
        /// <returns></returns>
        public virtual bool UpdateSetSourceIgnore<T>(T source, Func<object, bool> ignore) where T : class, new()
        {
            return DbFuc(db =>
            {
                // ignore is called with each property value of source, and properties for which it
                // returns true are left out. For example, v => v == null skips every null
                // property.
                return db.Update<T>().SetSourceIgnore(source, ignore).ExecuteAffrows() > 0;
            });
        }


        /// <summary>
        /// 更新指定列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="columns">需要更新的列  x=>new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool UpdateColumns<T>(T obj, Expression<Func<T, object>> columns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Only the selected columns of obj are written, and the row is still located by
                // obj's primary key.
                return db.Update<T>().SetSource(obj).UpdateColumns(columns).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 更新指定列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <param name="columns">需要更新的列  x=>new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool UpdateColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> columns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Passing null as the second SetSource argument leaves row matching to each
                // entity's primary key.
                return db.Update<T>().SetSource(objs,null).UpdateColumns(columns).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 更新忽略列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="ignoreColumns">需要忽略更新的列 x=>new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool IgnoreColumns<T>(T obj, Expression<Func<T, object>> ignoreColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                // This is the mirror of UpdateColumns: every mapped column except the listed ones
                // is written from obj.
                return db.Update<T>().SetSource(obj).IgnoreColumns(ignoreColumns).ExecuteAffrows() > 0;
            });
        }

        /// <summary>
        /// 更新忽略列
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <param name="ignoreColumns">需要忽略更新的列 x=>new { x.Id,x.CreateTime }</param>
        /// <returns></returns>
        public virtual bool IgnoreColumns<T>(IEnumerable<T> objs, Expression<Func<T, object>> ignoreColumns) where T : class, new()
        {
            return DbFuc(db =>
            {
                return db.Update<T>().SetSource(objs,null).IgnoreColumns(ignoreColumns).ExecuteAffrows() > 0;
            });
        }


        /// <summary>
        /// 更新的数据.实体为null的属性不会更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        /// <returns></returns>
        public virtual IEnumerable<T> ExecuteUpdated<T>(IEnumerable<T> objs) where T : class, new()
        {
            return DbFuc(db =>
            {
                // ExecuteUpdated returns the rows as read back after the update, rather than the
                // objects that were passed in.
                return db.Update<T>().SetSource(objs).ExecuteUpdated();
            });
        }



        #endregion


        #region ---------------- 查询



        /// <summary>
        /// Sql语句人工查询
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="parms">参数</param>
        /// <returns></returns>
        public virtual List<dynamic> Query(string sql, object parms = null)
        {
            return DbFuc(db =>
            {
                // parms supplies the parameters, typically an anonymous object whose property
                // names match the placeholders. Each row comes back as a dynamic object.
                return db.Ado.Query<dynamic>(sql, parms);
            });
        }

        /// <summary>
        /// 根据条件查询并排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <param name="columnExp">排序的列 x=>x.Id</param>
        /// <returns></returns>
        public virtual List<T> Query<T, C>(Expression<Func<T, bool>> exp, Expression<Func<T, C>> columnExp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // A null exp or columnExp switches off the filter or the ordering rather than
                // failing. A call with exactly two arguments binds here, not to the overload with
                // the AscendingOrder default, because C# prefers the candidate that needs no
                // default values filled in.
                return db.Select<T>().WhereIf(exp != null, exp).OrderBy(columnExp != null, columnExp).ToList(false);
            });
        }

        /// <summary>
        /// 执行自定义SQL
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="parms">参数</param>
        /// <returns></returns>
        public virtual List<T> Query<T>(string sql, object parms = null) where T : class, new()
        {
            return DbFuc(db =>
            {
                // The SQL is sent as written, and result columns are mapped onto T's properties.
                return db.Ado.Query<T>(sql, parms);
            });
        }

        /// <summary>
        /// 根据条件查询并排序
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <param name="column">排序的列 x=>x.Id</param>
        /// <param name="AscendingOrder">默认true正序排序,false降序排序</param>
        /// <returns></returns>
        public virtual List<T> Query<T, C>(Expression<Func<T, bool>> exp = null, Expression<Func<T, C>> column = null, bool AscendingOrder = true) where T : class, new()
        {
            return DbFuc(db =>
            {
                // The filtered select is built once and shared by all three branches below.
                var qCommon = db.Select<T>().WhereIf(exp != null, exp);
                if (column != null)
                {
                    if (AscendingOrder)
                    {
                        return qCommon.OrderBy(column).ToList(false);
                    }
                    else
                    {
                        // AscendingOrder false switches to descending order. When column is null
                        // the flag has no effect.
                        return qCommon.OrderByDescending(column).ToList(false);
                    }
                }
                else
                {
                    return qCommon.ToList(false);
                }


            });
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <param name="totalCount"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public virtual List<T> QueryPage<T>(Expression<Func<T, bool>> exp, out long totalCount, int pageIndex = 1, int pageSize = 30) where T : class, new()
        {
            // Runs outside DbFuc, so no error callback applies. Count(out totalCount) records the
            // number of matching rows before paging. Page is one-based, so pageIndex 3 with
            // pageSize 30 skips 60 rows and returns at most 30, while totalCount still holds the
            // full match count.
            return freeSql.Select<T>().WhereIf(exp != null, exp).Count(out totalCount).Page(pageIndex, pageSize).ToList(false);
        }

        /// <summary>
        /// SQL分页
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="totalCount"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public virtual List<T> QueryPage<T>(string sql, out long totalCount, int pageIndex = 1, int pageSize = 30) where T : class, new()
        {
            // WithSql makes the given SQL the row source, so both the total and the page are taken
            // over that statement's result, and T's properties must match its columns.
            return freeSql.Select<T>().WithSql(sql).Count(out totalCount).Page(pageIndex, pageSize).ToList(false);
        }

        /// <summary>
        /// 根据条件查询总条数
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public virtual long Count<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Uses Where instead of WhereIf, so exp is always applied here.
                return db.Select<T>().Where(exp).Count();
            });
        }

        /// <summary>
        /// 是否存在
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp"></param>
        /// <returns></returns>
        public virtual bool Any<T>(Expression<Func<T, bool>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Any lets the database stop at the first match instead of counting every row.
                return db.Select<T>().Any(exp);
            });
        }

        /// <summary>
        /// 根据条件查询总和
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp">x=>x.AddTime</param>
        ///  <returns></returns>
        public virtual decimal Sum<T, R>(Expression<Func<T, R>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // The sum comes back as decimal whatever the column type R is.
                return db.Select<T>().Sum(exp);
            });
        }

        /// <summary>
        /// 获取最大值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp">x=>x.AddTime</param>
        ///  <returns></returns>
        public virtual decimal Max<T>(Expression<Func<T, decimal>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Only decimal-valued expressions are accepted here, unlike Sum and Avg, which
                // take any column type R.
                return db.Select<T>().Max(exp);
            });
        }

        /// <summary>
        /// 获取最小值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp">x=>x.AddTime</param>
        /// <returns></returns>
        public virtual decimal Min<T>(Expression<Func<T, decimal>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // Like Max, this requires a decimal-valued expression.
                return db.Select<T>().Min(exp);
            });
        }

        /// <summary>
        /// 获取平均值
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="exp">x=>x.AddTime</param>
        /// <returns></returns>
        public virtual double Avg<T, R>(Expression<Func<T, R>> exp) where T : class, new()
        {
            return DbFuc(db =>
            {
                // The average comes back as double whatever R is.
                return db.Select<T>().Avg(exp);
            });
        }

        #endregion


        #region 事物，优先Action

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="tranAct">事物游历逻辑代码</param>
        /// <param name="errorCallBack">报错的回调处理</param>
        /// <returns></returns>
        public virtual bool Tran<T>(Action<IFreeSql> tranAct, Action<Exception> errorCallBack = null)
        {
            // T appears in no parameter, so it cannot be inferred, and callers must name it, as in
            // Tran<object>(db => ...).
            return DbFuc(db =>
            {
                // FreeSql commits when tranAct returns and rolls back when it throws. The
                // exception then reaches DbFuc, which calls errorCallBack and rethrows, so this
                // method does not return false.
                db.Transaction(() => tranAct(db));

                return true;
            }, errorCallBack);

        }

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        /// <param name="tranFunc">事物逻辑</param>
        /// <param name="errorCallBack">报错回调处理</param>
        /// <returns></returns>
        public virtual bool Tran(Func<IFreeSql, bool> tranFunc, Action<Exception> errorCallBack = null)
        {
            return DbFuc(db =>
            {
                bool isOk = false;
                // A fresh exception object per call acts as the sentinel. The filter below
                // compares by reference, so only this call's own rollback signal is swallowed.
                var rollback = new Exception();//返回false时抛出，使事务回滚

                try
                {
                    db.Transaction(() =>
                    {
                        isOk = tranFunc(db);
                        // Throwing is how FreeSql's Transaction is made to roll back; simply
                        // returning false would let the transaction commit.
                        if (!isOk) throw rollback;
                    });
                }
                catch (Exception ex) when (ex == rollback) { }

                // If tranFunc returns true, the transaction commits and the result is true. If it
                // returns false, the transaction rolls back, the sentinel is swallowed, and the
                // result is false with no callback. If it throws, the transaction rolls back,
                // errorCallBack runs and the exception propagates.
                return isOk;

            }, errorCallBack);

        }

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        /// <param name="IsolationLevel">事务隔离级别: 要求SQLServer数据库</param>
        /// <param name="tranAct">事物游历逻辑代码</param>
        /// <param name="errorCallBack">报错的回调处理</param>
        /// <returns></returns>
        public virtual bool Tran(System.Data.IsolationLevel IsolationLevel, Action<IFreeSql> tranAct, Action<Exception> errorCallBack = null)
        {
            return DbFuc(db =>
            {
                // Has the same commit-or-rollback behaviour as Tran<T>, with the isolation level
                // applied to the transaction FreeSql opens.
                db.Transaction(IsolationLevel, () => tranAct(freeSql));

                return true;

            }, errorCallBack);
        }

        /// <summary>
        /// 封装事物处理 优先选择Action
        /// </summary>
        /// <param name="IsolationLevel">事务隔离级别: 要求SQLServer数据库</param>
        /// <param name="tranFunc">事物逻辑</param>
        /// <param name="errorCallBack">报错回调处理</param>
        /// <returns></returns>
        public virtual bool Tran(System.Data.IsolationLevel IsolationLevel, Func<IFreeSql, bool> tranFunc, Action<Exception> errorCallBack = null)
        {
            return DbFuc(db =>
            {
                bool isOk = false;
                var rollback = new Exception();//返回false时抛出，使事务回滚

                try
                {
                    db.Transaction(IsolationLevel, () =>
                    {
                        isOk = tranFunc(db);
                        // Uses the same sentinel scheme as Tran(Func), so returning false rolls
                        // back under the chosen isolation level and yields false.
                        if (!isOk) throw rollback;
                    });
                }
                catch (Exception ex) when (ex == rollback) { }

                return isOk;
            }, errorCallBack);

        }

        #endregion


        #endregion

        #region ---------- 操作数据库


        /// <summary>
        /// 操作数据库
        /// </summary>
        /// <param name="dbAct">函数委托</param>
        /// <param name="callBack">错误回调执行</param>
        public virtual void DbAct(Action<IFreeSql> dbAct, Action<Exception> callBack = null)
        {
            try
            {
                // Runs against whichever instance is current when the call is made.
                dbAct(freeSql);
            }
            catch (Exception ex)
            {
                // The callback sees the exception before it propagates. If the callback itself
                // throws, that exception replaces the original.
                callBack?.Invoke(ex);

                // throw; rethrows with the original stack trace, so callers still receive the
                // failure after the callback has run.
                throw;
            }
        }

        /// <summary>
        /// 操作数据库带返回值，注：操作db并不是通过using new创建的，所以不需要使用（using var db = new FreeSqlCloud<string>().CreateRepository()）
        /// </summary>
        /// <param name="dbFuc">函数委托</param>
        /// <param name="callBack">错误回调执行</param>
        public virtual R DbFuc<R>(Func<IFreeSql, R> dbFuc, Action<Exception> callBack = null)
        {
            try
            {
                // Everything routed through here shares one error policy: callback first, then
                // rethrow. For Task-returning delegates, only failures thrown while creating the
                // task are caught here.
                return dbFuc(freeSql);
            }
            catch (Exception ex)
            {
                callBack?.Invoke(ex);

                throw;
            }
        }

        #endregion
    }
}
