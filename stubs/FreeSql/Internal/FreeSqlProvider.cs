// Stand-in for FreeSql's internals (see FreeSql.cs): each operation opens its own linq2db connection, but while a
// Transaction runs on the current thread every operation of that IFreeSql uses the transaction's connection.
// An entity maps to the table named as its class and its public properties to columns; with
// UseConfigEntityFromDbFirst(true) its key and identity columns are read from the database schema on first use.
using FreeSql.Internal.Model;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;

namespace FreeSql.Internal.Model
{
    /// <summary>
    /// 实体对应表的主键列和自增列
    /// </summary>
    public class TableInfo
    {
        public List<PropertyInfo> Primarys { get; } = new List<PropertyInfo>();
        public PropertyInfo Identity { get; set; }
    }
}

namespace FreeSql.Internal
{
    public class FreeSqlProvider : IFreeSql, IAdo
    {
        private readonly DataOptions options;
        private readonly bool entityFromDbFirst;
        private readonly MappingSchema mappingSchema = new MappingSchema();
        private readonly Dictionary<Type, TableInfo> tables = new Dictionary<Type, TableInfo>();
        private readonly ThreadLocal<DataConnection> transaction = new ThreadLocal<DataConnection>();

        public FreeSqlProvider(DataType dataType, string connectionString, bool entityFromDbFirst)
        {
            options = new DataOptions().UseConnectionString(dataType == DataType.Sqlite ? ProviderName.SQLiteMS : ProviderName.SqlServer, connectionString);
            this.entityFromDbFirst = entityFromDbFirst;
        }

        public IAdo Ado => this;

        public IInsert<T1> Insert<T1>(T1 source) where T1 : class => new InsertProvider<T1>(this, new[] { source });

        public IInsert<T1> Insert<T1>(T1[] source) where T1 : class => new InsertProvider<T1>(this, source);

        public IInsert<T1> Insert<T1>(IEnumerable<T1> source) where T1 : class => new InsertProvider<T1>(this, source);

        public IDelete<T1> Delete<T1>() where T1 : class => new DeleteProvider<T1>(this, null);

        public IDelete<T1> Delete<T1>(object dywhere) where T1 : class => Delete<T1>().Where(WhereDynamic<T1>(dywhere));

        public IUpdate<T1> Update<T1>() where T1 : class => new UpdateProvider<T1>(this);

        public IUpdate<T1> Update<T1>(object dywhere) where T1 : class => Update<T1>().Where(WhereDynamic<T1>(dywhere));

        public ISelect<T1> Select<T1>() where T1 : class => new SelectProvider<T1>(this);

        public List<T> Query<T>(string sql, object parms = null)
        {
            return Run<T, List<T>>(db => typeof(T) == typeof(object)
                ? db.Query(ReadDynamic, sql, parms).Cast<T>().ToList()
                : db.Query<T>(sql, parms).ToList());
        }

        public void Transaction(Action handler) => Transaction(IsolationLevel.Unspecified, handler);

        public void Transaction(IsolationLevel isolationLevel, Action handler)
        {
            using var db = Open();
            db.BeginTransaction(isolationLevel);
            transaction.Value = db;
            try
            {
                handler();
                db.CommitTransaction();
            }
            catch
            {
                db.RollbackTransaction();
                throw;
            }
            finally
            {
                transaction.Value = null;
            }
        }

        /// <summary>
        /// Dispose here only releases the per-thread transaction slot, because each operation opens
        /// and closes its own connection; FreeSql's own Dispose also releases its connection pool.
        /// </summary>
        public void Dispose() => transaction.Dispose();

        /// <summary>
        /// 在当前事务的连接上，或在一个新连接上执行
        /// </summary>
        internal R Run<T, R>(Func<DataConnection, R> work)
        {
            Table<T>();
            if (transaction.Value != null)
                return work(transaction.Value);
            using var db = Open();
            return work(db);
        }

