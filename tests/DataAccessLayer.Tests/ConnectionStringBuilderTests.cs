/*
 * Parses the strings that ConnectionStringBuilder produces back through
 * SqlConnectionStringBuilder, so the tests compare keys rather than exact text. No database is
 * contacted.
 */
using System.Data.SqlClient;
using DataAccessLayer;
using ParserInterfaces;
using Xunit;

namespace DataAccessLayer.Tests
{
    public class ConnectionStringBuilderTests
    {
        [Fact]
        public void SqlAuthentication_WritesUserAndPassword()
        {
            var info = new DatabaseInfo { ServerName = "srv", DatabaseName = "Audit", UserName = "sa", Password = "pw" };

            var built = new SqlConnectionStringBuilder(ConnectionStringBuilder.BuildWithDatabase(info));

            Assert.Equal("srv", built.DataSource);
            Assert.Equal("Audit", built.InitialCatalog);
            Assert.False(built.IntegratedSecurity);
            Assert.Equal("sa", built.UserID);
            Assert.Equal("pw", built.Password);
        }

        [Fact]
        public void WindowsAuthentication_WritesNoCredentials()
        {
            // Credentials are set here, but WindowsAuthentication is on, so they must be left out
            // of the string.
            var info = new DatabaseInfo { ServerName = "srv", DatabaseName = "Audit", UserName = "sa", Password = "pw", WindowsAuthentication = true };

            var built = new SqlConnectionStringBuilder(ConnectionStringBuilder.BuildWithDatabase(info));

            Assert.True(built.IntegratedSecurity);
            // A key missing from the string reads back as an empty string.
            Assert.Equal("", built.UserID);
            Assert.Equal("", built.Password);
        }

        [Fact]
        public void BuildWithoutDatabase_NamesNoDatabase()
        {
            var info = new DatabaseInfo { ServerName = "srv", DatabaseName = "Audit", UserName = "sa", Password = "pw" };

            // Credentials are kept while the catalog is dropped. This lets a caller such as
            // SqlServerFixture.Prepare connect before the database exists.
            var built = new SqlConnectionStringBuilder(ConnectionStringBuilder.BuildWithoutDatabase(info));

            Assert.Equal("", built.InitialCatalog);
            Assert.Equal("sa", built.UserID);
        }
    }
}
