/*
 * Maps an electrical link member whose function is a power device to rows of
 * LINK_ELEC_MEMBER_POWER_DEVICE, keyed by link id and function id. Load and Save pass the row to
 * the base class's LoadMember and SaveMember.
 */
namespace Welsaria.Peldenor.Core.Model
{
    public class PowerLinkElecMember : AbstractLinkElecMember
    {
        /// <summary>
        /// Appending the Power type keeps this key apart from a member of another function type
        /// that has the same base key.
        /// </summary>
        public override string InstKey
            => base.InstKey + "|" + FunctionType.Power;

        public override void Load(Recordset rs)
            => LoadMember(rs);

        public override void LoadFromKey(int linkId, int funcId)
        {
            using(var rs = DB.Db.Forward($"select * from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID = {linkId} and FN_ID = {funcId}", true))
                Load(rs);
        }

        public override void Save()
        {
            using(var rs = DB.Db.InsertNoAutoIncrement($"select * from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID = {LinkId} and FN_ID = {FunctionId}"))
            {
                // Save inserts or updates: with no matching row a new row is added, otherwise the
                // existing row is overwritten.
                if(rs.EOF)
                    rs.AddNew();

                SaveMember(rs);
                rs.Update();
            }
        }

        public override void Delete()
            => DB.Db.Exec($"delete from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID = {LinkId} and FN_ID = {FunctionId}");

        protected override IFunction CreateFunction() => new PowerDevice();
    }
}
