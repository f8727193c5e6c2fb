/*
 * Saves the fixture events through DalEvents into a repository built by CreateRepository and
 * checks three things. Repeated values share one lookup row across batches. A severity not found
 * in tblSeverity is stored as id 0, while tblEventTha keeps its text. AuditEventDal.Search returns
 * every saved field through viewEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAccessLayer;
using ParserInterfaces;
using Xunit;

namespace DataAccessLayer.Tests
{
    [Collection("SqlServer")]
    public class DalEventsSaveDataTests
    {
        private readonly DatabaseInfo info;

        public DalEventsSaveDataTests(SqlServerFixture sqlServer)
        {
            info = sqlServer.NewDatabase();
            // Each test runs on a new database with the full schema already in place.
            new DalEvents(info).CreateRepository();
        }

        [Fact]
        public void SaveData_StoresLookupIdsAndText_AndReusesLookupRows()
        {
            DalEvents dal = new DalEvents(info);

            Assert.True(dal.SaveData(SqlServerFixture.Events()));
            // Saving the first event again adds event rows, but it must reuse the lookup rows that
            // already exist.
            Assert.True(dal.SaveData(SqlServerFixture.Events().Take(1)));

            // The three events hold one component, two object types, two users and one operation.
            // Each count therefore equals the number of distinct values, not the number of events
            // saved.
            Assert.Equal(1, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM tblComponentType"));
            Assert.Equal(2, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM tblObjectType"));
            Assert.Equal(2, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM tblUser"));
            Assert.Equal(1, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM tblOperation"));
            Assert.Equal(1, SqlServerFixture.Scalar(info, "SELECT Count(*) FROM tblComponentName"));
            Assert.Equal(new object[] { "ann", "bob", "ann" }, SqlServerFixture.Column(info, "SELECT u.UserName FROM tblEvent e JOIN tblUser u ON e.UserId = u.Id ORDER BY e.Id"));
            Assert.Equal(new object[] { "High", "Low", "High" }, SqlServerFixture.Column(info, "SELECT s.Severity FROM tblEvent e JOIN tblSeverity s ON e.SeverityId = s.Id ORDER BY e.Id"));
            // Every event is also copied into tblEventTha, with N/A in both alert columns.
            Assert.Equal(new object[] { "ann", "bob", "ann" }, SqlServerFixture.Column(info, "SELECT Who FROM tblEventTha WHERE Alert_Status = 'N/A' AND status_Alert = 'N/A' ORDER BY Id"));
        }

        [Fact]
        public void SaveData_WithAnUnknownOrNoSeverity_SavesTheEventsWithoutASeverityId()
        {
            List<AuditEvent> events = SqlServerFixture.Events();
            events[0].Severity = null;
            // Critical is not among the seeded High, Low and Medium rows.
            events[1].Severity = "Critical";

            Assert.True(new DalEvents(info).SaveData(events));

            // Both the missing and the unknown severity give a SeverityId of 0 rather than NULL.
            Assert.Equal(new object[] { 0, 0 }, SqlServerFixture.Column(info, "SELECT SeverityId FROM tblEvent ORDER BY Id"));
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, SqlServerFixture.Column(info, "SELECT Severity FROM viewEvent ORDER BY Id"));
            // tblEventTha keeps the severity text as given, with NULL for the missing one.
            Assert.Equal(new object[] { DBNull.Value, "Critical" }, SqlServerFixture.Column(info, "SELECT Severity FROM tblEventTha ORDER BY Id"));
        }

        [Fact]
        public void Search_ReadsTheSavedEventsBackThroughTheView()
        {
            List<AuditEvent> saved = SqlServerFixture.Events();
            new DalEvents(info).SaveData(saved);

            using (AuditEventDal dal = new AuditEventDal(ConnectionStringBuilder.BuildWithDatabase(info)))
            {
                // Sorting by Id puts the rows in insert order, so they match the saved list index
                // by index.
                List<AuditEvent> read = dal.Search().OrderBy(e => e.Id).ToList();

                Assert.Equal(2, read.Count);
                for (int i = 0; i < 2; i++)
                {
                    // Each of the ten fields must come back unchanged after being saved and read
                    // through viewEvent.
                    Assert.Equal(
                        new object[] { saved[i].Component, saved[i].ObjectName, saved[i].ObjectType, saved[i].Who, saved[i].When, saved[i].Operation, saved[i].What, saved[i].Where, saved[i].Severity, saved[i].ServerName },
                        new object[] { read[i].Component, read[i].ObjectName, read[i].ObjectType, read[i].Who, read[i].When, read[i].Operation, read[i].What, read[i].Where, read[i].Severity, read[i].ServerName });
                }
            }
        }
    }
}