        internal TableInfo Table<T>()
        {
            lock (tables)
            {
                if (!tables.TryGetValue(typeof(T), out var table))
                    tables[typeof(T)] = table = entityFromDbFirst ? ReadTable<T>() : new TableInfo();
                return table;
            }
        }

        /// <summary>
        /// 条件：每一项(实体或主键值)的主键列相等，各项之间为或；没有主键时不匹配任何行
        /// </summary>
        internal Expression<Func<T, bool>> WherePrimarys<T>(IEnumerable<object> items, List<PropertyInfo> primarys)
        {
            primarys ??= Table<T>().Primarys;
            var x = Expression.Parameter(typeof(T), "x");
            Expression body = Expression.Constant(false);
            foreach (var item in items)
            {
                Expression match = Expression.Constant(primarys.Count > 0);
                foreach (var primary in primarys)
                {
                    var constant = Expression.Constant(ToPropertyType(item is T ? primary.GetValue(item) : item, primary), primary.PropertyType);
                    match = Expression.AndAlso(match, Expression.Equal(Expression.Property(x, primary), constant));
                }
                body = Expression.OrElse(body, match);
            }
            return Expression.Lambda<Func<T, bool>>(body, x);
        }

        internal static object ToPropertyType(object value, PropertyInfo property)
        {
            return value == null ? null : Convert.ChangeType(value, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
        }

        /// <summary>
        /// x => new { x.A, x.B } 或 x => x.A 中的属性名
        /// </summary>
        internal static string[] Columns(LambdaExpression columns)
        {
            var members = columns.Body is NewExpression anonymous ? anonymous.Arguments : (IEnumerable<Expression>)new[] { columns.Body };
            return members.Select(m => ((MemberExpression)(m is UnaryExpression u ? u.Operand : m)).Member.Name).ToArray();
        }

        private Expression<Func<T, bool>> WhereDynamic<T>(object dywhere)
        {
            return WherePrimarys<T>(dywhere is IEnumerable items && dywhere is not string ? items.Cast<object>() : new[] { dywhere }, null);
        }

        private DataConnection Open() => new DataConnection(options.UseMappingSchema(mappingSchema));

        private TableInfo ReadTable<T>()
        {
            var table = new TableInfo();
            using var db = Open();
            var schema = db.DataProvider.GetSchemaProvider().GetSchema(db, new LinqToDB.SchemaProvider.GetSchemaOptions
            {
                GetProcedures = false,
                GetForeignKeys = false,
                LoadTable = t => string.Equals(t.Name, typeof(T).Name, StringComparison.OrdinalIgnoreCase),
            }).Tables.FirstOrDefault();
            if (schema == null)
                return table;
            var entity = new FluentMappingBuilder(mappingSchema).Entity<T>().HasTableName(schema.TableName);
            foreach (var column in schema.Columns.Where(c => c.IsPrimaryKey || c.IsIdentity))
            {
                var property = typeof(T).GetProperty(column.ColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                    continue;
                var x = Expression.Parameter(typeof(T), "x");
                var member = entity.Property(Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(x, property), typeof(object)), x));
                if (column.IsPrimaryKey)
                {
                    member.IsPrimaryKey();
                    table.Primarys.Add(property);
                }
                if (column.IsIdentity)
                {
                    member.IsIdentity();
                    table.Identity = property;
                }
            }
            entity.Build();
            return table;
        }

        private static object ReadDynamic(DbDataReader reader)
        {
            IDictionary<string, object> row = new ExpandoObject();
            for (var i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            return row;
        }
    }

    public class SelectProvider<T1> : ISelect<T1> where T1 : class
    {
        private readonly FreeSqlProvider orm;
        private Func<DataConnection, IQueryable<T1>> source = db => db.GetTable<T1>();
        private Func<IQueryable<T1>, IQueryable<T1>> query = q => q;

