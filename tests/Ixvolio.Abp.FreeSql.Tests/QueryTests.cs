/*
 * Exercises the read side and the transaction wrappers on one SQLite database whose Topic table
 * starts empty. Results are compared with rows worked out by hand from the inserted values.
 */
using System.Data;
using Xunit;

namespace IxvoLio.Abp.FreeSql.Tests
{
    public class QueryTests : TestDatabase
    {
        [Fact]
        public void Query_FiltersOrdersAndPages()
        {
            var repository = Topics();
            // Ids 1, 2 and 3 go to a, b and c with Clicks 3, 1 and 2; the traces below rest on
            // these values.
            repository.Insert(new Topic { Title = "a", Clicks = 3 }, new Topic { Title = "b", Clicks = 1 }, new Topic { Title = "c", Clicks = 2 });

            dynamic row = repository.Query("select Title from Topic where Clicks = @clicks", new { clicks = 1 }).Single();
            Assert.Equal("b", (string)row.Title);
            Assert.Equal(2, repository.Query<Topic>("select * from Topic where Title = @title", new { title = "c" }).Single().Clicks);
            Assert.Equal("bc", string.Concat(repository.Query<Topic, int>(x => x.Clicks < 3, x => x.Clicks).Select(t => t.Title)));
            // A null filter keeps every row, and descending by Clicks gives a(3), c(2), b(1),
            // hence "acb".
            Assert.Equal("acb", string.Concat(repository.Query<Topic, int>(null, x => x.Clicks, false).Select(t => t.Title)));

            // All three rows match, and page 2 of size 2 holds only the third. The total counts
            // every match, not just the page.
            Assert.Single(repository.QueryPage<Topic>(x => x.Clicks > 0, out var total, 2, 2));
            Assert.Equal(3, total);
            Assert.Equal(2, repository.QueryPage<Topic>("select * from Topic where Clicks > 1", out total, 1, 5).Count);
            Assert.Equal(2, total);
            // Page 3 of size 2 starts after row 4, which is past the three rows, so it is empty
            // while total is still 3.
            Assert.Empty(repository.QueryPage<Topic>("select * from Topic", out total, 3, 2));
            Assert.Equal(3, total);
        }

        [Fact]
        public void Aggregates_AgreeWithTheRows()
        {
            var repository = Topics();
            // Clicks 1, 2 and 6 give a count of 2 above 1, a sum of 9 and an average of 3. Prices
            // give a max of 4 and a min of 1.5.
            repository.Insert(new Topic { Clicks = 1, Price = 1.5m }, new Topic { Clicks = 2, Price = 4m }, new Topic { Clicks = 6, Price = 2.5m });

            Assert.Equal(2, repository.Count<Topic>(x => x.Clicks > 1));
            Assert.True(repository.Any<Topic>(x => x.Clicks == 6));
            Assert.False(repository.Any<Topic>(x => x.Clicks == 7));
            // Sum is read as a decimal even over the int column.
            Assert.Equal(9m, repository.Sum<Topic, int>(x => x.Clicks));
            Assert.Equal(4m, repository.Max<Topic>(x => x.Price));
            Assert.Equal(1.5m, repository.Min<Topic>(x => x.Price));
            Assert.Equal(3d, repository.Avg<Topic, int>(x => x.Clicks));
        }

        [Fact]
        public void Tran_EachOverloadCommits_AndFalseRollsBack()
        {
            var repository = Topics();

            // T does not appear in the parameters, so it has to be named. The lambda's int result
            // is dropped because the lambda binds to Action.
            Assert.True(repository.Tran<object>(db => db.Insert(new Topic { Title = "a" }).ExecuteAffrows()));
            Assert.True(repository.Tran(db => db.Insert(new Topic { Title = "b" }).ExecuteAffrows() == 1));
            Assert.True(repository.Tran(IsolationLevel.Serializable, db => { db.Insert(new Topic { Title = "c" }).ExecuteAffrows(); }));
            Assert.True(repository.Tran(IsolationLevel.ReadCommitted, db => db.Insert(new Topic { Title = "d" }).ExecuteAffrows() == 1));
            // A false result from the Func rolls back its insert, which is why x and y are absent
            // below.
            Assert.False(repository.Tran(db => db.Insert(new Topic { Title = "x" }).ExecuteAffrows() == 0));
            Assert.False(repository.Tran(IsolationLevel.ReadCommitted, db => db.Insert(new Topic { Title = "y" }).ExecuteAffrows() == 0));

            Assert.Equal(new[] { "a/0/0", "b/0/0", "c/0/0", "d/0/0" }, Rows(repository));
        }

        [Fact]
        public void Tran_OnThrow_RollsBackCallsBackAndRethrows()
        {
            var repository = Topics();
            Exception called = null;

            var error = Assert.Throws<InvalidOperationException>(() => repository.Tran(db =>
            {
                db.Insert(new Topic { Title = "a" }).ExecuteAffrows();
                db.Update<Topic>().Where(x => true).Set(x => x.Clicks, 5).ExecuteAffrows();
                // Inside the transaction, the uncommitted insert and update are already visible
                // through the same IFreeSql.
                Assert.Equal(5, db.Select<Topic>().Sum(x => x.Clicks));
                throw new InvalidOperationException("stop");
            }, e => called = e));

            Assert.Equal("stop", error.Message);
            Assert.Same(error, called);
            // The throw undid both the insert and the update, which leaves the table empty.
            Assert.Empty(Rows(repository));
        }
    }
}
