// Stand-in for the platform's service data contract list.
using System.Collections.Generic;

namespace Fenlalio.CommonLibrary.SOA
{
    public class CustomListDataContract<T>
    {
        public List<T> Items { get; set; } = new List<T>();

        public int Count
        {
            get { return Items.Count; }
        }

        public void Add(T item)
        {
            Items.Add(item);
        }
    }
}