        public SelectProvider(FreeSqlProvider orm)
        {
            this.orm = orm;
        }

        public ISelect<T1> Where(Expression<Func<T1, bool>> exp) => Then(q => q.Where(exp));

        public ISelect<T1> WhereIf(bool condition, Expression<Func<T1, bool>> exp) => condition ? Where(exp) : this;

        public ISelect<T1> OrderBy<TMember>(Expression<Func<T1, TMember>> column) => Then(q => q.OrderBy(column));

        public ISelect<T1> OrderBy<TMember>(bool condition, Expression<Func<T1, TMember>> column) => condition ? OrderBy(column) : this;

        public ISelect<T1> OrderByDescending<TMember>(Expression<Func<T1, TMember>> column) => Then(q => q.OrderByDescending(column));

        public ISelect<T1> WithSql(string sql)
        {
            source = db => db.FromSql<T1>(sql);
            return this;
        }

        public ISelect<T1> Count(out long count)
        {
            count = Count();
            return this;
        }

        public ISelect<T1> Page(int pageNumber, int pageSize) => Then(q => q.Skip((pageNumber - 1) * pageSize).Take(pageSize));

        public long Count() => Run(q => q.LongCount());

        public bool Any(Expression<Func<T1, bool>> exp) => Run(q => q.Any(exp));

        /// <summary>
        /// includeNestedMembers is ignored in this stub; in FreeSql, passing true also fills the
        /// nested navigation members the query loaded.
        /// </summary>
        public List<T1> ToList(bool includeNestedMembers = false) => Run(q => q.ToList());

        public decimal Sum<TMember>(Expression<Func<T1, TMember>> column) => Run(q => q.Sum(As<decimal?>(column))) ?? 0;

        public TMember Max<TMember>(Expression<Func<T1, TMember>> column) => Run(q => q.Max(column));

        public TMember Min<TMember>(Expression<Func<T1, TMember>> column) => Run(q => q.Min(column));

        public double Avg<TMember>(Expression<Func<T1, TMember>> column) => Run(q => q.Average(As<double?>(column))) ?? 0;

        public IDelete<T1> ToDelete() => new DeleteProvider<T1>(orm, query);

        private ISelect<T1> Then(Func<IQueryable<T1>, IQueryable<T1>> next)
        {
            var previous = query;
            query = q => next(previous(q));
            return this;
        }

        private R Run<R>(Func<IQueryable<T1>, R> work) => orm.Run<T1, R>(db => work(query(source(db))));

        private static Expression<Func<T1, R>> As<R>(LambdaExpression column)
        {
            return Expression.Lambda<Func<T1, R>>(Expression.Convert(column.Body, typeof(R)), column.Parameters);
        }
    }

    public class InsertProvider<T1> : IInsert<T1> where T1 : class
    {
        private readonly FreeSqlProvider orm;
        private readonly List<T1> source;
        private string[] ignoreColumns = Array.Empty<string>();
        private string[] insertColumns;

        public InsertProvider(FreeSqlProvider orm, IEnumerable<T1> source)
        {
            this.orm = orm;
            this.source = source.ToList();
        }

        public IInsert<T1> IgnoreColumns(string[] columns)
        {
            ignoreColumns = columns;
            return this;
        }

        public IInsert<T1> IgnoreColumns(Expression<Func<T1, object>> columns) => IgnoreColumns(FreeSqlProvider.Columns(columns));

        public IInsert<T1> InsertColumns(string[] columns)
        {
            insertColumns = columns;
            return this;
        }

        public IInsert<T1> InsertColumns(Expression<Func<T1, object>> columns) => InsertColumns(FreeSqlProvider.Columns(columns));

        /// <summary>
        /// This stub sends each row as its own INSERT and adds up the per-row counts, where FreeSql
        /// batches the rows into multi-row statements.
        /// </summary>
        public int ExecuteAffrows() => orm.Run<T1, int>(db => source.Sum(row => db.Insert(row, Included)));

