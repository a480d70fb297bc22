/*
 * Creates and owns named ModelGroup instances that share one set of model constructor arguments,
 * and disposes them all when the factory itself is disposed. The constructor creates a group
 * through CreateGroup and exposes it as DefaultGroup; that group is also an entry in Groups.
 */
using System;
using System.Collections.Generic;
using System.Data.Objects;

namespace Peldenor.Core.Data.Entities
{
    public class ModelGroupFactory<TModel> : IDisposable
        where TModel : ObjectContext
    {
        #region Properties

        public Dictionary<string, ModelGroup<TModel>> Groups { get; private set; }
        /// <summary>
        /// Read each time a group is created, so changing it affects only groups created
        /// afterwards.
        /// </summary>
        public object[] ModelCreationArgs { get; set; }
        public ModelGroup<TModel> DefaultGroup { get; private set; }

        #endregion

        #region Constructors

        public ModelGroupFactory(params object[] modelCreationArgs)
        {
            this.ModelCreationArgs = modelCreationArgs;
            this.Groups = new Dictionary<string, ModelGroup<TModel>>();
            // Goes through CreateGroup and its suffix rule, so the stored name is "Default Group
            // 2".
            this.DefaultGroup = CreateGroup("Default Group");
        }

        #endregion

        #region Methods

        public ModelGroup<TModel> CreateGroup(string suggestedName)
        {
            string name = suggestedName;

            if (string.IsNullOrEmpty(name))
                suggestedName = name = "Group";

            // Same suffix rule as ModelGroup.CreateModel: the loop runs at least once, so a null
            // or empty name becomes "Group 2", or "Group 3" if "Group 2" is already taken.
            for (int i = 2; (name == suggestedName || Groups.ContainsKey(name)); i++)
            {
                name = string.Format("{0} {1}", suggestedName, i);
            }

            ModelGroup<TModel> group = new ModelGroup<TModel>(name, ModelCreationArgs);

            Groups[name] = group;

            return group;
        }

        /// <summary>
        /// Removes the group by its name and disposes it only when that name was a key here.
        /// Otherwise it returns false and leaves the group untouched.
        /// </summary>
        public bool DeleteGroup(ModelGroup<TModel> group)
        {
            bool deleted = Groups.Remove(group.Name);

            if (deleted)
                group.Dispose();

            return deleted;
        }

        #endregion

        #region IDisposable

        ~ModelGroupFactory()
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
            // As in ModelGroup, exceptions from handlers or from group disposal are logged and
            // swallowed, leaving _isDisposed false.
            try
            {
                if (!this._isDisposed)
                {
                    if (disposing)
                    {
                        // Raised before the groups are disposed, so handlers still see live
                        // groups.
                        OnDisposing(EventArgs.Empty);

                        // Dispose managed objects.
                        if (Groups != null)
                        {
                            foreach (ModelGroup<TModel> group in Groups.Values)
                            {
                                group.Dispose();
                            }

                            Groups = null;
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
