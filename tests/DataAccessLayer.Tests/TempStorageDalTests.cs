/*
 * Covers TempStorageDal, which keeps event batches as XML files in a folder. A saved batch must
 * come back intact through XmlSerializer, and saving into a folder that CreateRepository never
 * made must throw. No database is involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using DataAccessLayer;
using ParserInterfaces;
using Xunit;

namespace DataAccessLayer.Tests
{
    public class TempStorageDalTests
    {
        [Fact]
        public void SaveData_WritesOneXmlFileInsideTheFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tempstorage-" + Guid.NewGuid().ToString("N"));
            var dal = new TempStorageDal(folder);
            var events = new[]
            {
                new AuditEvent { Component = "Db", Who = "ann", When = new DateTime(2024, 5, 1, 10, 0, 0), Severity = "High" },
                new AuditEvent { Component = "Web", Who = "bob", When = new DateTime(2024, 5, 2, 11, 0, 0), Severity = "Low" }
            };

            // CreateRepository has to run first, because the second test shows that SaveData does
            // not create the folder.
            dal.CreateRepository();
            Assert.True(dal.SaveData(events));

            // Assert.Single fails unless the batch became exactly one file.
            string file = Assert.Single(Directory.GetFiles(folder));
            using (var stream = File.OpenRead(file))
            {
                // The file must hold a List<AuditEvent> in XmlSerializer form, with the events in
                // their original order.
                var read = (List<AuditEvent>)new XmlSerializer(typeof(List<AuditEvent>)).Deserialize(stream);
                Assert.Equal(new[] { "Db", "Web" }, read.ConvertAll(e => e.Component));
                Assert.Equal(new[] { "ann", "bob" }, read.ConvertAll(e => e.Who));
                Assert.Equal(events[1].When, read[1].When);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SaveData_WithoutCreateRepository_Throws()
        {
            string folder = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N"));
            var dal = new TempStorageDal(folder);

            // The folder name is new and the folder is never created, so the write fails with
            // DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => dal.SaveData(new List<AuditEvent> { new AuditEvent() }));
        }
    }
}
