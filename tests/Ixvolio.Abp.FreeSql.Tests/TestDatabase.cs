/*
 * Shared base for the tests: the Topic entity, helpers that start the FreeSql module over
 * throwaway SQLite files, and cleanup of those files. xUnit creates a new instance per test, so
 * each test tracks and deletes only its own files.
 */
using IxvoLio.Abp.FreeSql;
using IxvoLio.Abp.FreeSql.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoLio.Abp.FreeSql.Tests
{
    public class Topic
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int Clicks { get; set; }
        public int Score { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// 在临时文件夹的 SQLite 文件上，像宿主一样通过 AddApplication&lt;FreeSqlModule&gt;() 启动
    /// </summary>
    public abstract class TestDatabase : IDisposable
    {
        /// <summary>
        /// The defaults 'untitled', 0 and 7 mark columns that an insert left out, since an entity
        /// written in full stores its own 0 for Clicks and Score.
        /// </summary>
        protected const string CreateTopic = "create table Topic (Id integer primary key autoincrement, Title text default 'untitled', "
            + "Clicks integer not null default 0, Score integer not null default 7, Price decimal not null default 0)";

        private readonly List<string> files = new List<string>();

        protected static IServiceProvider Start(Dictionary<string, string> settings)
        {
            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            services.AddApplication<FreeSqlModule>();
            return services.BuildServiceProvider();
        }

        /// <summary>
        /// 配置 databases 个库，DBIndex 从 1 开始
        /// </summary>
        protected IServiceProvider Start(int databases)
        {
            var settings = new Dictionary<string, string>();
            for (var i = 0; i < databases; i++)
            {
                files.Add(Path.Combine(Path.GetTempPath(), $"freesql-test-{Guid.NewGuid():N}.db"));
                // Index i in the key binds list entry i. DBIndex is i + 1, so Start(2) yields
                // indexes 1 and 2.
                settings[$"FreeSqlDBConfigList:{i}:DBIndex"] = (i + 1).ToString();
                settings[$"FreeSqlDBConfigList:{i}:DBType"] = "Sqlite";
                settings[$"FreeSqlDBConfigList:{i}:DBConn"] = $"Data Source={files[i]}";
            }
            return Start(settings);
        }

        /// <summary>
        /// 一个库，其中有空表 Topic
        /// </summary>
        protected IFreeSqlRepository Topics()
        {
            var repository = Start(1).GetRequiredService<IFreeSqlRepository>();
            // The table DDL goes through the untyped Query, which is how these tests run
            // statements that return no rows.
            repository.Query(CreateTopic);
            return repository;
        }

        protected static List<string> Rows(IFreeSqlRepository repository)
        {
            // Each row becomes Title/Clicks/Score in Id order, for example "t/5/7".
            return repository.Query<Topic>("select * from Topic order by Id").Select(t => $"{t.Title}/{t.Clicks}/{t.Score}").ToList();
        }

        public void Dispose()
        {
            // Pooled connections stay open on the files, so the pools are cleared before the files
            // are deleted.
            SqliteConnection.ClearAllPools();
            files.ForEach(File.Delete);
        }
    }
}
