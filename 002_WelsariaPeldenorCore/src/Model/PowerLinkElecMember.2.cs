/*
 * Maps a power-device member of an electrical link to rows of LINK_ELEC_MEMBER_POWER_DEVICE, keyed
 * by link id and function id.
 */
namespace Welsaria.Peldenor.Core.Model
{
	public class PowerLinkElecMember : AbstractLinkElecMember
	{
		// Not only the database entity, but also the model instance
		public override string InstKey => base.InstKey + "|" + FunctionType.Power;

		public override void Load(Recordset rs)
		{
			LoadMember(rs);
		}

		public override void LoadFromKey(int linkId, int funcId)
		{
			using (ForwardRecordset rs = DB.Db.Forward($"select * from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID = {linkId} and FN_ID = {funcId}", oneRow: true))
			{
				Load(rs);
			}
		}

		public override void Save()
		{
			using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement($"select * from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID = {LinkId} and FN_ID = {FunctionId}")) // Force insertion
			{
				// No row exists for this key yet, so a new one is added; Update then inserts it,
				// otherwise it updates the existing row.
				if (rs.EOF)
				{
					rs.AddNew();
				}
				SaveMember(rs);
				rs.Update();
			}
		}

		public override void Delete()
		{
			DB.Db.Exec($"delete from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID = {LinkId} and FN_ID = {FunctionId}");
		}

		protected override IFunction CreateFunction() => new PowerDevice();
	}
}
