/*
 * Gathers the added and modified entities and the keys of deleted entities from an ObjectContext,
 * and pairs them with their source context as event data. Only code in this assembly can create a
 * ModelChanges, but any caller can read and edit its lists.
 */
namespace Peldenor.Core.Data.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Objects;
    using System.Data.Objects.DataClasses;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public class ModelChangeEventArgs : EventArgs {
        private readonly ObjectContext _sourceModel;
        public ObjectContext SourceModel {
            get { return _sourceModel; }
        }

        private readonly ModelChanges _changes;
        public ModelChanges Changes {
            get { return _changes; }
        }

        public ModelChangeEventArgs(ObjectContext sourceModel, ModelChanges changes) {
            _sourceModel = sourceModel;
            _changes = changes;
        }
    }

    public class ModelChanges {
        #region Properties

        public readonly List<EntityObject> AddedEntities = new List<EntityObject>();

        public readonly List<EntityObject> ModifiedEntities = new List<EntityObject>();

        public readonly List<EntityKey> DeletedEntityKeys = new List<EntityKey>();

        public int ChangeCount {
            // Sums the three lists. For example, 2 added, 1 modified and 3 deleted keys give 6.
            get { return AddedEntities.Count + ModifiedEntities.Count + DeletedEntityKeys.Count; }
        }

        internal ModelChanges() {
        }
        #endregion

        public List<EntityObject> GetAddedAndUpdatedEntities() {
            // Sized to hold both lists. Added entities come first, then modified ones. Deleted
            // entities are left out because only their keys are kept.
            List<EntityObject> entities = new List<EntityObject>(AddedEntities.Count + ModifiedEntities.Count);
            entities.AddRange(AddedEntities);
            entities.AddRange(ModifiedEntities);
            return entities;
        }
    }
}
