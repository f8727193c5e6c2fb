/*
 * Points the one SampleTable class at each of the six lookup tables by giving every table its own
 * DbContext subclass. Entity Framework builds and caches one model per context type, so each
 * subclass can map SampleTable to a different table and column without clashing. Only OperationDal
 * is public; the others are visible only inside this assembly.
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
    class ComponentDal : EfDal<SampleTable>
    {
        public ComponentDal(String connectionString)
            : base(connectionString)
        { 
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Reads tblComponentType, the table tblEvent reaches through ComponentTypeId;
            // tblComponentName has its own context further down.
            modelBuilder.Entity<SampleTable>().ToTable("tblComponentType");
            // Without this rename Entity Framework would look for a column called Name, which none
            // of the lookup tables has.
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName("ComponentType");
        }
    }

    class ObjectTypeDal : EfDal<SampleTable>
    {
        public ObjectTypeDal(String connectionString)
            : base(connectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblObjectType");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName("ObjectType");
        }
    }

    class UserDal : EfDal<SampleTable>
    {
        public UserDal(String connectionString)
            : base(connectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblUser");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName("UserName");
        }
    }

    public class OperationDal : EfDal<SampleTable>
    {
        public OperationDal(String connectionString)
            : base(connectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblOperation");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName("Operation");
        }
    }

    class SeverityDal : EfDal<SampleTable>
    {
        public SeverityDal(String connectionString)
            : base(connectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<SampleTable>().ToTable("tblSeverity");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName("Severity");
        }
    }

    class ComponentNameDal : EfDal<SampleTable>
    {
        public ComponentNameDal(String connectionString)
            : base(connectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // This is the table tblEvent reaches through ServerNameId, so this context holds
            // server names under the column ComponentName.
            modelBuilder.Entity<SampleTable>().ToTable("tblComponentName");
            modelBuilder.Entity<SampleTable>().Property(e => e.Name).HasColumnName("ComponentName");
        }
    }


    
}
