/*
 * Persists a bus function's membership in a link as a row of LINK_MEMBER_FUNCTION keyed by link id
 * and function id, together with an optional subunit. Building a member from a BusFunction derives
 * the member direction from the function's direction. Load and Save add the LINKM_SUBUNIT column
 * to the shared member fields.
 */
using System.Diagnostics;

namespace Welsaria.Peldenor.Core.Model
{
  [DebuggerDisplay("{FunctionId}")]
  public class BusLinkMember : AbstractLinkMember
  {
    public override string InstKey => base.InstKey + "|" + FunctionType.Bus.ToString();

    public string Subunit { get; set; }

    /// <summary>
    /// Used when the member is filled from a record via Load rather than built from a function.
    /// </summary>
    internal BusLinkMember()
    {
    }

    public BusLinkMember(BusFunction func)
    {
      Function = func;
      // Sensor functions become inputs and actuators become outputs; any other direction maps to
      // None.
      if (func.Direction == Library.ChannelTypes.FunctionDirection.Sensor)
      {
        Direction = LinkMemberDirection.Input;
      }
      else if (func.Direction == Library.ChannelTypes.FunctionDirection.Actuator)
      {
        Direction = LinkMemberDirection.Output;
      }
      else
      {
        Direction = LinkMemberDirection.None;
      }
    }

    public override void Load(Recordset rs)
    {
      LoadMember(rs);
      Subunit = rs.String("LINKM_SUBUNIT");
    }

    public override void LoadFromKey(int linkId, int funcId)
    {
      using (var rs = DB.Db.Forward($"select * from LINK_MEMBER_FUNCTION where LINK_ID = {linkId} and FN_ID = {funcId}", true))
      {
        Load(rs);
      }
    }

    public override void Save()
    {
      // Composite key of LINK_ID and FN_ID, so no auto-increment: an existing row is updated,
      // otherwise a new one is added with the same keys.
      using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement($"select * from LINK_MEMBER_FUNCTION where LINK_ID = {LinkId} and FN_ID = {FunctionId}"))
      {
        if (rs.EOF)
        {
          //new record
          rs.AddNew();
        }
        SaveMember(rs);
        rs["LINKM_SUBUNIT"] = Subunit;
        rs.Update();
      }
    }

    public override void Delete()
    {
      DB.Db.Exec($"delete from LINK_MEMBER_FUNCTION where LINK_ID = {LinkId} and FN_ID = {FunctionId}");
    }

    protected override IFunction CreateFunction()
    {
      return new BusFunction();
    }
  }
}
