/*
 * Builds the audit database with raw SQL and writes events into it, using the connection and
 * transaction held by the base class. Execute inserts one event as plain text into the table named
 * by dbInfo. ExecuteTables creates six lookup tables, the id-based tblEvent and the text-based
 * tblEventTha, each only if missing. ExecuteViews adds viewEvent, which turns tblEvent's ids back
 * into lookup text. Every command is given the same transaction object, so all these statements
 * run inside whatever transaction the base class opened. The view reads the tables, so they must
 * exist before ExecuteViews creates it.
 */
using System;
using System.Data.SqlClient;
using ParserInterfaces;

namespace DataAccessLayer
{
    public class AdoDal : AbstractAdoDal
    {
        /// <summary>
        /// Only passes databaseInfo on; dbInfo, connection and transaction used below are not
        /// declared here and so come from the base class.
        /// </summary>
        public AdoDal(DatabaseInfo databaseInfo)
            : base(databaseInfo)
        {

        }

        /// <summary>
        /// Inserts one event as a single row and returns true; an error from ExecuteNonQuery
        /// surfaces as an exception rather than as false. The column list matches the text columns
        /// of tblEventTha as ExecuteTables creates it. It leaves out Alert_Status and status_Alert,
        /// so a row inserted here gets their 'N/A' defaults.
        /// </summary>
        protected override bool Execute(AuditEvent evt)
        {
            // Query to insert audit event
            String sql = "INSERT INTO [" + dbInfo.TableName + "] ([Component], [ObjectName], [ObjectType], [Who], [_When], [Operation], [What], [_Where], [Severity], [ServerName]) select @Component, @ObjectName, @ObjectType, @Who, @When, @Operation, @What, @Where, @Severity, @ServerName";

            // Command to execute
            SqlCommand cmd = new SqlCommand(sql, connection, transaction);
            // Each string field falls back to an empty string, so a null field is stored as ''
            // rather than NULL. ADO.NET does not send a parameter whose value is null, and the
            // query would then fail for a missing parameter.
            cmd.Parameters.AddWithValue("@Component", evt.Component ?? String.Empty);
            cmd.Parameters.AddWithValue("@ObjectName", evt.ObjectName ?? String.Empty);
            cmd.Parameters.AddWithValue("@ObjectType", evt.ObjectType ?? String.Empty);
            cmd.Parameters.AddWithValue("@Who", evt.Who ?? String.Empty);
            // When gets no fallback and goes as is into the NOT NULL _When column.
            cmd.Parameters.AddWithValue("@When", evt.When);
            cmd.Parameters.AddWithValue("@Operation", evt.Operation ?? String.Empty);
            cmd.Parameters.AddWithValue("@What", evt.What ?? String.Empty);
            cmd.Parameters.AddWithValue("@Where", evt.Where ?? String.Empty);
            cmd.Parameters.AddWithValue("@Severity", evt.Severity ?? String.Empty);
            cmd.Parameters.AddWithValue("@ServerName", evt.ServerName ?? String.Empty);

            // Start execution
            cmd.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Creates the schema one table per batch, each guarded by an existence check. Running it
        /// again against an existing database leaves existing tables as they are and only adds what
        /// is missing. One SqlCommand is reused, with only CommandText swapped, so all eight
        /// batches run on the same connection and transaction.
        /// </summary>
        protected override void ExecuteTables()
        {
            String sql = "";
            // The empty text only binds connection and transaction once; CommandText is always set
            // before each ExecuteNonQuery below.
            SqlCommand cmd = new SqlCommand(sql, connection, transaction);

            #region Table 1 - tblComponentType
            String tableName = "tblComponentType";
            // Looks in dbo.sysobjects for this name owned by uid 1, the dbo user, and creates the
            // table only when no row is found. Each lookup table has an identity Id starting at 1
            // as its clustered key and one nullable nvarchar(1024) value column. tblEvent stores
            // these Ids instead of the text.
            sql = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[ComponentType] [nvarchar](1024) NULL, \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
            #endregion Table 1 - tblComponentType

            #region Table 2 - tblObjectType
            // Same guarded pattern as tblComponentType; only the table name and the value column
            // name differ.
            tableName = "tblObjectType";
            sql = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[ObjectType] [nvarchar](1024) NULL, \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
            #endregion Table 2 - tblObjectType

            #region Table 3 - tblUser
            tableName = "tblUser";
            sql = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[UserName] [nvarchar](1024) NULL, \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
            #endregion Table 3 - tblUser

            #region Table 4 - tblOperation
            tableName = "tblOperation";
            sql = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[Operation] [nvarchar](1024) NULL, \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
            #endregion Table 4 - tblOperation

            #region Table 5 - tblSeverity
            tableName = "tblSeverity";
            sql = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[Severity] [nvarchar](1024) NULL, \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
            #endregion Table 5 - tblSeverity

            #region Table 6 - tblComponentName
            // tblEvent reaches this table through ServerNameId, and the view returns its text as
            // ComponentName.
            tableName = "tblComponentName";

            sql = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[ComponentName] [nvarchar](1024) NULL, \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
            #endregion Table 6 - tblComponentName

            #region Table 7 - tblEvent
            tableName = "tblEvent";
            // Gives "ClustIndex-tblEvent-_When". The same string is both looked up in sys.indexes
            // and used in CREATE CLUSTERED INDEX, so later runs find the index and skip it.
            string indexName = "ClustIndex-" + tableName + "-_When";

            // The primary key on Id is NONCLUSTERED so that the table's single clustered index can
            // go on _When instead. The second block adds that index, in descending _When order,
            // only when no index of that name exists anywhere in sys.indexes and the table is
            // present. ComponentTypeId, ObjectTypeId, UserId and ServerNameId are NOT NULL, while
            // OperationId and SeverityId may be NULL, which MainEvent mirrors with int and int?.
            sql = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) \r\n" +
                                "BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [bigint] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[ComponentTypeId] [int] NOT NULL, \r\n" +
                                "[ObjectName] [nvarchar](1024) NULL, \r\n" +
                                "[ObjectTypeId] [int] NOT NULL, \r\n" +
                                "[UserId] [int] NOT NULL, \r\n" +
                                "[_When] [datetime] NOT NULL, \r\n" +
                                "[OperationId] [int] NULL, [What] [nvarchar](max) NULL, \r\n" +
                                "[_Where] [nvarchar](1024) NULL, [SeverityId] [int] NULL, \r\n" +
                                "[ServerNameId] [int] NOT NULL, [Reserved1] [int] NULL, \r\n" +
                                "[Reserved2] [nvarchar](max) NULL, [Reserved3] [nvarchar](max) NULL, \r\n" +
                                "[Reserved4] [nvarchar](max) \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY NONCLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n" +
                                "\r\n" +
                                "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = '" + indexName + "') \r\n" +
                                "BEGIN \r\n" +
                                "IF EXISTS (SELECT * FROM sys.tables WHERE name = '" + tableName + "') \r\n" +
                                "BEGIN \r\n" +
                                "CREATE CLUSTERED INDEX [" + indexName + "] ON [dbo].[" + tableName + "] \r\n" +
                                "( \r\n" +
                                "[_When] DESC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                "END \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery(); 
            #endregion Table 7 - tblEvent


            #region Table 8 - tblEventTha
            // Text-based event table: each field is stored as written rather than as a lookup id,
            // and its columns match what Execute inserts.
            tableName = "tblEventTha";
            string shortSql = "";

            // Runs ahead of the CREATE block in the same batch. If tblEventTha already has columns
            // but lacks Alert_Status, both Alert_Status and status_Alert are added. Because both
            // are NOT NULL with a default, existing rows receive 'N/A'. On a new database the
            // table has no columns yet, so this part does nothing and the CREATE below adds both
            // columns itself. Only Alert_Status is tested, so a table that already has it gets no
            // change to status_Alert either.
            shortSql = "IF Exists(select * from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = N'" + tableName + "') BEGIN " +
                                " IF NOT EXISTS( SELECT * FROM INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = N'" + tableName + "' AND COLUMN_NAME = 'Alert_Status' ) BEGIN" +
                                " ALTER TABLE [" + tableName + "] ADD Alert_Status nvarchar(max) NOT NULL DEFAULT  'N/A'," +
                                " status_Alert nvarchar(50) NOT NULL DEFAULT  'N/A' END END";

            // Now "ClustIndex-tblEventTha-_When", used for the same check-then-create index step
            // as tblEvent.
            indexName = "ClustIndex-" + tableName + "-_When";

            // Joins the column upgrade, the guarded CREATE TABLE and the guarded clustered index
            // into one batch. As with tblEvent, the primary key is nonclustered so that the
            // clustered index can be placed on _When.
            sql = shortSql + " IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + tableName + "' AND uid = 1 ) \r\n" +
                                "BEGIN \r\n" +
                                "CREATE TABLE [" + tableName + "] ([Id] [bigint] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[Component] [nvarchar](1024) NULL, \r\n" +
                                "[ObjectName] [nvarchar](1024) NULL, \r\n" +
                                "[ObjectType] [nvarchar](1024) NULL, \r\n" +
                                "[Operation] [nvarchar](1024) NULL, \r\n" +
                                "[ServerName] [nvarchar](1024) NULL, \r\n" +
                                "[Severity] [nvarchar](1024) NULL, \r\n" +
                                "[What] [nvarchar](max) NULL, \r\n" +
                                "[_When] [datetime] NOT NULL, \r\n" +
                                "[_Where] [nvarchar](1024) NULL, [Who] [nvarchar](1024) NULL, \r\n" +
                                "[AOBH_NorAlert_Status] [nvarchar](1024) NULL, \r\n" +
                                "[AOBH_ThreAlert_Status] [nvarchar](max) NULL, \r\n" +
                                "[AER_NorAlert_Status] [nvarchar](1024) NULL, \r\n" +
                                "[AER_ThreAlert_Status] [nvarchar](max) NULL, \r\n" +
                                "[Reserved1] [nvarchar](1024) NULL, \r\n" +
                                "[Reserved2] [nvarchar](max) NULL, \r\n" +
                                "[Alert_Status] [nvarchar](max) NOT NULL DEFAULT 'N/A', \r\n" +
                                "[status_Alert] [nvarchar](50) NOT NULL DEFAULT 'N/A', \r\n" +
                                "CONSTRAINT [PK_" + tableName + "] PRIMARY KEY NONCLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "END \r\n" +
                                "\r\n" +
                                "IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = '" + indexName + "') \r\n" +
                                "BEGIN \r\n" +
                                "IF EXISTS (SELECT * FROM sys.tables WHERE name = '" + tableName + "') \r\n" +
                                "BEGIN \r\n" +
                                "CREATE CLUSTERED INDEX [" + indexName + "] ON [dbo].[" + tableName + "] \r\n" +
                                "( \r\n" +
                                "[_When] DESC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                "END \r\n" +
                                "END \r\n";

            // Command to execute
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
            #endregion Table 8 - tblEventTha

        }

