/*
 * Covers each insert, bulk copy, delete and update overload of the repository. Each test checks
 * both the returned value and the rows read back afterwards, starting from an empty Topic table.
 */
using Microsoft.Data.SqlClient;
using System.Linq.Expressions;
using Xunit;

namespace IxvoLio.Abp.FreeSql.Tests
{
    public class WriteTests : TestDatabase
    {
        [Fact]
        public async Task Insert_EachForm_StoresTheRows()
        {
            var repository = Topics();

            Assert.True(repository.Insert(new Topic { Title = "a" }));
            Assert.Equal(1, await repository.InsertAsync(new Topic { Title = "b" }));
            // OverloadResolutionPriority(1) sends the List to the IEnumerable overload rather than
            // inserting it as a single T.
            Assert.True(repository.Insert(new List<Topic> { new Topic { Title = "c" }, new Topic { Title = "d" } }));
            Assert.Equal(2, await repository.InsertAsync(new List<Topic> { new Topic { Title = "e" }, new Topic { Title = "f" } }));
            // Two separate entities bind to the params T[] overload.
            Assert.True(repository.Insert(new Topic { Title = "g" }, new Topic { Title = "h" }));

            Assert.Equal("abcdefgh", string.Concat(repository.Query<Topic>("select * from Topic order by Id").Select(t => t.Title)));
        }

        [Fact]
        public async Task InsertReturning_GivesNewIdentity_AndRowsAsStored()
        {
            var repository = Topics();

            // The entity's Id 99 is not stored: the table assigns identity 1, and the next insert
            // gets 2.
            Assert.Equal(1, repository.InsertReturnId(new Topic { Id = 99, Title = "a" }));
            Assert.Equal(2, await repository.InsertReturnIdAsyncT(new Topic { Title = "b" }));
            var list = repository.InsertReturnList(new[] { new Topic { Title = "c" }, new Topic { Title = "d" } });
            var listAsync = await repository.InsertReturnListAsync(new[] { new Topic { Title = "e", Clicks = 5 } });

            // The returned rows carry the new identities 3, 4 and 5 along with the stored column
            // values.
            Assert.Equal(new[] { "3c", "4d", "5e" }, list.Concat(listAsync).Select(t => t.Id + t.Title));
            Assert.Equal(5, listAsync.Single().Clicks);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, repository.Query<Topic>("select * from Topic order by Id").Select(t => t.Id));
        }

        [Fact]
        public void InsertSomeColumns_ColumnsLeftOutKeepTableDefaults()
        {
            var repository = Topics();
            var topic = new Topic { Title = "t", Clicks = 5, Score = 1 };
            var topics = new List<Topic> { topic };

            // The entity values are t/5/1 and the table defaults are untitled/0/7. Each call
            // writes one row; this first one stores untitled/5/1 because Title falls back to its
            // default.
            Assert.True(repository.InsertIgnoreColumns(topic, new[] { "Title" }));
            Assert.True(repository.InsertIgnoreColumns(topic, x => new { x.Title, x.Score }));
            Assert.True(repository.InsertIgnoreColumns(topics, new[] { "Clicks" }));
            Assert.True(repository.InsertIgnoreColumns(topics, x => x.Score));
            Assert.True(repository.InsertColumns(topic, new[] { "Clicks" }));
            Assert.True(repository.InsertColumns(topic, x => new { x.Title }));
            Assert.True(repository.InsertColumns(topics, new[] { "Score" }));
            Assert.True(repository.InsertColumns(topics, x => new { x.Title, x.Clicks }));

            // As a trace for the last row, only Title and Clicks are written and Score takes 7,
            // giving t/5/7. Likewise, inserting only Score gives untitled/0/1.
            Assert.Equal(new[] { "untitled/5/1", "untitled/5/7", "t/0/1", "t/5/7", "untitled/5/7", "t/0/7", "untitled/0/1", "t/5/7" }, Rows(repository));
        }

        [Fact]
        public async Task BulkCopy_InsertsTheRows()
        {
            var repository = Topics();

            // The call uses CheckConstraints with batches of 1 and a timeout of 30. Score is
            // written as the entity's 0, not the table's 7.
            repository.InsertExecuteSqlBulkCopy(new[] { new Topic { Title = "a" }, new Topic { Title = "b" } }, SqlBulkCopyOptions.CheckConstraints, 1, 30);
            Assert.Equal(new[] { "a/0/0", "b/0/0" }, Rows(repository));

            await repository.InsertSqlBulkCopyAsync(new[] { new Topic { Title = "c" } });
            Assert.Equal(new[] { "a/0/0", "b/0/0", "c/0/0" }, Rows(repository));
        }

