/*
 * Declares a generic store of reference types with add, save and a queryable search.
 */
using System.Linq;

namespace ParserInterfaces
{
    public interface IDal<AnyType> where AnyType : class
    {
        void Add(AnyType anyType);

        void Save();

        IQueryable<AnyType> Search();
    }
}
