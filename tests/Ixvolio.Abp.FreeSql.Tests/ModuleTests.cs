/*
 * Boots the FreeSql module through the TestDatabase helpers and checks what it builds: the bound
 * config list, one shared repository, switching between configured databases, the DbAct and DbFuc
 * wrappers, and the example program's console output. Each test gets its own service provider over
 * new SQLite files.
 */
using IxvoLio.Abp.FreeSql.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Reflection;
using Xunit;

namespace IxvoLio.Abp.FreeSql.Tests
{
    public class ModuleTests : TestDatabase
    {
        [Fact]
        public void ModuleStart_BindsConfigList_AndRegistersOneRepository()
        {
            var provider = Start(2);

            var configs = provider.GetRequiredService<IOptions<List<FreeSqlDBConfig>>>().Value;
            // Entries come back in configuration order with the DBIndex values 1 and 2 that
            // Start(2) wrote, and DBType stays the string "Sqlite".
            Assert.Equal(new byte[] { 1, 2 }, configs.Select(c => c.DBIndex));
            Assert.Equal("Sqlite", configs[1].DBType);
            // Both resolutions give the same object, so the database chosen with ChangeDB is
            // shared by every consumer of this provider.
            Assert.Same(provider.GetRequiredService<IFreeSqlRepository>(), provider.GetRequiredService<IFreeSqlRepository>());
        }

        [Fact]
        public void ModuleStart_WithoutConfigList_Throws()
        {
            // These settings lack the FreeSqlDBConfigList section, so starting the module must
            // fail with a plain Exception.
            var error = Assert.Throws<Exception>(() => Start(new Dictionary<string, string> { ["Other"] = "1" }));

            Assert.Equal("FreeSql配置读取失败!", error.Message);
        }

        [Fact]
        public void ChangeDB_SwitchesDatabase_AndUnknownIndexKeepsCurrent()
        {
            var repository = Start(2).GetRequiredService<IFreeSqlRepository>();
            var first = repository.FreeSql;
            repository.Query(CreateTopic);
            repository.Insert(new Topic { Title = "one" });

            repository.ChangeDB(2);
            Assert.NotSame(first, repository.FreeSql);
            repository.Query(CreateTopic);
            // Index 9 is not configured, so the repository stays on database 2, where the count is
            // 0; database 1 would give 1.
            repository.ChangeDB(9);
            Assert.Equal(0, repository.Count<Topic>(x => true));

            repository.ChangeDB(1);
            // Switching back returns the very instance used before, so each index keeps its own
            // connection object rather than building a new one.
            Assert.Same(first, repository.FreeSql);
            Assert.Equal(new[] { "one/0/0" }, Rows(repository));
        }

        [Fact]
        public void DbActAndDbFuc_RunOnCurrentDb_AndOnThrowCallBackThenRethrow()
        {
            var repository = Topics();
            IFreeSql used = null;
            Assert.Equal(1, repository.DbFuc(db => (used = db).Insert(new Topic()).ExecuteAffrows()));
            Assert.Same(repository.FreeSql, used);

            Exception called = null;
            // The callback receives the SqliteException itself, and the same exception then
            // reaches the caller without being wrapped.
            var error = Assert.Throws<SqliteException>(() => repository.DbAct(db => db.Ado.Query<Topic>("select * from Missing"), e => called = e));
            Assert.Contains("Missing", error.Message);
            Assert.Same(called, error);
        }

        [Fact]
        public void Example_PrintsEachRowAsJson()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("Ixvolio.Abp.FreeSql.Example").EntryPoint.Invoke(null, new object[] { new[]
                {
                    "create table if not exists Topic (Id integer primary key autoincrement, Title text)",
                    "delete from Topic",
                    "insert into Topic (Title) values ('a')",
                    "select Title from Topic",
                } });
            }
            finally
            {
                // Restored in finally so that a failing entry point does not leave later tests
                // writing into this StringWriter.
                Console.SetOut(console);
            }

            Assert.Equal("{\"Title\":\"a\"}", output.ToString().Trim());
        }
    }
}
