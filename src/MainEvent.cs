/*
 * Describes one row of tblEvent for Entity Framework and binds it to that table through EventDal.
 * Property names equal the column names, including _When and _Where, so no column mapping is
 * needed. Id is taken as the key by convention. The *Id properties hold Id values from the lookup
 * tables, and OperationId and SeverityId are nullable like their columns.
 */
using System;
using System.Data.Entity;
using ParserInterfaces;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration;
namespace DataAccessLayer
{
    public class MainEvent
    {
        public long Id { get; set; }
        
        public int ComponentTypeId { get; set; }

        public String ObjectName { get; set; }

        
        public int ObjectTypeId { get; set; }

        public int UserId { get; set; }
        
        public DateTime _When { get; set; }
        
        public int? OperationId { get; set; }

        public String What { get; set; }

        public String _Where { get; set; }

        public int? SeverityId { get; set; }

        public int ServerNameId { get; set; }

        public int Reserved1 { get; set; }
        
        public String Reserved2 { get; set; }


        public String Reserved3 { get; set; }

        public String Reserved4 { get; set; }

        public MainEvent()
        {
            // DateTime.MinValue is also the value a DateTime gets by default. A real time must be
            // set before saving, because SQL Server's datetime column starts in the year 1753 and
            // cannot hold this value.
            _When = DateTime.MinValue;
        }
    }

    class EventDal : EfDal<MainEvent>
    {
        public EventDal(String connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MainEvent>().ToTable("tblEvent");
        }

    }
}
