using System.Diagnostics;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using SubDir = Welsaria.Peldenor.Core.Library.ChannelTypes.SubunitDirection;

namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	/// Base class for link member
	/// </summary>
	public abstract class AbstractLinkMember : IDatabaseObject
	{
		private IFunction m_function;
		private Link m_link;

		/// <summary>
		/// Loads data from an open db recordset
		/// </summary>
		/// <param name="rs">An open db recordset</param>
		public abstract void Load(Recordset rs);
		/// <summary>
		/// Saves the object to the db
		/// </summary>
		public abstract void Save();
		/// <summary>
		/// Deletes the object from the db
		/// </summary>
		public abstract void Delete();
		/// <summary>
		/// Creates a new function
		/// </summary>
		protected abstract IFunction CreateFunction();
		/// <summary>
		/// Loads data from the db id (is not save)
		/// </summary>
		/// <param name="linkId">The link id</param>
		/// <param name="funcId">The function id</param>
		public abstract void LoadFromKey(int linkId, int funcId);
		/// <summary>
		/// returns the object's key
		/// </summary>
		public virtual string InstKey { get { return LinkId.ToString() + '|' + FunctionId.ToString(); } }
		/// <summary>
		/// Gets the link member database id
		/// </summary>
		public int FunctionId { get; protected set; }
		/// <summary>
		/// Gets or sets the link member function
		/// </summary>
		public IFunction Function
		{
			get
			{
				if (m_function == null)
				{
					// Loaded from FunctionId on first read, through the subclass's CreateFunction.
					Debugger.NotifyOfCrossThreadDependency();
					m_function = CreateFunction();
					m_function.LoadFromId(FunctionId);
				}
				return m_function;
			}
			internal set
			{
				// FunctionId is copied at assignment; later changes to the function's Id are not
				// picked up. A null value throws here.
				m_function = value;
				FunctionId = m_function.Id;
			}
		}
		/// <summary>
		/// Gets or sets the link
		/// </summary>
		public Link Link
		{
			get
			{
				if (m_link == null)
				{
					Debugger.NotifyOfCrossThreadDependency();
					m_link = new Link();
					m_link.LoadFromId(LinkId);
				}
				return m_link;
			}
			internal set
			{
				// LinkId follows the assigned link; a null value throws here.
				m_link = value;
				LinkId = m_link.Id;
			}
		}
		/// <summary>
		/// Gets the link database id
		/// </summary>
		public int LinkId { get; protected set; }
		/// <summary>
		/// Gets or sets the direction of the member in the link
		/// </summary>
		public LinkMemberDirection Direction { get; set; }
		/// <summary>
		/// True if the direction in the link members matches the direction in the subunit
		/// </summary>
		/// <param name="dir">the direction of the subunit</param>
		internal bool MatchesSubunit(SubunitDirection dir)
		{
			// Only the three same-named pairs match; every other combination, including enum
			// values outside these three, returns false.
			if (Direction == LinkMemberDirection.Neutral && dir == SubDir.Neutral)
				return true;
			if (Direction == LinkMemberDirection.Input && dir == SubDir.Input)
				return true;
			if (Direction == LinkMemberDirection.Output && dir == SubDir.Output)
				return true;
			return false;
		}
		/// <summary>
		/// Loads the member from an open db recordset
		/// </summary>
		/// <param name="rs">The open db recordset</param>
		protected void LoadMember(Recordset rs)
		{
			// Reads LINK_ID, not the LE_ID column used by electric link members.
			LinkId = rs.Int("LINK_ID");
			FunctionId = rs.Int("FN_ID");
			Direction = (LinkMemberDirection)rs.Int("LINKM_DIRECTION");
			// Caches are cleared after the new ids are set, so Function and Link reload lazily for
			// them.
			m_function = null;
			m_link = null;
		}
		/// <summary>
		/// Saves the member to an open db recordset
		/// </summary>
		/// <param name="rs">The open db recordset</param>
		protected void SaveMember(DynaRecordset rs)
		{
			rs["LINK_ID"] = LinkId;
			rs["FN_ID"] = FunctionId;
			rs["LINKM_DIRECTION"] = Direction;
		}
	}
}
