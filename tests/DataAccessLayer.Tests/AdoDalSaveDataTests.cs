/*
 * Checks AdoDal.SaveData against a live SQL Server database. One test saves the two fixture events
 * and reads each column back with plain queries. The other shows that one bad timestamp fails the
 * whole batch and leaves the table empty. Each test gets a new database from the shared fixture.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using DataAccessLayer;
using Errors;
using ParserInterfaces;
using Xunit;

namespace DataAccessLayer.Tests
{
    [Collection("SqlServer")]
    public class AdoDalSaveDataTests
    {
        private readonly DatabaseInfo info;

        public AdoDalSaveDataTests(SqlServerFixture sqlServer)
        {
            info = sqlServer.NewDatabase();
            // The queries below hard-code this name, so it must match the table AdoDal writes to.
            info.TableName = "tblEventTha";
            new AdoDal(info).CreateDatabase();
        }

        [Fact]
        public void SaveData_InsertsTheBatchIntoTheNamedTable()
        {
            Assert.True(new AdoDal(info).SaveData(SqlServerFixture.Events()));

            Assert.Equal(new object[] { "ann", "bob" }, SqlServerFixture.Column(info, "SELECT Who FROM tblEventTha ORDER BY _When"));
            Assert.Equal(new object[] { new DateTime(2024, 5, 1, 10, 0, 0), new DateTime(2024, 5, 2, 11, 30, 5) }, SqlServerFixture.Column(info, "SELECT _When FROM tblEventTha ORDER BY _When"));
            Assert.Equal("host2", SqlServerFixture.Scalar(info, "SELECT [_Where] FROM tblEventTha WHERE Who = 'bob'"));
            // Both alert columns come back as N/A for a row that the batch inserted.
            Assert.Equal("N/A", SqlServerFixture.Scalar(info, "SELECT Alert_Status FROM tblEventTha WHERE Who = 'bob' AND status_Alert = 'N/A'"));
        }

        [Fact]
        public void SaveData_WithAnEventOutsideSqlDatetime_RollsBackTheWholeBatch()
        {
            List<AuditEvent> events = SqlServerFixture.Events();
            // DateTime.MinValue is below the SqlDateTime range, so only this second event can fail
            // to convert.
            events[1].When = DateTime.MinValue;

            SysazoCustomException error = Assert.Throws<SysazoCustomException>(() => new AdoDal(info).SaveData(events));

            Assert.IsType<SqlTypeException>(error.InnerException);
            // Zero rows show that the valid first event was rolled back along with the failing
            // one.
            Assert.Equal(0, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM tblEventTha"));
        }
    }
}
