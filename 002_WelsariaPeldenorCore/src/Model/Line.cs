/*
 * Represents one row of the LINE table, its owning installation and the bus devices attached to
 * it. The installation is held as an id plus an Installation object loaded on first access, and
 * changing the id drops the loaded object. Delete wraps DeleteDatabase.DeleteLine in a
 * transaction. Device lists are cached on this instance per segment and bus type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
	public class Line : IDatabaseObjectWithIntId, IWithModelCache
	{
		private int m_installationId;
		private Installation m_installation;
		private IModelCache m_cache;

		public int Id { get; private set; }

		public int Address { get; internal set; }
		public string Name { get; set; }

		public KnxMediumType MainMediumType { get; set; } = KnxMediumType.TP;

		public int InstallationId
		{
			get => m_installationId;
			internal set
			{
				// Only a different id clears the loaded object; assigning the same id keeps it.
				if (m_installationId != value)
				{
					m_installation = null;
					m_installationId = value;
				}
			}
		}

		public Installation Installation
		{
			get
			{
				// On first access the installation is loaded; if no row matches, InstallationId
				// becomes 0 because the new Installation keeps its default Id.
				if (m_installation == null)
				{
					// Lets a debugger that evaluates this property, for example in a watch window,
					// know that the getter may need other threads.
					Debugger.NotifyOfCrossThreadDependency();
					m_installation = new Installation();
					m_installation.LoadFromId(InstallationId);
					m_installationId = m_installation.Id;
				}
				return m_installation;
			}
			internal set
			{
				m_installation = value;
				// The Id is copied when the installation is assigned, so an unsaved installation
				// with Id 0 gives InstallationId 0.
				m_installationId = m_installation.Id;
			}
		}

		// Unique key
		public string InstKey => Id.ToString();

		IModelCache IWithModelCache.Cache => m_cache ?? (m_cache = ModelCacheExtensions.NewInstance());

		internal Line()
		{

		}

		public void Load(Recordset rs)
		{
			Id = rs.Int("LINE_ID", 0);
			Name = rs.String("LINE_NAME");
			Address = rs.Int("LINE_ADDRESS", 0);
			// A missing medium value falls back to TP, the same as the property's initial value.
			MainMediumType = (KnxMediumType) rs.Int("LINE_MAIN_MEDIUM_TYPE", (int) KnxMediumType.TP);
			InstallationId = rs.Int("INST_ID", 0);
		}

		public void LoadFromId(int id)
		{
			using (ForwardRecordset rs = DB.Db.Forward($"Select * from LINE Where LINE_ID = {id}", true))
				if (!rs.EOF)
					Load(rs);
		}

		public void Save()
		{
			// A missing row for Id (e.g. 0) is appended, and LINE_ID is read back after Update so
			// a new line gets its key.
			using (DynaRecordset rs = DB.Db.Insert($"Select * from LINE Where LINE_ID = {Id}", "LINE_ID"))
			{
				if (rs.EOF)
					rs.AddNew();

				rs["LINE_NAME"] = Name;
				rs["LINE_ADDRESS"] = Address;
				rs["LINE_MAIN_MEDIUM_TYPE"] = (int) MainMediumType;
				rs["INST_ID"] = InstallationId;
				rs.Update();
				Id = rs.Int("LINE_ID", 0);
			}
		}

		public void Delete()
		{
			// Changes made by DeleteLine are committed together, or rolled back before the
			// exception is rethrown to the caller.
			DB.Db.BeginTrans();
			try
			{
				DeleteDatabase.DeleteLine(Id);
				DB.Db.CommitTrans();
			}
			catch (Exception)
			{
				DB.Db.RollbackTrans();
				throw;
			}
		}

		public IReadOnlyCollection<BusDevice> GetDevices(int segment = 0, BusType busType = BusType.All)
		{
			// The key combines segment and bus type, e.g. segment 2 with BusType.SMode gives
			// "GetDevices2SMode".
			return ((IWithModelCache)this).Cache.Get(nameof(GetDevices) + segment + busType, () =>
			{
				List<BusDevice> devices = new List<BusDevice>(200);
				string sqlSegment = "";
				string sqlSegmentTp1 = "";
				// Segment 0 or below applies no filter; a positive segment adds the condition to
				// both subqueries, each with its own table alias.
				if (segment > 0)
				{
					sqlSegment = $" and S.SDEV_SEGMENT = {segment}";
					sqlSegmentTp1 = $" and TP1.SDEV_SEGMENT = {segment}";
				}

				string sqlSMode = $"select B.* from BUS_DEVICE B, SMODE_DEVICE S where B.DEV_ID = S.DEV_ID and S.LINE_ID = {Id}{sqlSegment}";
				string sqlTp1PowSup = $"select B.* from BUS_DEVICE B, TP1POWERSUPPLY_DEVICE TP1 where B.DEV_ID = TP1.DEV_ID and TP1.LINE_ID = {Id}{sqlSegmentTp1}";
				// Any other bus type, including All, unions both queries, and SQL UNION also drops
				// duplicate rows.
				string sql = busType switch
				{
					BusType.SMode => sqlSMode,
					BusType.Tp1PowerSupply => sqlTp1PowSup,
					_ => sqlSMode + " union " + sqlTp1PowSup
				};

				if (sql != null)
					using (ForwardRecordset rs = DB.Db.Forward(sql, false))
						while (!rs.EOF)
						{
							BusDevice bd = new BusDevice();
							bd.Load(rs);
							devices.Add(bd);
							rs.MoveNext();
						}
				return devices;
			}
			);
		}
	}

}
