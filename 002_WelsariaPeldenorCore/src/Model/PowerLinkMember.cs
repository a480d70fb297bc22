/*
 * Stores a power-device member of a link in LINK_MEMBER_POWER_DEVICE, keyed by link id and
 * function id, with an extra subunit column. The public constructor takes the member's direction
 * from the device: a sensor becomes an input, an actuator an output, and any other direction none.
 * Loading and saving go through the base class's LoadMember and SaveMember, and the subunit is
 * handled after them.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Power device member in a link
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{FunctionId}")]
    public class PowerLinkMember : AbstractLinkMember
    {
        public override string InstKey
            => base.InstKey + "|" + FunctionType.Power;

        /// <summary>
        /// Gets or sets the subunit of the function
        /// </summary>
        public string Subunit { get; set; }

        internal PowerLinkMember()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pow">The power function</param>
        public PowerLinkMember(PowerDevice pow)
        {
            Function = pow;

            if(pow.Direction == FunctionDirection.Sensor)
                Direction = LinkMemberDirection.Input;
            else if(pow.Direction == FunctionDirection.Actuator)
                Direction = LinkMemberDirection.Output;
            else
                Direction = LinkMemberDirection.None;
        }

        public override void Load(Recordset rs)
        {
            LoadMember(rs);

            // The subunit is read after the shared member columns, from the same row.
            Subunit = rs.String("LINKM_SUBUNIT");
        }

        public override void LoadFromKey(int linkId, int funcId)
        {
            DB.Db.IterateOnce($"select * from LINK_MEMBER_POWER_DEVICE where LINK_ID = {linkId} and FN_ID = {funcId}", rs => Load(rs));
        }

        public override void Save()
        {
            using(var rs = DB.Db.InsertNoAutoIncrement($"select * from LINK_MEMBER_POWER_DEVICE where LINK_ID = {LinkId} and FN_ID = {FunctionId}"))
            {
                // Only a missing row is added. An existing row is updated in place by the same
                // assignments below.
                if(rs.EOF)
                    rs.AddNew();

                SaveMember(rs);

                // The recordset's setter stores a null subunit as DBNull.
                rs["LINKM_SUBUNIT"] = Subunit;
                // A newly added row is attached to the table here and then written. An existing
                // row is only written.
                rs.Update();
            }
        }

        public override void Delete()
            => DB.Db.Exec($"delete from LINK_MEMBER_POWER_DEVICE where LINK_ID = {LinkId} and FN_ID = {FunctionId}");

        protected override IFunction CreateFunction() => new PowerDevice();
    }
}
