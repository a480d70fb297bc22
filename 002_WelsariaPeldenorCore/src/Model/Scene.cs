using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Scene in link
    /// </summary>
    public class Scene : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// Gets the link ID
        /// </summary>
        public int Id => Link.Id;

        /// <summary>
        /// Uses the link's key, so a scene and its link map to the same instance key.
        /// </summary>
        public string InstKey => Link.InstKey;

        /// <summary>
        /// Gets the underlying link
        /// </summary>
        public Link Link { get; }

        /// <summary>
        /// Gets or sets the name
        /// </summary>
        public string Name
        {
            get => Link.Name;
            set => Link.Name = value;
        }

        /// <summary>
        /// Gets or sets the description
        /// </summary>
        public string Description
        {
            get => Link.Description;
            set => Link.Description = value;
        }

        /// <summary>
        /// Gets or sets the categories
        /// </summary>
        public string[] Categories
        {
            get => Link.Categories;
            set => Link.Categories = value;
        }

        /// <summary>
        /// Gets or sets the type
        /// </summary>
        internal SceneEngineType SceneEngineType { get; set; }

        /// <summary>
        /// Gets or sets the number
        /// </summary>
        internal int Number { get; set; }

        /// <summary>
        /// Gets or sets the configuration
        /// </summary>
        internal string Configuration { get; set; }

        /// <summary>
        /// Created on first access and then reused by the value lookups below.
        /// </summary>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                if(m_cache == null)
                    m_cache = ModelCacheExtensions.NewInstance();

                return m_cache;
            }
        }

        private IModelCache m_cache;

        /// <summary>
        /// Constructor
        /// </summary>
        internal Scene()
        {
            // These defaults stay until Load runs: a link of type Scene, scene number 0 and the
            // Knx engine type.
            Link = new Link { LinkType = LinkType.Scene };
            Number = 0;
            SceneEngineType = SceneEngineType.Knx;
        }

        /// <summary>
        /// Loads the scene from a RecordSet
        /// </summary>
        /// <param name="rs">The RecordSet</param>
        public void Load(Recordset rs)
        {
            Link.Load(rs);

            // SN_TYPE holds the enum's integer value. A NULL column reads as 0.
            SceneEngineType = (SceneEngineType)rs.Int("SN_TYPE");
            Number = rs.Int("SN_NUMBER");
            Configuration = rs.String("SN_CONFIG");
        }

        /// <summary>
        /// Loads the scene from its ID
        /// </summary>
        /// <param name="id">The scene ID</param>
        public void LoadFromId(int id)
        {
            // The join returns link and scene columns in one row for Load. When no scene row
            // exists, the object keeps its defaults.
            using(var rs = DB.Db.Forward($"select LINK.*, SN_TYPE, SN_NUMBER, SN_CONFIG from LINK, SCENE where LINK.LINK_ID = SCENE.LINK_ID and LINK.LINK_ID = {id}", true))
            {
                if(!rs.EOF)
                    Load(rs);
            }
        }

        /// <summary>
        /// Saves the scene in the database
        /// </summary>
        public void Save()
        {
            // The link is saved first. The SCENE row is keyed by Id, which is taken from the link.
            Link.Save();

            using(var rs = DB.Db.InsertNoAutoIncrement($"Select * from SCENE where LINK_ID = {Id}"))
            {
                if(rs.EOF)
                {
                    rs.AddNew();
                    // LINK_ID is set only on a new row, because an existing row already carries
                    // it.
                    rs["LINK_ID"] = Id;
                }

                rs["SN_TYPE"] = SceneEngineType;
                rs["SN_NUMBER"] = Number;
                rs["SN_CONFIG"] = Configuration;
                rs.Update();
            }
        }

        /// <summary>
        /// Deletes the scene from the database
        /// </summary>
        public void Delete()
        {
            Link.Delete();
        }

        /// <summary>
        /// Gets all values defined in the scene (slow)
        /// </summary>
        public IReadOnlyCollection<SceneValue> GetValues()
        {
            // Cached under the fixed key "GetValues". The query has no ORDER BY, so the rows come
            // in no guaranteed order.
            return ((IWithModelCache)this).Cache.Get("GetValues", () =>
            {
                List<SceneValue> res = new List<SceneValue>();

                using(var rs = DB.Db.Forward($"select * from SCENE_VALUE where LINK_ID = {Id}"))
                {
                    while(!rs.EOF)
                    {
                        var val = new SceneValue { Scene = this };
                        val.Load(rs);
                        res.Add(val);
                        rs.MoveNext();
                    }
                }

                return res;
            });
        }

        /// <summary>
        /// Gets all values defined in the scene for a given function
        /// </summary>
        /// <param name="func">The function</param>
        public IReadOnlyCollection<SceneValue> GetFuncValues(IFunction func)
        {
            // The cache key includes the function's InstKey, so each function gets its own entry.
            // Rows are sorted by SV_INDEX.
            return ((IWithModelCache)this).Cache.Get("GetFuncValues" + func.InstKey, () =>
            {
                List<SceneValue> res = new List<SceneValue>();

                // FN_TYPE is filtered as well, because FN_ID alone does not identify the function
                // here.
                using(var rs = DB.Db.Forward($"select * from SCENE_VALUE where LINK_ID = {Id} and FN_ID = {func.Id} and FN_TYPE = {(int)func.FunctionType} order by SV_INDEX"))
                {
                    while(!rs.EOF)
                    {
                        var val = new SceneValue { Scene = this };
                        val.Load(rs);
                        res.Add(val);
                        rs.MoveNext();
                    }
                }

                return res;
            });
        }

        /// <summary>
        /// Gets the value of a function in the scene for a given index
        /// </summary>
        /// <param name="func">The function</param>
        /// <param name="index">The index</param>
        public SceneValue GetValue(IFunction func, int index)
        {
            // The index is appended to the key as text, so index 3 adds "3". res stays null unless
            // the callback runs.
            return ((IWithModelCache)this).Cache.Get("GetValue" + func.InstKey + index, () =>
            {
                SceneValue res = null;

                DB.Db.IterateOnce($"select * from SCENE_VALUE where LINK_ID = {Id} and FN_ID = {func.Id} and FN_TYPE = {(int)func.FunctionType} and SV_INDEX = {index}", rs =>
                {
                    res = new SceneValue { Scene = this };
                    res.Load(rs);
                });

                return res;
            });
        }
    }
}
