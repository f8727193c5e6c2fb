/*
 * Wraps an Entity Framework DbContext as a generic IDal for one entity type. Add only stages the
 * entity in the context's change tracker, and nothing reaches the database until Save calls
 * SaveChanges. Search returns the whole set as a query that runs only when enumerated, so callers
 * can add filters before it executes.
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
    public class EfDal<AnyType> : DbContext, IDal<AnyType> where AnyType : class
    {
        public EfDal(String connectionString)
            : base(connectionString)
        { }

        public void Add(AnyType anyType)
        {
            this.Set<AnyType>().Add(anyType);
        }

        public void Save()
        {
            this.SaveChanges();
        }

        public IQueryable<AnyType> Search()
        {
            return this.Set<AnyType>();
        }

    }
}
