/*
 * Represents one SCENE_VALUE row, identified by link id, function id, function type and index,
 * which together also form InstKey. Function, BusFunction and Scene are loaded from their stored
 * ids on first access and kept, while their internal setters copy the related object's id into
 * this value's key fields. Save inserts the row when the key is new, and otherwise updates only
 * the slot, value and bus function id.
 */
using System;

namespace Welsaria.Peldenor.Core.Model
{
	public class SceneValue : IDatabaseObject
	{
		private IFunction m_function;
		/// <summary>
		/// -1 means no bus function; Load turns a NULL column into 0, which the BusFunction getter
		/// also treats as none.
		/// </summary>
		private int m_busFunctionId = -1;
		private BusFunction m_busFunction;
		private Scene m_scene;

		/// <summary>
		/// With LinkId 12, FunctionId 5, type Power and Index 0, InstKey reads "12|5|Power|0".
		/// </summary>
		public int LinkId { get; private set; }
		private int FunctionId { get; set; }
		private FunctionType FunctionType { get; set; }

		// QUESTIONABLE: a little bit weird: but this is the signature key of SceneValue - so what ?
		public string InstKey => LinkId + "|" + FunctionId + "|" + FunctionType + "|" + Index;

		internal SceneValue()
		{
			m_busFunctionId = -1;
			Slot = -1;
			Value = null;
		}

		public void Load(Recordset rs)
		{
			LinkId = rs.Int("LINK_ID", 0);
			FunctionId = rs.Int("FN_ID", 0);
			FunctionType = (FunctionType)rs.Int("FN_TYPE", 0);
			Index = rs.Int("SV_INDEX", 0);
			m_busFunctionId = rs.Int("SV_FNBUS_ID", 0);
			Slot = rs.Int("SV_SLOT", 0);
			Value = rs.String("SV_VALUE");
		}

		public void LoadFromKey(int linkId, int functionId, FunctionType functionType, int index)
		{
			DB.Db.IterateOnce($"select * from SCENE_VALUE Where LINK_ID = {linkId} and FN_ID = {functionId} and FN_TYPE = {(int)functionType} and SV_INDEX = {index}", rs =>
			{
				Load(rs);
			});
		}

		public void Save()
		{
			using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement($"select * from SCENE_VALUE Where LINK_ID = {LinkId} and FN_ID = {FunctionId} and FN_TYPE = {(int)FunctionType} and SV_INDEX = {Index}"))
			{
				if (rs.EOF)
				{
					rs.AddNew();
					rs["LINK_ID"] = LinkId;
					rs["FN_ID"] = FunctionId;
					rs["FN_TYPE"] = FunctionType;
					rs["SV_INDEX"] = Index;
				}
				rs["SV_FNBUS_ID"] = m_busFunctionId;
				rs["SV_SLOT"] = Slot;
				rs["SV_VALUE"] = Value;
				rs.Update();
			}
		}

		public void Delete()
		{
			// The delete runs in its own transaction, which is rolled back and the error rethrown
			// on failure.
			DB.Db.BeginTrans();
			try
			{
				DB.Db.Exec($"delete from SCENE_VALUE where LINK_ID = {LinkId} and FN_ID = {FunctionId} and FN_TYPE = {(int)FunctionType} and SV_INDEX = {Index}");
				DB.Db.CommitTrans();
			}
			catch (Exception)
			{
				DB.Db.RollbackTrans();
				throw;
			}
		}

		public IFunction Function
		{
			get
			{
				if (m_function == null)
				{
					// Bus and Power types get their matching object, which is then loaded by
					// FunctionId and kept.
					switch (FunctionType)
					{
						case FunctionType.Bus:
							m_function = new BusFunction();
							break;
						case FunctionType.Power:
							m_function = new PowerDevice();
							break;
					}
					m_function.LoadFromId(FunctionId);
				}
				return m_function;
			}
			internal set
			{
				m_function = value;
				FunctionId = m_function.Id;
				FunctionType = m_function.FunctionType;
			}
		}


		public BusFunction BusFunction
		{
			get
			{
				// Only a positive id triggers a load, so both -1 and 0 leave the getter returning
				// null unless a bus function was assigned.
				if (m_busFunctionId > 0 && m_busFunction == null)
				{
					m_busFunction = new BusFunction();
					m_busFunction.LoadFromId(m_busFunctionId);
				}
				return m_busFunction;
			}
			internal set
			{
				m_busFunction = value;
				if (m_busFunction == null)
				{
					m_busFunctionId = -1;
				}
				else
				{
					m_busFunctionId = m_busFunction.Id;
				}
			}
		}

		public Scene Scene
		{
			get
			{
				if (m_scene == null)
				{
					m_scene = new Scene();
					m_scene.LoadFromId(LinkId);
				}
				return m_scene;
			}
			internal set
			{
				m_scene = value;
				LinkId = m_scene.Id;
			}
		}

		public int Index { get; internal set; }

		public int Slot { get; internal set; }

		public string Value { get; internal set; }
	}
}
