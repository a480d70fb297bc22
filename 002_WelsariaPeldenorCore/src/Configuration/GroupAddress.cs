/*
 * Groups the datapoints of bus functions into candidate group addresses and gives each candidate a
 * value from a pool of specified group addresses. AddDatapoint admits datapoints under
 * connection-code, link, flag and function rules. Validate drops outputs that lack an input on
 * their link, and requires at least one output and one input. FindValue then picks an unused spec
 * address that IsGaAcceptable allows. State is shared through the objects: IsConnected and
 * IsKilled on datapoints, and IsUsed, LinkId and LinkExists on spec addresses, which UpdateSpecGas
 * changes.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration
{
    public class GroupAddressDatapoint
    {
        public virtual BusFunction Function { get; internal set; }
        public virtual Datapoint Datapoint { get; internal set; }
        public virtual Int32 LinkId { get; internal set; }
    }

    [Serializable]
    public class NoMoreGroupAddressException : Exception
    {
        public NoMoreGroupAddressException()
            : base()
        {
        }
    }

    /// <summary>
    /// Equality uses only the function id and the datapoint id, so the same datapoint on two links
    /// compares equal; Contains relies on this.
    /// </summary>
    internal class CandidateDatapoint : GroupAddressDatapoint
    {
        public override Datapoint Datapoint { get; internal set; }
        public override BusFunction Function { get; internal set; }
        public override Int32 LinkId { get; internal set; }
        public Boolean IsConnected { get; set; }
        /// <summary>
        /// AddDatapoint assigns this when two OV datapoints meet, and it is true only if they share
        /// a link; while it is true, AddDatapoint refuses the datapoint at once.
        /// </summary>
        public bool IsKilled { get; set; }

        /// <summary>
        /// Only spec addresses for this function and datapoint qualify. An output accepts a
        /// non-removable one immediately, and an input rejects one bound to a different link.
        /// Otherwise the address is refused if any spec address with the same value sits on an
        /// existing link that is neither a link of this function nor a link of this function's used
        /// spec addresses.
        /// </summary>
        public bool IsGaAcceptable(SpecGroupAddress sga, IEnumerable<SpecGroupAddress> sgas)
        {
            var isGaOk = false;
            if (sga.FuncId == this.Function.Id && sga.DpId == this.Datapoint.Id)
            {
                if (this.Datapoint.IsOutput)
                {
                    if (!sga.IsRemovable)
                    {
                        return true;
                    }
                }
                else
                {
                    if (sga.LinkExists && this.LinkId != sga.LinkId)
                    {
                        return false;
                    }
                }

                isGaOk = true;

                // Cached on the first call, so later changes to the function's links are not seen
                // by this instance.
                if(m_usedLinks == null)
                {
                    m_usedLinks = new HashSet<int>(Function.GetLinks().Select(l => l.Id));
                }

                // Rebuilt on every call because UpdateSpecGas flips IsUsed between calls.
                var usedLinks = new HashSet<int>();
                foreach(var specGa in sgas)
                {
                    if(specGa.IsUsed && specGa.LinkExists && specGa.FuncId == Function.Id)
                    {
                        usedLinks.Add(specGa.LinkId);
                    }
                }

                // Example: sga has value 5, the function's links are {3,4} and it has no used
                // links; another spec address with value 5 on existing link 7 makes the result
                // false.
                foreach (var usedGa in sgas)
                {
                    if (usedGa.Value == sga.Value
                        && usedGa.LinkExists
                        && !m_usedLinks.Contains(usedGa.LinkId)
                        && !usedLinks.Contains(usedGa.LinkId))
                    {
                        return false;
                    }
                }
            }

            
            return isGaOk;
        }

        private HashSet<Int32> m_usedLinks;

        public override bool Equals(object dp)
        {
            var gDp = dp as CandidateDatapoint;
            return gDp != null && gDp.Function.Id == this.Function.Id && gDp.Datapoint.Id == this.Datapoint.Id;
        }

        public override int GetHashCode()
        {
            return HashCodeHelper.GetHashCode(Function.Id, Datapoint.Id);
        }
    }

    internal class CandidateGroupAddress
    {
        public Int32 Value { get; set; }
        public ConnectionCode CC { get; private set; }

        public List<CandidateDatapoint> Datapoints { get; }

        public HashSet<Int32> Links { get; }

        public CandidateGroupAddress()
        {
            this.Datapoints = new List<CandidateDatapoint>();
            this.Links = new HashSet<Int32>();
        }

        /// <summary>
        /// Returns true when dp ends up in this group, whether it is newly added or already
        /// present. An output that is already present is appended again only if its own link is not
        /// yet in Links. A datapoint that is not yet present joins an empty group freely; otherwise
        /// its link must already be in Links and its MainCC must equal CC.
        /// </summary>
        public bool AddDatapoint(CandidateDatapoint dp, Int32 linkId)
        {
            Boolean res = false;
            Boolean add = false;

            if(dp.IsKilled)
            {
                return false;
            }

            // Outputs pass 0, which Contains treats as any link; inputs are matched only on the
            // given link.
            if (Contains(dp, (dp.Datapoint.IsOutput) ? 0 : linkId))
            {
                res = true;
                add = dp.Datapoint.IsOutput && !this.Links.Contains(dp.LinkId); //Output datapoints in the same link must be different datapoints
            }
            else
            {
                if (Datapoints.Count > 0)
                {
                    if (!this.Links.Contains(linkId)) return false;
                    if (dp.Datapoint.MainCC != CC) return false;
                    foreach (CandidateDatapoint d in this.Datapoints)
                    {
                        // Two OV datapoints never share a group; IsKilled ends up true only when
                        // they share a link.
                        if ((dp.Datapoint.Flags == DatapointFlag.OV && d.Datapoint.Flags == DatapointFlag.OV))
                        {
                            dp.IsKilled = dp.LinkId == d.LinkId;
                            return false;
                        }
                        // When an IX member is present, an input is refused, and so is an output
                        // while the group holds exactly two datapoints.
                        if (d.Datapoint.Flags == DatapointFlag.IX)
                        {
                            if ((this.Datapoints.Count == 2 || !dp.Datapoint.IsOutput))
                            {
                                return false;
                            }
                        }
                        if (dp.Function.Id == d.Function.Id)
                        {
                            return false;
                        }
                    }
                }
                add = true;
            }
            if (add)
            {
                this.Datapoints.Add(dp);
                dp.IsConnected = true;
                res = true;
                // The first datapoint fixes CC, and later newcomers must match it.
                if (this.Datapoints.Count == 1)
                {
                    this.CC = dp.Datapoint.MainCC;
                }
                this.Links.Add(dp.LinkId);
            }
            return res;
        }

        /// <summary>
        /// Decides on the first member whose link matches, or on the first member of all when
        /// linkId is 0. Example: with members A and B both on link 1, asking for B on link 1
        /// compares only with A and returns false.
        /// </summary>
        public Boolean Contains(CandidateDatapoint dp, Int32 linkId)
        {
            foreach (var cDp in this.Datapoints)
            {
                if (linkId == 0 || linkId == cDp.LinkId)
                {
                    return cDp.Equals(dp);
                }
            }
            return false;
        }

        /// <summary>
        /// When the group spans several links, outputs with no input on their own link are removed
        /// and unconnected. The group then passes only if it still has an output and an input. On
        /// failure every remaining member is unconnected but left in Datapoints.
        /// </summary>
        public Boolean Validate()
        {
            Boolean ret = false, hasOut = false, hasIn = false;
            if (this.Links.Count > 1)
            {
                // Runs backwards so that RemoveAt does not shift items not yet visited.
                for (int i = this.Datapoints.Count - 1; i >= 0; i--)
                {
                    var dp = this.Datapoints[i];
                    if (dp.Datapoint.IsOutput)
                    {
                        ret = false;
                        foreach (var dp2 in this.Datapoints)
                        {
                            if (dp.LinkId == dp2.LinkId && !dp2.Datapoint.IsOutput)
                            {
                                ret = true;
                                break;
                            }
                        }
                        if (!ret) //An output datapoint without an input datapoint with the same link_id -> validation failure;
                        {
                            dp.IsConnected = false;
                            this.Datapoints.RemoveAt(i);
                        }
                    }
                }
            }
            ret = false;
            hasOut = false;
            hasIn = false;
            foreach (var dp in this.Datapoints)
            {
                if (dp.Datapoint.IsOutput)
                {
                    hasOut = true;
                }
                else
                {
                    hasIn = true;
                }
                if (hasOut && hasIn)
                {
                    break;
                }
            }
            if (!(hasOut && hasIn))
            {
                foreach (var dp in this.Datapoints)
                {
                    dp.IsConnected = false;
                }
            }
            return hasOut && hasIn;
        }

        /// <summary>
        /// Makes four passes in order: outputs against forced addresses, outputs against unforced
        /// ones, inputs against forced ones, then inputs against unforced ones. The first
        /// acceptable address sets Value and marks addresses as used. If none fits, Value keeps its
        /// previous value, which is 0 for a new group.
        /// </summary>
        public void FindValue(IEnumerable<SpecGroupAddress> specGas)
        {
            var dpOut = this.Datapoints.Where(d => d.Datapoint.IsOutput);

            foreach (var dout in dpOut)
            {
                foreach (var ga in specGas.Where(ga => ga.IsForced && !ga.IsUsed))
                {
                    if (dout.IsGaAcceptable(ga, specGas))
                    {
                        this.Value = ga.Value;
                        this.UpdateSpecGas(specGas);
                        return;
                    }
                }
            }

            foreach (var dout in dpOut)
            {
                foreach (var ga in specGas.Where(ga => !ga.IsForced && !ga.IsUsed))
                {
                    if (dout.IsGaAcceptable(ga, specGas))
                    {
                        this.Value =ga.Value;
                        this.UpdateSpecGas(specGas);
                        return;
                    }
                }
            }

            var dpIn = this.Datapoints.Where(d => !d.Datapoint.IsOutput);
            foreach (var din in dpIn)
            {
                foreach (var ga in specGas.Where(ga => ga.IsForced && !ga.IsUsed))
                {
                    if (din.IsGaAcceptable(ga, specGas))
                    {
                        this.Value = ga.Value;
                        this.UpdateSpecGas(specGas);
                        return;
                    }
                }
            }

            foreach (var din in dpIn)
            {
                foreach (var ga in specGas.Where(ga => !ga.IsForced && !ga.IsUsed))
                {
                    if (din.IsGaAcceptable(ga, specGas))
                    {
                        this.Value =ga.Value;
                        this.UpdateSpecGas(specGas);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// For each member, marks as used the unused spec addresses that have the chosen value and
        /// the member's function and datapoint. A removable one is taken only when no other address
        /// with the same details sits on the member's link, and it is then rebound to that link.
        /// For an input, a non-removable one needs a matching link.
        /// </summary>
        private void UpdateSpecGas(IEnumerable<SpecGroupAddress> specGas)
        {
            foreach (var dp in this.Datapoints)
            {
                foreach (var sga in specGas)
                {
                    //sga not used, same value, same function
                    if (!sga.IsUsed && sga.Value == this.Value && dp.Function.Id == sga.FuncId && dp.Datapoint.Id == sga.DpId)
                    {
                        //sga is not removable OR there is not another sga with the same details (with different link of course)
                        if (!sga.IsRemovable || !specGas.Any(ga => ga != sga && ga.FuncId == sga.FuncId && ga.DpId == sga.DpId && ga.Value == sga.Value && ga.LinkId == dp.LinkId))
                        {
                            //if dp is output OR sga is not removable OR sga is removable AND link is ok
                            if (dp.Datapoint.IsOutput || sga.IsRemovable || dp.LinkId == sga.LinkId)
                            {
                                sga.IsUsed = true;
                                if (sga.IsRemovable) // removable sga means link exists (on the designer), so this code updates the link id
                                {
                                    sga.LinkId = dp.LinkId;
                                    sga.LinkExists = true;
                                }
                            }   
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Equals, this also requires an exact link match.
        /// </summary>
        public Boolean HasDatapoint(Int32 funcId, String dpId, Int32 linkId)
        {
            return this.Datapoints.Any(dp => dp.Function.Id == funcId && dp.Datapoint.Id == dpId && (dp.LinkId == linkId));
        }
    }
}
