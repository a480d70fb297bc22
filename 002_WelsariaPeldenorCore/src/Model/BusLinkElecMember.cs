/*
 * Persists a bus function's membership in an electrical link as a row of LINK_ELEC_MEMBER_FUNCTION
 * keyed by link id and function id. Save updates the row if it exists and inserts it otherwise.
 * The member's function resolves to a BusFunction, and InstKey gains a "|Bus" suffix.
 */
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
  public class BusLinkElecMember : AbstractLinkElecMember
  {
    public override string InstKey => base.InstKey + "|" + FunctionType.Bus.ToString();

    public override void Load(Recordset rs)
    {
      LoadMember(rs);
    }

    public override void LoadFromKey(int linkId, int funcId)
    {
      using (var rs = DB.Db.Forward($"select * from LINK_ELEC_MEMBER_FUNCTION where LE_ID = {linkId} and FN_ID = {funcId}", true))
      {
        Load(rs);
      }
    }

    public override void Save()
    {
      // The key is the LE_ID and FN_ID pair rather than a generated id, so the insert uses no
      // auto-increment.
      using (DynaRecordset rs = DB.Db.InsertNoAutoIncrement($"select * from LINK_ELEC_MEMBER_FUNCTION where LE_ID = {LinkId} and FN_ID = {FunctionId}"))
      {
        if (rs.EOF)
        {
          //new record
          rs.AddNew();
        }
        SaveMember(rs);
        rs.Update();
      }
    }

    public override void Delete()
    {
      DB.Db.Exec($"delete from LINK_ELEC_MEMBER_FUNCTION where LE_ID = {LinkId} and FN_ID = {FunctionId}");
    }

    protected override IFunction CreateFunction()
    {
      return new BusFunction();
    }
  }
}
