// Stand-in for the product's categorization entities: a Categorization is an entity of the XML
// store, its items are kept inside it.
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.CommonBusiness.Entities.Categories
{
    public class Categorization : BaseEntity
    {
        public string MetaModelUniqueName { get; set; }

        /// <summary>Null on a new categorization.</summary>
        public EntityList<CategorizationItem> Items { get; set; }
    }

    public class CategorizationItem
    {
        public string CategoryRefDataCode { get; set; }

        /// <summary>A copy, not the same instance.</summary>
        public CategorizationItem Clone()
        {
            return (CategorizationItem)MemberwiseClone();
        }
    }
}
