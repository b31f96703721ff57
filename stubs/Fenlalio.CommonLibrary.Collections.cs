// Stand-in for the platform's collections: the entity list that repositories return (with the
// paging flag) and the list of ids an entity aggregates.
using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.Collections
{
    public class EntityList<T> : List<T>
    {
        public EntityList()
        {
        }

        public EntityList(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>True when the query that filled this page has rows after it.</summary>
        public bool HasMoreEntities { get; set; }

        public void AddIfNew(T item)
        {
            if (!Contains(item))
            {
                Add(item);
            }
        }
    }

    public class AggregationList : List<long>
    {
    }
}
