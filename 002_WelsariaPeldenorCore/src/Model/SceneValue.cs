using System;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Function value in a scene
    /// </summary>
    public class SceneValue : IDatabaseObject
    {
        /// <summary>
        /// Gets the link ID
        /// </summary>
        public int LinkId { get; private set; }

        /// <summary>
        /// Gets the function ID
        /// </summary>
        private int FunctionId { get; set; }

        /// <summary>
        /// Gets the type
        /// </summary>
        private FunctionType FunctionType { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        internal SceneValue()
        {
            // -1 means no bus function and no slot until Load or the setters set real values.
            m_busFunctionId = -1;
            Slot = -1;
            Value = null;
        }

        /// <summary>
        /// Built from the full row key. For example, link 5, function 12, Power, index 2 gives
        /// "5|12|Power|2".
        /// </summary>
        public string InstKey
            => LinkId + "|" + FunctionId + "|" + FunctionType + "|" + Index;

        /// <summary>
        /// Loads the link member from a RecordSet
        /// </summary>
        /// <param name="rs">The RecordSet</param>
        public void Load(Recordset rs)
        {
            LinkId = rs.Int("LINK_ID");
            FunctionId = rs.Int("FN_ID");
            FunctionType = (FunctionType)rs.Int("FN_TYPE");
            Index = rs.Int("SV_INDEX");
            // ID of the bus function through which the value is sent. The BusFunction getter
            // resolves it lazily.
            m_busFunctionId = rs.Int("SV_FNBUS_ID");
            Slot = rs.Int("SV_SLOT");
            Value = rs.String("SV_VALUE");
        }

        /// <summary>
        /// Loads the link member from its key
        /// </summary>
        /// <param name="linkId">The link ID</param>
        /// <param name="functionId">The function ID</param>
        /// <param name="functionType">The function type</param>
        /// <param name="index">The index</param>
        public void LoadFromKey(int linkId, int functionId, FunctionType functionType, int index)
        {
            DB.Db.IterateOnce($"select * from SCENE_VALUE Where LINK_ID = {linkId} and FN_ID = {functionId} and FN_TYPE = {(int)functionType} and SV_INDEX = {index}", rs => Load(rs));
        }

        /// <summary>
        /// Saves the scene value in the database
        /// </summary>
        public void Save()
        {
            // Acts as an upsert on the four key columns. The key columns are written only on a new
            // row; the bus function, slot and value are always written.
            using(var rs = DB.Db.InsertNoAutoIncrement($"select * from SCENE_VALUE Where LINK_ID = {LinkId} and FN_ID = {FunctionId} and FN_TYPE = {(int)FunctionType} and SV_INDEX = {Index}"))
            {
                if(rs.EOF)
                {
                    rs.AddNew();
                    rs["LINK_ID"] = LinkId;
                    rs["FN_ID"] = FunctionId;
                    rs["FN_TYPE"] = FunctionType;
                    rs["SV_INDEX"] = Index;
                }

                // Writes -1 when no bus function is set.
                rs["SV_FNBUS_ID"] = m_busFunctionId;
                rs["SV_SLOT"] = Slot;
                rs["SV_VALUE"] = Value;
                rs.Update();
            }
        }

        /// <summary>
        /// Deletes the scene value from the database
        /// </summary>
        public void Delete()
        {
            // The delete runs inside a transaction. Any failure rolls it back before the exception
            // is rethrown.
            DB.Db.BeginTrans();
            try
            {
                DB.Db.Exec($"delete from SCENE_VALUE where LINK_ID = {LinkId} and FN_ID = {FunctionId} and FN_TYPE = {(int)FunctionType} and SV_INDEX = {Index}");

                DB.Db.CommitTrans();
            }
            catch(Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Gets the function
        /// </summary>
        public IFunction Function
        {
            get
            {
                if(m_function == null)
                {
                    // Tells the debugger that evaluating this getter may need other threads,
                    // because it loads from the database.
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    switch(FunctionType)
                    {
                    case FunctionType.Bus:
                        m_function = new BusFunction();
                        break;

                    case FunctionType.Power:
                        m_function = new PowerDevice();
                        break;
                    }

                    // Loaded only on first access. After that, the stored instance is returned as
                    // it is.
                    m_function.LoadFromId(FunctionId);
                }
                return m_function;
            }
            internal set
            {
                // Setting the function also sets FunctionId and FunctionType, so the next Save
                // writes them.
                m_function = value;
                FunctionId = m_function.Id;
                FunctionType = m_function.FunctionType;
            }
        }
        private IFunction m_function;

        /// <summary>
        /// Gets the bus function
        /// </summary>
        public BusFunction BusFunction
        {
            get
            {
                // IDs of 0 or below, including the -1 default, mean no bus function, and the
                // getter returns null.
                if(m_busFunctionId > 0 && m_busFunction == null)
                {
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    m_busFunction = new BusFunction();
                    m_busFunction.LoadFromId(m_busFunctionId);
                }
                return m_busFunction;
            }
            internal set
            {
                m_busFunction = value;
                // Setting null puts the stored ID back to -1, so Save writes the "none" marker.
                if(m_busFunction == null)
                    m_busFunctionId = -1;
                else
                    m_busFunctionId = m_busFunction.Id;
            }
        }
        private int m_busFunctionId = -1;
        private BusFunction m_busFunction;

        public Scene Scene
        {
            get
            {
                // A scene built here is loaded by LinkId. Values created by Scene's lookups
                // already have their owning scene set.
                if(m_scene == null)
                {
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    m_scene = new Scene();
                    m_scene.LoadFromId(LinkId);
                }
                return m_scene;
            }
            internal set
            {
                m_scene = value;
                // LinkId follows the scene, so Save writes the row under the scene's link.
                LinkId = m_scene.Id;
            }
        }
        private Scene m_scene;

        /// <summary>
        /// Gets the logical index of this slot in the function
        /// </summary>
        public int Index { get; internal set; }

        /// <summary>
        /// Gets the physical index of the bus function (SV_FNBUS_Id) at which the transaction should be sent
        /// </summary>
        public int Slot { get; internal set; }

        /// <summary>
        /// Gets the value of the function
        /// </summary>
        public string Value { get; internal set; }
    }
}
