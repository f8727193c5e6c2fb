/*
 * Describes one row of tblEventTha, where every field is kept as text rather than as a lookup id,
 * and binds it to that table through EventThaDal. Property names equal the column names, which is
 * why they keep the underscores of _When and _Where. Id is the key by convention.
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
    public class MainEventTha
    {
        public long Id { get; set; }

        public String Component { get; set; }

        public String ObjectName { get; set; }

        public String ObjectType { get; set; }

        public String Operation { get; set; }

        public String ServerName { get; set; }

        public String Severity { get; set; }
        
        public String What { get; set; }

        public DateTime _When { get; set; }

        public String _Where { get; set; }

        public String Who { get; set; }

        public String AOBH_NorAlert_Status { get; set; }

        public String AOBH_ThreAlert_Status { get; set; }

        public String AER_NorAlert_Status { get; set; }

        public String AER_ThreAlert_Status { get; set; }

        public String Reserved1 { get; set; }

        public String Reserved2 { get; set; }

        /// <summary>
        /// This property and status_Alert map to NOT NULL columns. Entity Framework inserts the
        /// null rather than the database default, so inserts with null here fail.
        /// </summary>
        public String Alert_Status { get; set; }

        /// <summary>
        /// A raw INSERT that leaves this column out, as AdoDal.Execute does, gets the table's 'N/A'
        /// default instead.
        /// </summary>
        public String status_Alert { get; set; }

        
        public MainEventTha()
        {
            // Same explicit DateTime.MinValue start as MainEvent. _When maps to a NOT NULL
            // datetime column, so callers must set a real time before saving.
            _When = DateTime.MinValue;
        }
    }

    class EventThaDal : EfDal<MainEventTha>
    {
        public EventThaDal(String connectionString)
            : base(connectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MainEventTha>().ToTable("tblEventTha");
        }
    }
}
