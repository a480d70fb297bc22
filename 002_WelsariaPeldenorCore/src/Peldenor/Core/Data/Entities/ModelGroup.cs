/*
 * Keeps a named set of Entity Framework ObjectContext instances of one type and mirrors the
 * changes saved through any one of them into all the others. CreateModel and DeleteModel maintain
 * the name-to-context dictionary that the rest of the class scans. SaveChanges collects the source
 * context's pending added, modified and deleted entities, may save them to the store, replays them
 * into every other context and then raises Changed. SyncScope decides how much of that path runs,
 * and disposing the group disposes every context it still holds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Linq;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Core.Data.Entities
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly cannot build a group directly.
    /// The ObjectContext constraint supplies the ObjectStateManager, GetObjectByKey,
    /// ApplyCurrentValues and Dispose members used below.
    /// </summary>
    public class ModelGroup<TModel> : IDisposable
        where TModel : ObjectContext
    {
        #region Properties

        /// <summary>
        /// Keys are the unique names chosen by CreateModel. GetModelName does a reverse lookup over
        /// this dictionary, and Dispose sets it to null.
        /// </summary>
        public Dictionary<string, TModel> Models { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Defaults to GroupAndStore. With None, SaveChanges only reads the pending changes: there
        /// is no store save, no sync and no Changed event. Any other value syncs the group without
        /// saving the source to the store.
        /// </summary>
        public ModelSyncScope SyncScope { get; set; }
        /// <summary>
        /// Passed unchanged to the TModel constructor for every model. It is never null after
        /// construction because a null array is replaced by an empty one.
        /// </summary>
        public object[] ModelCreationArgs { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised once per SaveChanges call, after every other model has been synced, and only when
        /// SyncScope is not None.
        /// </summary>
        public event EventHandler<ModelChangeEventArgs> Changed;

        #endregion

        #region Constructors

        internal ModelGroup(string name, params object[] modelCreationArgs)
        {
            Name = name;
            ModelCreationArgs = modelCreationArgs ?? new object[0];
            SyncScope = ModelSyncScope.GroupAndStore;
            Models = new Dictionary<string, TModel>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only the model is returned, not the name it was stored under; callers that need the name
        /// must look it up in Models.
        /// </summary>
        public TModel CreateModel(string suggestedName)
        {
            string name = suggestedName;

            if (string.IsNullOrEmpty(name))
                suggestedName = name = "Model";

            // Because name starts equal to suggestedName, the loop runs at least once. With
            // "Orders" and no existing models the result is "Orders 2"; if "Orders 2" is already
            // taken, i becomes 3 and the result is "Orders 3".
            for (int i = 2; (name == suggestedName || Models.ContainsKey(name)); i++)
            {
                name = string.Format("{0} {1}", suggestedName, i);
            }

            // TModel needs a public constructor whose parameters match ModelCreationArgs; with an
            // empty array that is the parameterless constructor.
            TModel model = (TModel)Activator.CreateInstance(typeof(TModel), this.ModelCreationArgs);

            Models[name] = model;

            return model;
        }

        /// <summary>
        /// A model that is not in this group is left undisposed and false is returned. Otherwise
        /// the model is removed from Models first and then disposed.
        /// </summary>
        public bool DeleteModel(TModel model)
        {
            string name = GetModelName(model);

            if (name != null)
            {
                Models.Remove(name);

                model.Dispose();

                return true;
            }

            return false;
        }

        private string GetModelName(TModel model)
        {
            // Linear scan that compares references and returns null when the model does not belong
            // to this group. Names are unique, so at most one key matches.
            return Models.Keys.FirstOrDefault(k => Models[k] == model);
        }

        /// <summary>
        /// Changes are collected before saving, because once the source context saves, its entries
        /// are accepted and no longer show as Added, Modified or Deleted. The returned ModelChanges
        /// is also what the Changed event carries.
        /// </summary>
        public ModelChanges SaveChanges(TModel sourceModel)
        {
            Tracer.MethodStart(sourceModel);

            ModelChanges modelChanges = null;

            try
            {
                var sourceModelName = GetModelName(sourceModel);

                Tracer.WriteInfo("Synchronizing changes from {0}.", sourceModelName);

                modelChanges = GetModelChanges(sourceModel);

                if (SyncScope != ModelSyncScope.None)
                {
                    if (SyncScope == ModelSyncScope.GroupAndStore)
                    {
                        // Saving first also replaces the temporary keys of newly added entities
                        // with store-generated ones. SyncChanges needs those keys to load the
                        // entities into the other models; without this save, added entities are
                        // skipped there.
                        sourceModel.SaveChanges();
                    }

                    // Every other model in the group receives the same change set, with models
                    // compared by reference.
                    foreach (var targetModel in Models.Values.Where(tm => sourceModel != tm))
                    {
                        this.SyncChanges(sourceModel, targetModel, modelChanges);
                    }

                    Tracer.WriteInfo("Done synchronizing changes from {0}.", sourceModelName);

                    this.OnChanged(new ModelChangeEventArgs(sourceModel, modelChanges));
                }

                return modelChanges;
            }
            finally
            {
                // Receives null if the method fails before the change set is built.
                Tracer.MethodEnd(modelChanges);
            }
        }

        /// <summary>
        /// Relationship entries are ignored, and each entity entry must hold an EntityObject or the
        /// cast throws. Deleted entities are kept only as keys, since the deleted object is
        /// detached once the source saves.
        /// </summary>
        private ModelChanges GetModelChanges(TModel sourceModel)
        {
            ModelChanges changes = new ModelChanges();

            var stateEntries = sourceModel.ObjectStateManager.GetObjectStateEntries(
                EntityState.Added | EntityState.Deleted | EntityState.Modified);

            foreach (ObjectStateEntry stateEntry in stateEntries)
            {
                if (!stateEntry.IsRelationship)
                {
                    EntityObject entity = ((EntityObject)stateEntry.Entity);

                    switch (stateEntry.State)
                    {
                        case EntityState.Added:
                            changes.AddedEntities.Add(entity);
                            break;
                        case EntityState.Modified:
                            changes.ModifiedEntities.Add(entity);
                            break;
                        case EntityState.Deleted:
                            changes.DeletedEntityKeys.Add(entity.EntityKey);
                            break;
                    }
                }
            }

            return changes;
        }

        private void SyncChanges(TModel sourceModel, TModel targetModel, ModelChanges changes)
        {
            var targetModelName = GetModelName(targetModel);

            int addedCount = 0;
            int updatedCount = 0;
            int deletedCount = 0;

            foreach (var addedEntity in changes.AddedEntities)
            {
                // An unsaved entity has no row in the store yet, so it cannot be loaded here.
                if (addedEntity.EntityKey.IsTemporary)
                    continue;

                // The loaded object is discarded. The call only makes the target context track the
                // new row, reading it from the store when it is not already tracked.
                targetModel.GetObjectByKey(addedEntity.EntityKey);

                addedCount++;

                Tracer.WriteVerbose(
                    "Added {0} to {1}.",
                    GetEntityDisplayName(addedEntity.EntityKey),
                    targetModelName);
            }

            
            foreach (var modifiedEntity in changes.ModifiedEntities)
            {
                ObjectStateEntry entryInTarget;

                // Only entities the target already tracks are updated and counted.
                if (targetModel.ObjectStateManager.TryGetObjectStateEntry(
                        modifiedEntity.EntityKey, out entryInTarget))
                {
                    // An entry with no entity object is loaded first, so that ApplyCurrentValues
                    // has an object to copy onto.
                    if (entryInTarget.Entity == null)
                        targetModel.GetObjectByKey(entryInTarget.EntityKey);

                    // Copies the source entity's current scalar values onto the tracked object in
                    // the same entity set, which marks that object Modified in the target.
                    targetModel.ApplyCurrentValues(
                        entryInTarget.EntityKey.EntitySetName,
                        modifiedEntity);

                    // Accepting makes the copied values the target's original values, so the
                    // target does not send the same update to the store again on its own
                    // SaveChanges.
                    entryInTarget.AcceptChanges();

                    updatedCount++;

                    Tracer.WriteVerbose("Updated {0} in {1}.",
                        GetEntityDisplayName(modifiedEntity.EntityKey),
                        targetModelName);
                }
            }

            foreach (var deletedEntityKey in changes.DeletedEntityKeys)
            {
                ObjectStateEntry entryInTarget;

                if (targetModel.ObjectStateManager.TryGetObjectStateEntry(
                        deletedEntityKey, out entryInTarget))
                {
                    targetModel.DeleteObject(entryInTarget.Entity);
                    // DeleteObject marks the entry Deleted, and AcceptChanges then detaches it.
                    // The entity leaves the target without a second delete being issued to the
                    // store.
                    entryInTarget.AcceptChanges();

                    deletedCount++;

                    Tracer.WriteVerbose("Deleted {0} in {1}.",
                        GetEntityDisplayName(deletedEntityKey),
                        targetModelName);
                }
            }

            Tracer.WriteInfo(
                "Done synchronizing changes to {0}: {1} added, {2} updated, {3} deleted.",
                targetModelName, addedCount, updatedCount, deletedCount);
        }

        /// <summary>
        /// Builds log text from the entity set name and each key member, such as "Orders [Id=5]",
        /// or "OrderLines [OrderId=5,LineNo=2]" for a composite key.
        /// </summary>
        private string GetEntityDisplayName(EntityKey key)
        {
            return string.Format(
                "{0} [{1}]",
                key.EntitySetName,
                string.Join(",", key.EntityKeyValues.Select(v => string.Format("{0}={1}", v.Key, v.Value)).ToArray()));
        }

        protected virtual void OnChanged(ModelChangeEventArgs e)
        {
            if (this.Changed != null)
                this.Changed(this, e);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The finalizer passes false, and Dispose(bool) does all of its work only when disposing
        /// is true, so finalization releases nothing here.
        /// </summary>
        ~ModelGroup()
        {
            Dispose(false);
        }

        private bool _isDisposed;
        public bool IsDisposed { get { return _isDisposed; } }

        public event EventHandler Disposing;

        protected virtual void OnDisposing(EventArgs e)
        {
            if (this.Disposing != null)
                this.Disposing(this, e);
        }

        // Implementation of IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Overridable implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Any exception, including one from a Disposing handler or from a model's Dispose, is
            // logged and swallowed. _isDisposed then stays false, so a later Dispose call runs
            // again.
            try
            {
                if (!this._isDisposed)
                {
                    if (disposing)
                    {
                        // Raised before the models are disposed, so handlers can still use them.
                        OnDisposing(EventArgs.Empty);

                        // Dispose managed objects.
                        if (Models != null)
                        {
                            foreach (TModel model in Models.Values)
                            {
                                model.Dispose();
                            }

                            // From here on Models is null, so members that read it cannot be used
                            // after disposal.
                            Models = null;
                        }

                        _isDisposed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Peldenor.Core.Diagnostics.Tracer.WriteUnhandled(ex);
            }
        }

        #endregion
    }
}
