// Stand-in for the platform's entity base class: every entity is one element of the XML store
// (Fenlalio.CommonLibrary.DataAccessLayer.EntityStore), and Persist writes it there.
using System.Linq;
using System.Transactions;
using Fenlalio.CommonLibrary.DataAccessLayer;

namespace Fenlalio.CommonLibrary.Entities
{
    public abstract class BaseEntity
    {
        public static TransactionOptions DefaultTransactionOptions
        {
            get { return new TransactionOptions { IsolationLevel = IsolationLevel.ReadCommitted, Timeout = TransactionManager.DefaultTimeout }; }
        }

        public long Id { get; set; }

        public virtual void Persist()
        {
            EntityStore.Save(this);
        }

        /// <summary>Loads an entity that its owner keeps by id, the first time it is asked for.</summary>
        protected static T Load<T>(ref T held, long? id) where T : BaseEntity
        {
            if (held == null && id.HasValue)
            {
                held = EntityStore.GetAll<T>().FirstOrDefault(x => x.Id == id.Value);
            }
            return held;
        }

        /// <summary>Persists the entity an owner holds, before the owner, and returns the id the owner keeps.</summary>
        protected static long? PersistHeld(BaseEntity held, long? id)
        {
            if (held == null)
            {
                return id;
            }
            held.Persist();
            return held.Id;
        }
    }
}
