/*
 * Runs DalEvents.CreateRepository against fresh SQL Server databases in three cases: once on an
 * empty database, twice on a database that holds an older tblEventTha, and once where a table
 * already has the view's name. The assertions check the created objects, the seeded severities,
 * the columns added to old data, and that a failure leaves no tables behind.
 */
using System.Data.SqlClient;
using DataAccessLayer;
using Errors;
using ParserInterfaces;
using Xunit;

namespace DataAccessLayer.Tests
{
    [Collection("SqlServer")]
    public class DalEventsCreateRepositoryTests
    {
        /// <summary>
        /// Kept so that each test creates its own database, since two tests put objects into it
        /// before CreateRepository runs.
        /// </summary>
        private readonly SqlServerFixture sqlServer;

        public DalEventsCreateRepositoryTests(SqlServerFixture sqlServer)
        {
            this.sqlServer = sqlServer;
        }

        [Fact]
        public void CreateRepository_MakesTablesViewAndSeverities()
        {
            DatabaseInfo info = sqlServer.NewDatabase();

            new DalEvents(info).CreateRepository();

            foreach (string table in new[] { "tblComponentType", "tblObjectType", "tblUser", "tblOperation", "tblComponentName", "tblEvent", "tblEventTha", "viewEvent" })
            {
                // Count(*) succeeds only if the object exists, and a zero count means it starts
                // empty.
                Assert.Equal(0, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM [" + table + "]"));
            }
            // Both named indexes on _When must exist, one for tblEvent and one for tblEventTha.
            Assert.Equal(2, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM sys.indexes WHERE name IN ('ClustIndex-tblEvent-_When', 'ClustIndex-tblEventTha-_When')"));
            Assert.Equal(new object[] { "High", "Low", "Medium" }, SqlServerFixture.Column(info, "SELECT Severity FROM tblSeverity ORDER BY Severity"));
        }

        [Fact]
        public void CreateRepository_AddsAlertColumnsToAnOldTable_AndChangesNothingTheSecondTime()
        {
            DatabaseInfo info = sqlServer.NewDatabase();
            SqlServerFixture.Prepare(info,
                "CREATE TABLE [tblEventTha] ([Id] [bigint] IDENTITY(1,1) NOT NULL, [What] [nvarchar](max) NULL, [_When] [datetime] NOT NULL)",
                "INSERT INTO [tblEventTha] ([What], [_When]) VALUES ('old', '2020-01-01')");

            new DalEvents(info).CreateRepository();
            // The second run must not fail on the columns and severities that the first run added.
            new DalEvents(info).CreateRepository();

            // The existing row gets N/A in both alert columns added to the old table.
            Assert.Equal("N/A", SqlServerFixture.Scalar(info, "SELECT Alert_Status FROM tblEventTha WHERE What = 'old'"));
            Assert.Equal("N/A", SqlServerFixture.Scalar(info, "SELECT status_Alert FROM tblEventTha WHERE What = 'old'"));
            // Three rows after two runs mean the severities were not seeded twice.
            Assert.Equal(3, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM tblSeverity"));
        }

        [Fact]
        public void CreateRepository_WhenTheViewCannotBeMade_RollsBackTheTables()
        {
            DatabaseInfo info = sqlServer.NewDatabase();
            // A table named viewEvent takes the name, so the view of that name cannot be created.
            SqlServerFixture.Prepare(info, "CREATE TABLE [viewEvent] ([Id] [int] NULL)");

            SysazoCustomException error = Assert.Throws<SysazoCustomException>(() => new DalEvents(info).CreateRepository());

            Assert.IsType<SqlException>(error.InnerException);
            // tblEvent is absent, which shows that the tables created in the same run were rolled
            // back.
            Assert.Equal(0, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'tblEvent'"));
        }
    }
}
