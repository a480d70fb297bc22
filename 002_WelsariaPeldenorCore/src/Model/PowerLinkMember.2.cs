/*
 * Maps a power-device member of a link to rows of LINK_MEMBER_POWER_DEVICE, keyed by link id and
 * function id, with a Subunit column on top of the common member fields.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;

namespace Welsaria.Peldenor.Core.Model
{
	public class PowerLinkMember : AbstractLinkMember
	{
		internal PowerLinkMember()
		{
		}

		public PowerLinkMember(PowerDevice pow)
		{
			Function = pow;
			// Direction follows the device: a sensor feeds the link as an input, an actuator is
			// driven as an output, and any other direction gives None.
			if (pow.Direction == FunctionDirection.Sensor)
			{
				Direction = LinkMemberDirection.Input;
			}
			else if (pow.Direction == FunctionDirection.Actuator)
			{
				Direction = LinkMemberDirection.Output;
			}
			else
			{
				Direction = LinkMemberDirection.None;
			}
		}

		// Not only the database entity, but also the model instance
		public override string InstKey => base.InstKey + "|" + FunctionType.Power;

		public string Subunit { get; set; }

		public override void Load(Recordset rs)
		{
			LoadMember(rs);
			Subunit = rs.String("LINKM_SUBUNIT");
		}

		public override void LoadFromKey(int linkId, int funcId)
		{
			DB.Db.IterateOnce($"select * from LINK_MEMBER_POWER_DEVICE where LINK_ID = {linkId} and FN_ID = {funcId}", rs =>
			{
				Load(rs);
			});
		}

		public override void Save()
		{
			using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement($"select * from LINK_MEMBER_POWER_DEVICE where LINK_ID = {LinkId} and FN_ID = {FunctionId}")) // Force insertion
			{
				if (rs.EOF)
				{
					rs.AddNew();
				}
				SaveMember(rs);
				// A null Subunit is stored as SQL NULL, since the recordset writes null as DBNull.
				rs["LINKM_SUBUNIT"] = Subunit;
				rs.Update();
			}
		}

		public override void Delete()
		{
			DB.Db.Exec($"delete from LINK_MEMBER_POWER_DEVICE where LINK_ID = {LinkId} and FN_ID = {FunctionId}");
		}

		protected override IFunction CreateFunction() => new PowerDevice();
	}
}