        /// <summary>
        /// Runs synchronously and wraps the result, so the returned task has already completed;
        /// FreeSql's async methods do the database I/O asynchronously.
        /// </summary>
        public Task<int> ExecuteAffrowsAsync() => Task.FromResult(ExecuteAffrows());

        /// <summary>
        /// Each row gets its own INSERT here and only the last identity is returned, so an empty
        /// source gives 0; FreeSql inserts the rows as one batch.
        /// </summary>
        public long ExecuteIdentity() => orm.Run<T1, long>(db => source.Select(row => db.InsertWithInt64Identity(row, Included)).LastOrDefault());

        public Task<long> ExecuteIdentityAsync() => Task.FromResult(ExecuteIdentity());

        public List<T1> ExecuteInserted()
        {
            return orm.Run<T1, List<T1>>(db =>
            {
                var identity = orm.Table<T1>().Identity;
                foreach (var row in source)
                {
                    if (identity == null)
                        db.Insert(row, Included);
                    else
                        identity.SetValue(row, FreeSqlProvider.ToPropertyType(db.InsertWithInt64Identity(row, Included), identity));
                }
                return db.GetTable<T1>().Where(orm.WherePrimarys<T1>(source, null)).ToList();
            });
        }

        public Task<List<T1>> ExecuteInsertedAsync() => Task.FromResult(ExecuteInserted());

        internal void BulkCopy(BulkCopyOptions options) => orm.Run<T1, BulkCopyRowsCopied>(db => db.BulkCopy(options, source));

        private bool Included(T1 entity, ColumnDescriptor column)
        {
            return !ignoreColumns.Contains(column.MemberName) && (insertColumns == null || insertColumns.Contains(column.MemberName));
        }
    }

    public class UpdateProvider<T1> : IUpdate<T1> where T1 : class
    {
        private readonly FreeSqlProvider orm;
        private readonly ParameterExpression x = Expression.Parameter(typeof(T1), "x");
        private readonly Dictionary<string, Expression> sets = new Dictionary<string, Expression>();
        private Func<IQueryable<T1>, IQueryable<T1>> query;
        private List<T1> source;
        private List<PropertyInfo> tempPrimarys;
        private Func<object, bool> ignoreValue = value => false;
        private string[] updateColumns;
        private string[] ignoreColumns = Array.Empty<string>();

        public UpdateProvider(FreeSqlProvider orm)
        {
            this.orm = orm;
        }

        public IUpdate<T1> Where(Expression<Func<T1, bool>> exp)
        {
            var previous = query ?? (q => q);
            query = q => previous(q).Where(exp);
            return this;
        }

        public IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> column, TMember value)
        {
            sets[Member(column)] = Expression.Constant(value, typeof(TMember));
            return this;
        }

        public IUpdate<T1> Set<TMember>(Expression<Func<T1, TMember>> exp)
        {
            sets[Member(exp)] = new ParameterReplacer(exp.Parameters[0], x).Visit(exp.Body);
            return this;
        }

        public IUpdate<T1> SetSource(T1 source) => SetSource(new[] { source });

        public IUpdate<T1> SetSource(IEnumerable<T1> source, Expression<Func<T1, object>> tempPrimarys = null)
        {
            this.source = source.ToList();
            this.tempPrimarys = tempPrimarys == null ? null : FreeSqlProvider.Columns(tempPrimarys).Select(typeof(T1).GetProperty).ToList();
            return this;
        }

        public IUpdate<T1> SetSourceIgnore(T1 source, Func<object, bool> ignore)
        {
            ignoreValue = ignore;
            return SetSource(source);
        }

        public IUpdate<T1> UpdateColumns(Expression<Func<T1, object>> columns)
        {
            updateColumns = FreeSqlProvider.Columns(columns);
            return this;
        }

