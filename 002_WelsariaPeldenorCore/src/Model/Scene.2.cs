/*
 * Models a scene as a LINK row of type Scene plus a SCENE row sharing its LINK_ID; Id, Name and
 * InstKey are read through the wrapped Link. Load expects a row carrying both tables' columns, as
 * LoadFromId's join gives. Save writes the link first so its Id exists, then inserts or updates
 * the SCENE row. Scene values are read from SCENE_VALUE and cached per instance through the model
 * cache.
 */
using System;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Model
{
	public class Scene : IDatabaseObjectWithIntId, IWithModelCache
	{
		private Link m_link;
		private IModelCache m_cache;

		// As these are proxy for Link, QUESTIONABLE
		public int Id => Link.Id;
		// Not only the database entity, but also the model instance
		public string InstKey => Link.InstKey;

		public Link Link => m_link;

		public string Name
		{
			get => Link.Name;
			set => m_link.Name = value;
		}
		public string Description { get; set; }
		public string Template { get; set; }
		public string[] Categories { get; set; }

		internal SceneEngineType SceneEngineType { get; set; }
		internal int Number { get; set; }
		// represents the configuration for customized project from ETS, e.g. for one scene, the list of enabled zones.
		internal string Configuration { get; set; }

		internal Scene()
		{
			m_link = new Link();
			m_link.LinkType = LinkType.Scene;
			Number = 0;
			Categories = new string[0];
			SceneEngineType = SceneEngineType.Knx;
		}

		public void Load(Recordset rs)
		{
			m_link.Load(rs);
			SceneEngineType = (SceneEngineType)rs.Int("SN_TYPE", 0);
			Description = rs.String("SN_DESC");
			Template = rs.String("SN_TEMPLATE");
			string cat = rs.String("SN_CATEGORIES");
			// Categories are stored space-separated: "a b" gives ["a", "b"], and NULL gives an
			// empty array.
			Categories = cat?.Split(' ') ?? new string[0];
			Number = rs.Int("SN_NUMBER", 0);
			Configuration = rs.String("SN_CONFIG");
		}

		public void LoadFromId(int id)
		{
			using (ForwardRecordset rs = DB.Db.Forward("select LINK.*, SN_TYPE, SN_DESC, SN_TEMPLATE, SN_CATEGORIES, SN_NUMBER, SN_CONFIG from LINK, SCENE where LINK.LINK_ID = SCENE.LINK_ID and LINK.LINK_ID = " + id, oneRow: true))
			{
				// With no matching row, the scene keeps its constructor defaults.
				if (!rs.EOF)
				{
					Load(rs);
				}
			}
		}

		public void Save()
		{
			m_link.Save();

			using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement("Select * from SCENE where LINK_ID = " + Id)) // forces insertion
			{
				if (rs.EOF)
				{
					rs.AddNew();
					rs["LINK_ID"] = Id;
				}
				rs["SN_TYPE"] = SceneEngineType;
				rs["SN_DESC"] = Description;
				rs["SN_TEMPLATE"] = Template;
				// An empty category list is stored as NULL, which Load turns back into an empty
				// array.
				rs["SN_CATEGORIES"] = (Categories.Length != 0) ? string.Join(" ", Categories) : null;
				rs["SN_NUMBER"] = Number;
				rs["SN_CONFIG"] = Configuration;
				rs.Update();
			}
		}

		public void Delete()
		{
			m_link.Delete();
		}

		/// <summary>
		/// The cache is created on first use and kept for this scene's lifetime; its keys are built
		/// from the method name plus, where used, the function's InstKey and the index.
		/// </summary>
		IModelCache IWithModelCache.Cache => m_cache ?? (m_cache = ModelCacheExtensions.NewInstance());

		public IReadOnlyCollection<SceneValue> GetValues()
		{
			return ((IWithModelCache)this).Cache.Get("GetValues", () =>
			{
				var result = new List<SceneValue>();
				using (ForwardRecordset rs = DB.Db.Forward($"select * from SCENE_VALUE where LINK_ID = {Id}"))
				{
					while (!rs.EOF)
					{
						// create a scene value but does not load its scene from database
						var value = new SceneValue { Scene = this };
						value.Load(rs);
						result.Add(value);
						rs.MoveNext();
					}
				}

				return result;
			});
		}

		public IReadOnlyCollection<SceneValue> GetFuncValues(IFunction func)
		{
			return ((IWithModelCache)this).Cache.Get("GetFuncValues" + func.InstKey, () =>
			{
				var result = new List<SceneValue>();
				// Ordered by SV_INDEX so values come back in index order.
				using (ForwardRecordset rs = DB.Db.Forward($"select * from SCENE_VALUE where LINK_ID = {Id} and FN_ID = {func.Id} and FN_TYPE = {(int)func.FunctionType} order by SV_INDEX"))
				{
					while (!rs.EOF)
					{
						// create a scene value but does not load its scene from database
						var value = new SceneValue { Scene = this };
						value.Load(rs);
						result.Add(value);
						rs.MoveNext();
					}
				}

				return result;
			});
		}

		public SceneValue GetValue(IFunction func, int index)
		{
			return ((IWithModelCache)this).Cache.Get("GetValue" + func.InstKey + index, () =>
			{
				SceneValue res = null;
				// If the callback never runs, null is returned.
				DB.Db.IterateOnce($"select * from SCENE_VALUE where LINK_ID = {Id} and FN_ID = {func.Id} and FN_TYPE = {(int)func.FunctionType} and SV_INDEX = {index}", rs =>
				{
					// create a scene value but does not load its scene from database
					res = new SceneValue { Scene = this };
					res.Load(rs);
				});
				return res;
			});
		}
	}
}
