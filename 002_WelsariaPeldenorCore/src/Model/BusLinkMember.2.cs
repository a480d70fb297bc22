/*
 * Stores a bus function's membership in a link as a row of LINK_MEMBER_FUNCTION, keyed by LINK_ID
 * and FN_ID, and additionally keeps a subunit in LINKM_SUBUNIT. A new member's link direction is
 * derived from the function's direction when it is created from a BusFunction.
 */
using System;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model {
    public class BusLinkMember : AbstractLinkMember {
        public override string InstKey { get { return base.InstKey + "|" + FunctionType.Bus; } }
        public string Subunit { get; set; }
        /// <summary>
        /// Used when a member is filled from the database rather than from a function.
        /// </summary>
        internal BusLinkMember() {
        }
        public BusLinkMember(BusFunction func) {
            Function = func;
            // Sensor functions become link inputs and Actuator functions become outputs; any other
            // direction gives None.
            if(func.Direction == Library.ChannelTypes.FunctionDirection.Sensor) {
                Direction = LinkMemberDirection.Input;
            } else if(func.Direction == Library.ChannelTypes.FunctionDirection.Actuator) {
                Direction = LinkMemberDirection.Output;
            } else {
                Direction = LinkMemberDirection.None;
            }
        }
        public override void Load(Recordset rs) {
            LoadMember(rs);
            Subunit = rs.String("LINKM_SUBUNIT");
        }
        public override void LoadFromKey(int linkId, int funcId) {
            using(ForwardRecordset rs = DB.Db.Forward("select * from LINK_MEMBER_FUNCTION where LINK_ID = " + linkId + " and FN_ID = " + funcId, true)) {
                Load(rs);
            }
        }
        public override void Save() {
            // Rows are found by the LINK_ID/FN_ID pair; a missing row is added, and both base
            // fields and the subunit are then written.
            using(DynaRecordset rs = DB.Db.InsertNoAutoIncrement("select * from LINK_MEMBER_FUNCTION where LINK_ID = " + LinkId + " and FN_ID = " + FunctionId)) {
                if(rs.EOF) {
                    rs.AddNew();
                }
                SaveMember(rs);
                rs["LINKM_SUBUNIT"] = Subunit;
                rs.Update();
            }
        }
        public override void Delete() {
            DB.Db.Exec("delete from LINK_MEMBER_FUNCTION where LINK_ID = " + LinkId + " and FN_ID = " + FunctionId);
        }
        protected override IFunction CreateFunction() {
            return new BusFunction();
        }
    }
}