        [Fact]
        public async Task Delete_EachForm_RemovesItsRows_AndNothingMatchedIsFalse()
        {
            var repository = Topics();
            // Ids run from 1 to 11, so rows[k] has Id k + 1, and the calls below remove each Id
            // exactly once.
            var rows = repository.InsertReturnList(Enumerable.Range(1, 11).Select(i => new Topic { Title = "t" + i }).ToList());

            Assert.True(repository.DeleteByExp<Topic>(x => x.Id == 1));
            Assert.Equal(1, await repository.DeleteByExpAsync<Topic>(x => x.Id == 2));
            Assert.True(repository.Delete<Topic>(3));
            Assert.True(repository.Delete<Topic>(new[] { 4, 5 }));
            // Casting to object selects the dywhere overload, where an entity or an entity array
            // acts only as a key condition.
            Assert.True(repository.Delete<Topic>((object)rows[5]));
            Assert.True(repository.Delete<Topic>((object)new[] { rows[6] }));
            Assert.True(repository.Delete<Topic>(x => x.Id == 8));
            Assert.True(repository.Delete(rows[8]));
            Assert.True(repository.Delete(new List<Topic> { rows[9] }));
            Assert.True(repository.DeleteFromSelected<Topic>(x => x.Id == 11));
            Assert.Empty(Rows(repository));

            repository.Insert(new Topic());
            // A row exists but nothing matches Id 99, so each form must report false and leave
            // that row in place.
            Assert.False(repository.DeleteByExp<Topic>(x => x.Id == 99));
            Assert.False(repository.Delete<Topic>(99));
            Assert.False(repository.Delete<Topic>(x => x.Id == 99));
            Assert.False(repository.DeleteFromSelected<Topic>(x => x.Id == 99));
            Assert.False(repository.Delete(new Topic { Id = 99 }));
            Assert.Single(Rows(repository));
        }

        [Fact]
        public void Update_EachForm_ChangesTheRows()
        {
            var repository = Topics();
            // Rows t1 to t4 get Ids 1 to 4, with Clicks and Score both equal to the index.
            repository.Insert(Enumerable.Range(1, 4).Select(i => new Topic { Title = "t" + i, Clicks = i, Score = i }).ToArray());

            Assert.True(repository.Update<Topic, string>(1, x => x.Title, "a"));
            Assert.True(repository.Update(new Topic { Id = 2, Title = "b", Clicks = 20, Score = 2 }));
            Assert.True(repository.Update<Topic, int>(x => x.Id == 3, x => x.Clicks, 30));
            // The member at the start of the expression is the target, so Clicks becomes 30 + 1 =
            // 31.
            Assert.True(repository.Update<Topic, int>(x => x.Id == 3, x => x.Clicks + 1));
            // Each expression updates its own column on row 4: Clicks becomes 4 + 10 = 14 and
            // Score becomes 4 * 2 = 8.
            Assert.True(repository.Update<Topic, int>(x => x.Id == 4, new List<Expression<Func<Topic, int>>> { x => x.Clicks + 10, x => x.Score * 2 }));
            Assert.Equal(new[] { "a/1/1", "b/20/2", "t3/31/3", "t4/14/8" }, Rows(repository));

            // The null Title is skipped, so row 1 keeps "a" while Clicks becomes 100. Its later
            // Score of 10 comes from the last IgnoreColumns call below.
            Assert.True(repository.UpdateSetSourceIgnore(new Topic { Id = 1, Title = null, Clicks = 100, Score = 1 }, v => v == null));
            // Only Clicks is written and the entity's Title "x" is not, so row 2 reads b/200/2.
            Assert.True(repository.UpdateColumns(new Topic { Id = 2, Title = "x", Clicks = 200 }, x => new { x.Clicks }));
            Assert.True(repository.UpdateColumns(new[] { new Topic { Id = 3, Title = "x", Score = 300 } }, x => x.Score));
            // Clicks and Score are left out, so row 4 keeps 14/8 and only its Title changes to d.
            Assert.True(repository.IgnoreColumns(new Topic { Id = 4, Title = "d" }, x => new { x.Clicks, x.Score }));
            Assert.True(repository.IgnoreColumns(new[] { new Topic { Id = 1, Title = "x", Clicks = 0, Score = 10 } }, x => new { x.Title, x.Clicks }));
            Assert.Equal(new[] { "a/100/10", "b/200/2", "t3/31/300", "d/14/8" }, Rows(repository));

            // The returned row holds the values as they stand after the update.
            var updated = repository.ExecuteUpdated(new[] { new Topic { Id = 2, Title = "e", Clicks = 2, Score = 2 } });
            Assert.Equal("e/2/2", updated.Select(t => $"{t.Title}/{t.Clicks}/{t.Score}").Single());

            Assert.False(repository.Update<Topic, int>(x => x.Id == 99, x => x.Clicks, 1));
            Assert.False(repository.Update(new Topic { Id = 99, Title = "z" }));
            // An empty column list changes nothing and is reported as false.
            Assert.False(repository.Update<Topic, int>(x => x.Id == 1, new List<Expression<Func<Topic, int>>>()));
            Assert.Equal(new[] { "a/100/10", "e/2/2", "t3/31/300", "d/14/8" }, Rows(repository));
        }
    }
}
