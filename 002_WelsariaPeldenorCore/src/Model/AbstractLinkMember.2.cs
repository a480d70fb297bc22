/*
 * Base for a row that joins a link to a function, identified by link id and function id and
 * carrying the member's direction. The Function and Link objects are loaded from the stored ids on
 * first access and cached, and the internal setters store an object and take its id. LoadMember
 * reads the ids and the direction and clears the cached objects. SaveMember writes the same three
 * columns back, and MatchesSubunit compares the member's direction with a subunit's.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Model
{
    public abstract class AbstractLinkMember: IDatabaseObject
    {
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
            internal set
            {
                m_function = value;
                FunctionId = m_function.Id;
            }
        }

        public int LinkId { get; protected set; }
        private Link m_link;

        public Link Link
        {
            get
            {
                if (null == m_link)
                {
                    m_link = new Link();
                    m_link.LoadFromId(this.LinkId);
                }
                return m_link;
            }
            internal set
            {
                m_link = value;
                this.LinkId = m_link.Id;
            }
        }

        public LinkMemberDirection Direction { get; set; }

        /// <summary>
        /// Returns true only when both sides are the same one of Neutral, Input or Output. For
        /// example, an Input member against an Output subunit gives false, and any other member
        /// direction value never matches.
        /// </summary>
        internal bool MatchesSubunit(SubunitDirection dir)
        {
            if (Direction == LinkMemberDirection.Neutral && dir == SubunitDirection.Neutral)
                return true;
            if (Direction == LinkMemberDirection.Input && dir == SubunitDirection.Input)
                return true;
            return (Direction == LinkMemberDirection.Output && dir == SubunitDirection.Output);
        }

        protected void LoadMember(Recordset rs)
        {
            this.LinkId = rs.Int("LINK_ID", 0);
            this.FunctionId = rs.Int("FN_ID", 0);
            this.Direction = (LinkMemberDirection)rs.Int("LINKM_DIRECTION", 0);
            // Dropping the cached objects forces Function and Link to reload for the newly read
            // ids.
            this.m_function = null;
            this.m_link = null;
        }

        protected void SaveMember(DynaRecordset rs)
        {
            rs["LINK_ID"] = this.LinkId;
            rs["FN_ID"] = this.FunctionId;
            rs["LINKM_DIRECTION"] = this.Direction;
        }

        public abstract void Load(Recordset rs);

        public abstract void Save();

        public abstract void Delete();

        protected abstract IFunction CreateFunction();

        public abstract void LoadFromKey(int linkId, int funcId);
    }
}
