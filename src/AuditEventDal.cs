/*
 * Reads audit events through Entity Framework by mapping AuditEvent onto viewEvent instead of a
 * table. Properties whose names match the view's columns map by convention. When, Where and
 * ServerName are mapped to the view's _When, _Where and ComponentName, the last being the text
 * joined through tblEvent's ServerNameId.
 */
using System;
using System.Data.Entity;
using System.Linq;
using ParserInterfaces;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration;
namespace DataAccessLayer
{
    public class AuditEventDal : EfDal<AuditEvent>
    {
        public AuditEventDal(String connectionString)
            : base(connectionString)
        {

        }
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<AuditEvent>().ToTable("viewEvent");

            modelBuilder.Entity<AuditEvent>().Property(e => e.When).HasColumnName("_When");

            modelBuilder.Entity<AuditEvent>().Property(e => e.Where).HasColumnName("_Where");

            modelBuilder.Entity<AuditEvent>().Property(e => e.ServerName).HasColumnName("ComponentName");
        }
    }


    
}
