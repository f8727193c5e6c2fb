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
            info.TableName = "AuditLog";
            SqlServerFixture.Prepare(info, "CREATE TABLE [AuditLog] ([Component] nvarchar(1024), [ObjectName] nvarchar(1024), [ObjectType] nvarchar(1024), [Who] nvarchar(1024), " +
                "[_When] datetime NOT NULL, [Operation] nvarchar(1024), [What] nvarchar(max), [Where] nvarchar(1024), [Severity] nvarchar(1024), [ServerName] nvarchar(1024))");
        }

        [Fact]
        public void SaveData_InsertsTheBatchIntoTheNamedTable()
        {
            Assert.True(new AdoDal(info).SaveData(SqlServerFixture.Events()));

            Assert.Equal(new object[] { "ann", "bob" }, SqlServerFixture.Column(info, "SELECT Who FROM AuditLog ORDER BY _When"));
            Assert.Equal(new object[] { new DateTime(2024, 5, 1, 10, 0, 0), new DateTime(2024, 5, 2, 11, 30, 5) }, SqlServerFixture.Column(info, "SELECT _When FROM AuditLog ORDER BY _When"));
            Assert.Equal("host2", SqlServerFixture.Scalar(info, "SELECT [Where] FROM AuditLog WHERE Who = 'bob'"));
        }

        [Fact]
        public void SaveData_WithAnEventOutsideSqlDatetime_RollsBackTheWholeBatch()
        {
            List<AuditEvent> events = SqlServerFixture.Events();
            events[1].When = DateTime.MinValue;

            SysazoCustomException error = Assert.Throws<SysazoCustomException>(() => new AdoDal(info).SaveData(events));

            Assert.IsType<SqlTypeException>(error.InnerException);
            Assert.Equal(0, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM AuditLog"));
        }
    }
}