        public IUpdate<T1> IgnoreColumns(Expression<Func<T1, object>> columns)
        {
            ignoreColumns = FreeSqlProvider.Columns(columns);
            return this;
        }

        public int ExecuteAffrows() => orm.Run<T1, int>(Execute);

        public List<T1> ExecuteUpdated()
        {
            return orm.Run<T1, List<T1>>(db =>
            {
                var rows = source ?? (query == null ? new List<T1>() : query(db.GetTable<T1>()).ToList());
                Execute(db);
                return db.GetTable<T1>().Where(orm.WherePrimarys<T1>(rows, tempPrimarys)).ToList();
            });
        }

        private int Execute(DataConnection db)
        {
            if (source == null)
                return Update(db, query, sets);
            var primarys = tempPrimarys ?? orm.Table<T1>().Primarys;
            return source.Sum(row => Update(db, q => q.Where(orm.WherePrimarys<T1>(new[] { row }, primarys)), SourceSets(row, primarys)));
        }

        /// <summary>
        /// 实体中除条件列、自增列、忽略的列和忽略的值外要更新的列
        /// </summary>
        private Dictionary<string, Expression> SourceSets(T1 row, List<PropertyInfo> primarys)
        {
            var identity = orm.Table<T1>().Identity;
            return typeof(T1).GetProperties()
                .Where(p => p.CanWrite && !primarys.Contains(p) && p != identity && !ignoreColumns.Contains(p.Name)
                    && (updateColumns == null || updateColumns.Contains(p.Name)))
                .Select(p => (Property: p, Value: p.GetValue(row)))
                .Where(c => !ignoreValue(c.Value))
                .ToDictionary(c => c.Property.Name, c => (Expression)Expression.Constant(c.Value, c.Property.PropertyType));
        }

        /// <summary>
        /// 没有条件或没有要更新的列时不更新
        /// </summary>
        private int Update(DataConnection db, Func<IQueryable<T1>, IQueryable<T1>> where, Dictionary<string, Expression> values)
        {
            if (where == null || values.Count == 0)
                return 0;
            var bindings = values.Select(value =>
            {
                var property = typeof(T1).GetProperty(value.Key);
                return Expression.Bind(property, value.Value.Type == property.PropertyType ? value.Value : Expression.Convert(value.Value, property.PropertyType));
            });
            return where(db.GetTable<T1>()).Update(Expression.Lambda<Func<T1, T1>>(Expression.MemberInit(Expression.New(typeof(T1)), bindings), x));
        }

        /// <summary>
        /// 表达式开头的实体成员
        /// </summary>
        private static string Member(LambdaExpression exp)
        {
            var body = exp.Body;
            while (body is not MemberExpression { Expression: ParameterExpression })
                body = body is BinaryExpression binary ? binary.Left : ((UnaryExpression)body).Operand;
            return ((MemberExpression)body).Member.Name;
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression from;
            private readonly ParameterExpression to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                this.from = from;
                this.to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }

    public class DeleteProvider<T1> : IDelete<T1> where T1 : class
    {
        private readonly FreeSqlProvider orm;
        private Func<IQueryable<T1>, IQueryable<T1>> query;

        public DeleteProvider(FreeSqlProvider orm, Func<IQueryable<T1>, IQueryable<T1>> query)
        {
            this.orm = orm;
            this.query = query;
        }

        public IDelete<T1> Where(Expression<Func<T1, bool>> exp)
        {
            var previous = query ?? (q => q);
            query = q => previous(q).Where(exp);
            return this;
        }

        public IDelete<T1> Where(T1 item) => Where(new[] { item });

        public IDelete<T1> Where(IEnumerable<T1> items) => Where(orm.WherePrimarys<T1>(items, null));

        public int ExecuteAffrows() => query == null ? 0 : orm.Run<T1, int>(db => query(db.GetTable<T1>()).Delete());

        public Task<int> ExecuteAffrowsAsync() => Task.FromResult(ExecuteAffrows());
    }
}
