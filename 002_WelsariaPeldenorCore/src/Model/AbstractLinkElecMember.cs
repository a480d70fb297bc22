using System.Diagnostics;

namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	/// Base class for LinkElec Member
	/// </summary>
	public abstract class AbstractLinkElecMember : IDatabaseObject
	{
		private IFunction m_function;
		private LinkElec m_link;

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
		/// Loads data from the db id (is not save)
		/// </summary>
		/// <param name="linkId">The link id</param>
		/// <param name="funcId">The function id</param>
		public abstract void LoadFromKey(int linkId, int funcId);
		/// <summary>
		/// Creates a new function
		/// </summary>
		protected abstract IFunction CreateFunction();
		/// <summary>
		/// Returns the object's key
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
					Debugger.NotifyOfCrossThreadDependency();
					m_function = CreateFunction();
					m_function.LoadFromId(FunctionId);
				}
				return m_function;
			}
			set
			{
				// FunctionId is copied at assignment; if the function's Id changes later,
				// FunctionId keeps the earlier value. A null value throws here.
				m_function = value;
				FunctionId = m_function.Id;
			}
		}
		/// <summary>
		/// Gets the link database id
		/// </summary>
		public int LinkId { get; protected set; }
		/// <summary>
		/// Gets or sets the link
		/// </summary>
		public LinkElec Link
		{
			get
			{
				if (m_link == null)
				{
					Debugger.NotifyOfCrossThreadDependency();
					m_link = new LinkElec();
					m_link.LoadFromId(LinkId);
				}
				return m_link;
			}
			set
			{
				m_link = value;
				LinkId = m_link.Id;
			}
		}
		/// <summary>
		/// Loads the member from an open db recordset
		/// </summary>
		/// <param name="rs">The open db recordset</param>
		protected void LoadMember(Recordset rs)
		{
			// Caches are dropped after the ids change, so the next read of Function or Link loads
			// the objects for the new ids.
			LinkId = rs.Int("LE_ID");
			FunctionId = rs.Int("FN_ID");
			m_function = null;
			m_link = null;
		}
		/// <summary>
		/// Saves the member to an open db recordset
		/// </summary>
		/// <param name="rs">The open db recordset</param>
		protected void SaveMember(DynaRecordset rs)
		{
			// Only the ids are written, not the cached objects; together they form InstKey, e.g.
			// link 3 and function 14 give "3|14".
			rs["LE_ID"] = LinkId;
			rs["FN_ID"] = FunctionId;
		}
	}
}
