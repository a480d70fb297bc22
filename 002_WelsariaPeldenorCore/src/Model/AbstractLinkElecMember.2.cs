/*
 * Base for a row that joins an electrical link to a function, identified by the pair of link id
 * and function id. The ids are the stored state. The Function and Link objects are loaded from
 * those ids on first access and then cached, and assigning either object also overwrites the
 * matching id. Subclasses supply the table access and the concrete function type.
 */
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    public abstract class AbstractLinkElecMember: IDatabaseObject
    {
        /// <summary>
        /// Joins both ids, so link 7 with function 12 gives "7|12", which identifies the membership
        /// rather than either side.
        /// </summary>
        public virtual string InstKey { get { return this.LinkId + "|" + this.FunctionId; } }

        public int FunctionId { get; protected set; }
        private IFunction m_function;
        public IFunction Function
        {
            get
            {
                if (null == m_function)
                {
                    m_function = this.CreateFunction();
                    m_function.LoadFromId(this.FunctionId);
                }
                return m_function;
            }
            set
            {
                m_function = value;
                FunctionId = m_function.Id;
            }
        }

        public int LinkId { get; protected set; }
        private LinkElec m_link;
        public LinkElec Link
        {
            get
            {
                if (null == m_link)
                {
                    m_link = new LinkElec();
                    m_link.LoadFromId(this.LinkId);
                }
                return m_link;
            }
            set
            {
                m_link = value;
                this.LinkId = m_link.Id;
            }
        }

        protected void LoadMember(Recordset rs)
        {
            this.LinkId = rs.Int("LE_ID", 0);
            this.FunctionId = rs.Int("FN_ID", 0);
            // Clearing both caches makes the getters reload for the ids just read, instead of
            // returning objects from the previous row.
            this.m_function = null;
            this.m_link = null;
        }

        protected void SaveMember(DynaRecordset rs)
        {
            rs["LE_ID"] = this.LinkId;
            rs["FN_ID"] = this.FunctionId;
        }

        public abstract void Load(Recordset rs);

        public abstract void Save();

        public abstract void Delete();

        public abstract void LoadFromKey(int linkId, int funcId);

        protected abstract IFunction CreateFunction();

    }
}
