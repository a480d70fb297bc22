/*
 * Creates, deletes and looks up electric links between functions, where the kind of link depends
 * on each function's type. CreateLinkElec connects a bus function to a power device through a new
 * panel connector, or joins two power devices into one group; any other pairing throws one of the
 * exceptions at the end of the file. DeleteLinkElec undoes either kind: it removes the panel
 * connector, or it takes power devices out of their group once no other link holds them. Creation
 * and deletion run in a database transaction that is rolled back, and the exception rethrown, on
 * any failure.
 */
using System;
using System.Linq;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    public static class LinkElecDesigner
    {
        /// <summary>
        /// Creates and returns a new electric link between two functions.
        /// If the two functions are power functions, the connection is made directly if one power function is not connected.
        /// If both power functions are connected, an exception is thrown.
        /// If one function is on the bus and the other is a power function, a panel connector is created.
        /// If both functions are on the bus, an InvalidConnectionException exception is thrown.
        /// The two functions cannot be the same, otherwise a SameFunctionException is thrown.
        /// </summary>
        /// <param name="func1">The first function</param>
        /// <param name="func2">The second function</param>
        /// <returns>The created link</returns>
        public static LinkElec CreateLinkElec(IFunction func1, IFunction func2)
        {
            // The transaction opens before the validation checks, so every throw below passes
            // through the rollback in the catch.
            Model.DB.Db.BeginTrans();
            try
            {
                LinkElec link = new LinkElec();
                // Self-links are refused before any type test, so a function can never be linked
                // to itself whatever its type.
                if (func1.Equals(func2))
                {
                    throw new SameFunctionException();
                }
                else if (func1.FunctionType == FunctionType.Bus && func2.FunctionType == FunctionType.Bus)
                {
                    throw new InvalidConnectionException();
                }
                else if ((func1.FunctionType == FunctionType.Bus && func2.FunctionType == FunctionType.Power) ||
                         (func1.FunctionType == FunctionType.Power && func2.FunctionType == FunctionType.Bus))
                {
                    BusFunction bsFunction = null;
                    PowerDevice pwDevice = null;
                    // The pair is reordered so that bsFunction always holds the bus end and
                    // pwDevice the power end, whichever argument carried them.
                    if (func1.FunctionType == FunctionType.Bus)
                    {
                        bsFunction = func1 as BusFunction;
                        pwDevice = func2 as PowerDevice;
                    }
                    else
                    {
                        bsFunction = func2 as BusFunction;
                        pwDevice = func1 as PowerDevice;
                    }
                    bool canLink = false;
                    // Every power device in pwDevice's group must accept the connection, and the
                    // loop stops at the first refusal; if the group yields no devices, canLink
                    // stays false and the link is rejected.
                    foreach (PowerDevice powDev in pwDevice.GetGroup())
                    {
                        canLink = PanelDesigner.CanAddConnection(bsFunction, powDev);
                        if (!canLink)
                        {
                            break;
                        }
                    }
                    if (canLink)
                    {
                        // The connector is created in the bus function's device domain and wired
                        // to both ends before the link record is saved.
                        PanelConnector pc = PanelDesigner.CreatePanelConnector(bsFunction.Device.Domain);
                        PanelDesigner.CreateConnection(pc, pwDevice);
                        PanelDesigner.CreateConnection(pc, bsFunction);
                        link.Save();
                        // The duplicate check is off because the two functions were already
                        // compared at the top and the new link holds no other members.
                        CreateConnectionElecMember(link, func1, sameFunctionCheck: false);
                        CreateConnectionElecMember(link, func2, sameFunctionCheck: false);
                    }
                    else
                    {
                        throw new InvalidConnectionException();
                    }
                }
                else
                {
                    // Every remaining type pair lands here, not only power with power; unless both
                    // are PowerDevice the cast throws InvalidCastException, which is rolled back
                    // like the other failures.
                    PowerDevice pw1 = (PowerDevice)func1;
                    PowerDevice pw2 = (PowerDevice)func2;
                    // Two devices that are both already linked to power are refused first; two
                    // that are both connected are refused with a separate exception.
                    if (pw1.IsLinkedToPower && pw2.IsLinkedToPower)
                    {
                        throw new AlreadyGroupedException();
                    }
                    else if (pw1.IsConnected && pw2.IsConnected)
                    {
                        throw new AlreadyConnectedException();
                    }
                    else
                    {
                        link.Save();
                        CreateConnectionElecMember(link, pw1, sameFunctionCheck: false);
                        CreateConnectionElecMember(link, pw2, sameFunctionCheck: false);
                        // The connected device joins the group first: if pw1 is connected the
                        // order is pw1 then pw2, otherwise (pw2 connected or neither) it is pw2
                        // then pw1.
                        if (pw1.IsConnected)
                        {
                            pw1.AddToGroup();
                            pw2.AddToGroup();
                        }
                        else
                        {
                            pw2.AddToGroup();
                            pw1.AddToGroup();
                        }
                    }
                }
                Model.DB.Db.CommitTrans();
                return link;
            }
            catch (Exception e)
            {
                Model.DB.Db.RollbackTrans();
                throw;
            }
        }


        /// <summary>
        /// Bus functions get a BusLinkElecMember, and every other type, including Undefined, gets a
        /// PowerLinkElecMember; the member is then appended to the link.
        /// </summary>
        private static void CreateConnectionElecMember(LinkElec link, IFunction func, bool sameFunctionCheck = true)
        {
            AbstractLinkElecMember member;
            // Check that the two function do not belong to the same link function
            if (sameFunctionCheck)
            {
                // The function is compared with each function already in the link, and the first
                // equal one raises SameFunctionException.
                foreach (IFunction linkFunc in link.GetFunctions(FunctionType.Undefined))
                {
                    if (linkFunc.Equals(func))
                    {
                        throw new SameFunctionException();
                    }
                }
            }
            // Create appropriate member and add it to the link
            if (func.FunctionType == FunctionType.Bus)
            {
                member = new BusLinkElecMember();
            }
            else
            {
                member = new PowerLinkElecMember();
            }
            member.Function = func;
            link.AddMember(member);
        }

        /// <summary>
        /// Deletes the link between two functions.
        /// If the functions are on a bus, the panel bridge is deleted.
        /// If the functions are on POwer common, the functions are detached.
        /// </summary>
        public static void DeleteLinkElec(this LinkElec link)
        {
            // A link with no power function is left untouched, and no transaction is opened for
            // it.
            var powerFunctions = link.GetFunctions(FunctionType.Power);
            if (powerFunctions.Count > 0)
            {
                Model.DB.Db.BeginTrans();
                try
                {
                    PowerDevice pow = powerFunctions.First() as PowerDevice;
                    var busFunctions = link.GetFunctions(FunctionType.Bus);
                    if (busFunctions.Count > 0)
                    {
                        var func = busFunctions.First();
                        // Only the first power function is used to find the connector; First
                        // throws InvalidOperationException if no connector of the bus function
                        // holds it, and that exception triggers the rollback.
                        PanelConnector pc = func.GetPanelConnectors().First(pcc => pcc.HasPowerDevice(pow));
                        PanelDesigner.DeletePanelConnector(func.Device.Domain, pc);
                        link.Delete();
                    }
                    else
                    {
                        // The link is deleted before the IsInLinkElec checks, so they see only
                        // other links; a device leaves its group only when no remaining link holds
                        // it.
                        link.Delete();
                        if (!pow.IsInLinkElec())
                        {
                            pow.RemoveFromGroup();
                        }
                        // The second power function, if any, gets the same treatment; functions
                        // beyond the second are not examined.
                        if (powerFunctions.Count > 1)
                        {
                            pow = powerFunctions.ElementAt(1) as PowerDevice;
                            if (!pow.IsInLinkElec())
                            {
                                pow.RemoveFromGroup();
                            }
                        }

                    }
                    Model.DB.Db.CommitTrans();
                }
                catch (Exception e)
                {
                    Model.DB.Db.RollbackTrans();
                    throw;
                }
              
            }
            
        }

        /// <summary>
        /// Gets the link that contains both functions.
        /// If no such link exists, null is returned.
        /// </summary>
        public static LinkElec GetLinkElecBetweenFunctions(IFunction funcIn, IFunction funcOut)
        {
            string strSql;
            // The member table is chosen by funcIn's type, and its Id is concatenated directly
            // into the query text.
            switch (funcIn.FunctionType)
            {
                case FunctionType.Bus:
                    strSql = "select LE_ID from LINK_ELEC_MEMBER_FUNCTION where FN_ID = " + funcIn.Id;
                    break;
                case FunctionType.Power:
                    strSql = "select LE_ID from LINK_ELEC_MEMBER_POWER_DEVICE where FN_ID = " + funcIn.Id;
                    break;
                // For any other function type the method returns null without querying.
                default:
                    // Case should never occur
                    return null;
            }

            using (var rec = Model.DB.Db.Forward(strSql))
            {
                // Links containing funcIn are checked in turn, and the first one that also
                // contains funcOut is loaded by id and returned.
                while(!rec.EOF)
                {
                    if (funcOut.IsInLink(rec.Int("LE_ID")))
                    {
                        LinkElec link = new LinkElec();
                        link.LoadFromId(rec.Int("LE_ID"));
                        return link;
                    }
                    rec.MoveNext();
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Thrown when a function is linked to itself or added twice to one link.
    /// </summary>
    [Serializable()]
    public class SameFunctionException : Exception
    {
        public SameFunctionException() : base() { }
    }

    /// <summary>
    /// Thrown for two bus functions, or when a power group refuses the panel connection.
    /// </summary>
    [Serializable()]
    public class InvalidConnectionException : Exception
    {
        public InvalidConnectionException() : base() { }
    }

    /// <summary>
    /// Thrown when both power devices are already linked to power.
    /// </summary>
    [Serializable()]
    public class AlreadyGroupedException : Exception
    {
        public AlreadyGroupedException() : base() { }
    }

    /// <summary>
    /// Thrown when both power devices are already connected.
    /// </summary>
    [Serializable()]
    public class AlreadyConnectedException : Exception
    {
        public AlreadyConnectedException() : base() { }
    }
}