        /// <summary>
        /// Creates viewEvent only when no view of that name exists. An existing view is left
        /// unchanged even if its definition differs.
        /// </summary>
        protected override void ExecuteViews()
        {
            String viewName = "viewEvent";
            // The existence check runs as a separate query because CREATE VIEW must be the first
            // statement in its batch. It therefore cannot sit inside an IF block the way the
            // CREATE TABLE statements do.
            String sql = "SELECT [name] FROM sys.views WHERE [name] = N'" + viewName + "' ";
            SqlCommand cmd = new SqlCommand(sql, connection, transaction);
            // ExecuteScalar returns the first column of the first row, or null when the query
            // finds no view of that name.
            Object result = cmd.ExecuteScalar();

            if (result == null)
            {
                // Turns tblEvent's ids back into text with one LEFT OUTER JOIN per lookup table.
                // An event whose id has no matching lookup row still appears, with NULL in that
                // column. The output names Component, Who and ComponentName differ from the source
                // columns, and AuditEventDal maps its properties onto these names. The Reserved
                // columns are not selected.
                sql = "CREATE VIEW [" + viewName + "] \r\n" +
                        "AS \r\n" +
                        "SELECT [evt].[Id] \r\n" +
                        "	,[compType].[ComponentType] as [Component] \r\n" +
                        "	,[evt].[ObjectName] \r\n" +
                        "	,[objType].[ObjectType] \r\n" +
                        "	,[users].[UserName] as [Who] \r\n" +
                        "	,[evt].[_When] \r\n" +
                        "	,[operation].[Operation] \r\n" +
                        "	,[evt].[What] \r\n" +
                        "	,[evt].[_Where] \r\n" +
                        "	,[severity].[Severity] \r\n" +
                        "	,[compName].[ComponentName] \r\n" +
                        "FROM [tblEvent] evt \r\n" +
                        "LEFT OUTER JOIN [tblComponentType] compType \r\n" +
                        "ON evt.ComponentTypeId = compType.Id \r\n" +
                        "LEFT OUTER JOIN [tblObjectType] objType \r\n" +
                        "ON evt.ObjectTypeId = objType.Id \r\n" +
                        "LEFT OUTER JOIN [tblUser] users \r\n" +
                        "ON evt.UserId = users.Id \r\n" +
                        "LEFT OUTER JOIN [tblOperation] operation \r\n" +
                        "ON evt.OperationId = operation.Id \r\n" +
                        "LEFT OUTER JOIN [tblSeverity] severity \r\n" +
                        "ON evt.SeverityId = severity.Id \r\n" +
                        "LEFT OUTER JOIN [tblComponentName] compName \r\n" +
                        "ON evt.ServerNameId = compName.Id \r\n";

                // Command to execute
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
