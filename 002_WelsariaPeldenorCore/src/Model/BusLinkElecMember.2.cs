/*
 * Stores a function's membership in an electrical link as a row of LINK_ELEC_MEMBER_FUNCTION,
 * located by the pair of link id (LE_ID) and function id (FN_ID), with BusFunction as the member's
 * function type.
 */
using System.Linq;

namespace Welsaria.Peldenor.Core.Model {
    public class BusLinkElecMember : AbstractLinkElecMember {
        /// <summary>
        /// Appends the function type, for example base key plus "|Bus", so bus members are
        /// distinguished from other member kinds.
        /// </summary>
        public override string InstKey { get { return base.InstKey + "|" + FunctionType.Bus; } }
        public override void Load(Recordset rs) {
            LoadMember(rs);
        }
        public override void LoadFromKey(int linkId, int funcId) {
            using(ForwardRecordset rs = DB.Db.Forward("select * from LINK_ELEC_MEMBER_FUNCTION where LE_ID = " + linkId + " and FN_ID = " + funcId, true)) {
                Load(rs);
            }
        }
        public override void Save() {
            // The row is identified by the LE_ID/FN_ID pair, so no generated key is read back
            // after the update.
            using(DynaRecordset rs = DB.Db.InsertNoAutoIncrement("select * from LINK_ELEC_MEMBER_FUNCTION where LE_ID = " + LinkId + " and FN_ID = " + FunctionId)) {
                if(rs.EOF) {
                    rs.AddNew();
                }
                SaveMember(rs);
                rs.Update();
            }
        }
        public override void Delete() {
            DB.Db.Exec("delete from LINK_ELEC_MEMBER_FUNCTION where LE_ID = " + LinkId + " and FN_ID = " + FunctionId);
        }
        protected override IFunction CreateFunction() {
            return new BusFunction();
        }
    }
}
