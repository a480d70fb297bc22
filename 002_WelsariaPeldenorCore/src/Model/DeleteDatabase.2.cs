/*
 * Deletes installations, domains, lines, CBus networks, devices, functions and links from the
 * database by cascading through dependent tables itself. Each method first queries the IDs to
 * remove and joins them into a comma-separated list with GetIdsFromRS. It then puts that list into
 * IN (...) clauses and deletes rows from dependent tables before the rows they point to.
 * Higher-level deletes call lower ones: an installation removes its domain trees, a domain removes
 * its sub-domains and then its bus, power and schematic devices, and bus devices remove their
 * functions. DeleteBusDevice and DeletePowerDevice finish with DeleteEmptyLink, which drops links
 * left without any existing member.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Welsaria.Peldenor.Core.Model
{
    internal static class DeleteDatabase
    {
		/// <summary>
		/// Values stored in WIDGET_GROUP.WG_ITEMTYPE, which tell what kind of row WG_ITEMID refers
		/// to, so one ID number can be matched against the right table.
		/// </summary>
		private const int WIDGET_ITEM_BUS_DEVICE = 1;
		private const int WIDGET_ITEM_BUS_FUNCTION = 2;
		private const int WIDGET_ITEM_POWER_DEVICE = 3;

		/// <summary>
		/// Values of DEVICE_MAP.DEV_TYPE; a DEV_ID in DEVICE_MAP is only unique together with this
		/// type.
		/// </summary>
		private const int MAP_DEVICE_BUS = 1;
		private const int MAP_DEVICE_POWER = 2;
		private const int MAP_DEVICE_SCHEMATIC = 3;

		/// <summary>
		/// Values of SCENE_VALUE.FN_TYPE, needed because SCENE_VALUE.FN_ID holds bus function IDs
		/// and power device IDs alike.
		/// </summary>
		private const int SCENE_FUNCTION_BUS = 1;
		private const int SCENE_FUNCTION_POWER = 2;

		/// <summary>
		/// sListInstall is a comma-separated list of INST_ID values, inserted as-is into each IN
		/// clause. Domains go first, then links, then lines, then the installation rows.
		/// </summary>
		public static void DeleteInstallation(string sListInstall)
		{
			// Domain de premier niveau de l'installation
			List<int> topDomainId = new List<int>();
			// Only root domains are selected, because DeleteDomain already recurses into every
			// sub-domain.
			using (ForwardRecordset rs = DB.Db.Forward("select DOM_ID from DOMAINS where DOM_ID_UPPER is null and INST_ID in (" + sListInstall + ")", false))
				while (!rs.EOF)
				{
					topDomainId.Add(rs.Int("DOM_ID"));
					rs.MoveNext();
				}
			
			// On supprime les domaines
            foreach (int domainId in topDomainId)
            {
                DeleteDomain(domainId);
            }

			// On récupère les liens de l'installation
            using (ForwardRecordset rs = DB.Db.Forward("select LINK_ID from LINK where INST_ID in (" + sListInstall + ")", false))
            {
                // GetIdsFromRS returns an empty string when the query has no rows, which the check
                // below uses to skip DeleteLink.
                string listLink = GetIdsFromRS(rs, "LINK_ID");

                // Attention avec le nouveau système d'attribution on peut avoir des liens orphelins dont l'installation n'est pas clairement identifiée
                if (listLink != "")
                    // Suppression des liens
                    DeleteLink(listLink);
            }

			// On supprime les lignes de l'installation (suppression en cascade)
			DB.Db.Exec("delete from LINE where INST_ID in (" + sListInstall + ")");

			// On supprime l'installation (suppression en cascade)
			DB.Db.Exec("delete from INSTALLATION where INST_ID in (" + sListInstall + ")");
		}

		/// <summary>
		/// Deletes depth-first: sub-domains are removed before this domain's devices, panel
		/// connectors and own row. Links owned by the domain are not deleted here but moved to
		/// another domain.
		/// </summary>
		public static void DeleteDomain(int domainId)
		{			
			// On supprime les sous-domaines
			using (ForwardRecordset rs = DB.Db.Forward("select DOM_ID from DOMAINS where DOM_ID_UPPER = " + domainId, false))
				while (!rs.EOF)
				{
					// The recursive call runs while this reader is still open on the parent's
					// sub-domain rows.
					DeleteDomain(rs.Int("DOM_ID"));
					rs.MoveNext();
				}

			// On supprime les équipements BUS
			DeleteDomainDevice(domainId, "BUS_DEVICE", DeleteBusDevice);
			// On supprimes les équipements POWER
            DeleteDomainDevice(domainId, "POWER_DEVICE", DeletePowerDevice);            
            // On supprime les équipements Schematic
            DeleteDomainDevice(domainId, "SCHEMATIC_DEVICE", DeleteSchematicDevice);
			
			// On supprime les connecteurs de panel
			string listPanelConnector;
			// Connections that use these connectors are removed by DeletePanelConnector before the
			// connector rows.
			using (ForwardRecordset rs = DB.Db.Forward("select PC_ID from PANEL_CONNECTOR where DOM_ID = " + domainId, false))
				listPanelConnector = GetIdsFromRS(rs, "PC_ID");
			if (listPanelConnector != "")
				DeletePanelConnector(listPanelConnector);

			// On met à nul les référence panel des équipements power
			DB.Db.Exec("update POWER_DEVICE set PDEV_PANEL = null where PDEV_PANEL = " + domainId);

			// On supprime les références domaines des liens (même si les liens qui leur appartiennent sont supprimés)
			using (DynaRecordset dynaRS = DB.Db.Update("select * from LINK where DOM_ID = " + domainId))
				while (!dynaRS.EOF)
				{
					// Re-points each link of this domain that still has members to the domain of
					// one of its remaining members.
					using (ForwardRecordset forwardRS = DB.Db.Forward("select D.DOM_ID from BUS_DEVICE D, BUS_FUNCTION F, LINK_MEMBER_FUNCTION M where D.DEV_ID = F.DEV_ID and F.FN_ID = M.FN_ID and M.LINK_ID = " + dynaRS.Int("LINK_ID") + " union select D.DOM_ID from POWER_DEVICE D, LINK_MEMBER_POWER_DEVICE M where D.DEV_ID = M.FN_ID and M.LINK_ID = " + dynaRS.Int("LINK_ID"), true))
						if (!forwardRS.EOF)
							dynaRS["DOM_ID"] = forwardRS.Int("DOM_ID");					
					// Devices of this domain and its sub-domains were deleted above, so any member
					// found belongs to another domain. Update runs for every row, whether or not
					// DOM_ID was changed.
					dynaRS.Update();
					dynaRS.MoveNext();
				}	
			// The domain row is removed last, after every reference to it handled above.
			DB.Db.Exec("delete from DOMAINS where DOM_ID = " + domainId);
		}

		/// <summary>
		/// Delete domain device (by table)
		/// </summary>
		/// <param name="domainId"></param>
		/// <param name="table"></param>
		private static void DeleteDomainDevice(int domainId, string table, Action<string> deleteFunction)
		{
			// The table passed in must have DEV_ID and DOM_ID columns. The delete callback
			// receives a non-empty comma-separated DEV_ID list.
			string listDevice;
			using (ForwardRecordset rs = DB.Db.Forward("select DEV_ID from " + table + " where DOM_ID = " + domainId, false))
				listDevice = GetIdsFromRS(rs, "DEV_ID");
			if (listDevice != "")
				deleteFunction(listDevice);
		}

		/// <summary>
		/// Collects devices on the line from both device tables; the union removes IDs present in
		/// both. DeleteBusDevice then removes those devices, including their SMODE_DEVICE and
		/// TP1POWERSUPPLY_DEVICE rows, before the line row is deleted.
		/// </summary>
		public static void DeleteLine(int lineId)
		{
			string listDeviceId;
			using (ForwardRecordset rs = DB.Db.Forward("select DEV_ID from SMODE_DEVICE where LINE_ID = " + lineId + " union select DEV_ID from TP1POWERSUPPLY_DEVICE where LINE_ID = " + lineId, false))
				listDeviceId = GetIdsFromRS(rs, "DEV_ID");
			if (listDeviceId != "")
			{
                DeleteBusDevice(listDeviceId);
			}
			DB.Db.Exec("delete from LINE where LINE_ID = " + lineId);
		}

		/// <summary>
		/// Deletes the network's bus devices through DeleteBusDevice, which also removes their
		/// CBUS_DEVICE rows, before deleting the network row.
		/// </summary>
		public static void DeleteCBusNetwork(int networkId)
		{
			string listDeviceId;
			using (ForwardRecordset rs = DB.Db.Forward("select DEV_ID from CBUS_DEVICE where CNET_ID = " + networkId, false))
				listDeviceId = GetIdsFromRS(rs, "DEV_ID");
			if (listDeviceId != "")
                DeleteBusDevice(listDeviceId);
			DB.Db.Exec("delete from CBUS_NETWORK where CNET_ID = " + networkId);
		}

		public static void DeleteBusDevice(string deviceIds)
		{
			// An empty list returns at once, so no statement runs with an empty IN clause.
			if (deviceIds == "") return;

			string listFnId;
			// Functions are deleted first, since they and their link memberships refer to these
			// devices.
			using (ForwardRecordset rs = DB.Db.Forward("select distinct FN_ID from BUS_FUNCTION where DEV_ID in (" + deviceIds + ")", false))
				listFnId = GetIdsFromRS(rs, "FN_ID");
			if (listFnId != "") DeleteBusFunction(listFnId);

			string listWgId;
			using (ForwardRecordset rs = DB.Db.Forward("select WG_ID from WIDGET_GROUP where WG_ITEMTYPE = " + WIDGET_ITEM_BUS_DEVICE + " and WG_ITEMID in ( " + deviceIds + " )", false))
				listWgId = GetIdsFromRS(rs, "WG_ID");
			if (listWgId != "") DeleteWidgetGroup(listWgId);

			DB.Db.Exec("delete from GROUP_ADDRESS where DEV_ID in ( " + deviceIds + " )");
			DB.Db.Exec("delete from DEVICE_MAP where DEV_TYPE = " + MAP_DEVICE_BUS + " and DEV_ID in ( " + deviceIds + ")");			
			DB.Db.Exec("delete from BUS_DEVICE_PARAM where DEV_ID in ( " + deviceIds + " )");
			DB.Db.Exec("delete from BUS_DEVICE_ATTRIBUTE where DEV_ID in ( " + deviceIds + " )");
			DB.Db.Exec("delete from BUS_DEVICE_SECTION where DEV_ID in ( " + deviceIds + " )");
			DB.Db.Exec("delete from BUS_DEVICE_INSTRUCTION where DEV_ID in ( " + deviceIds + " )");
			DB.Db.Exec("delete from SMODE_DEVICE where DEV_ID in ( " + deviceIds + " )");
			DB.Db.Exec("delete from TP1POWERSUPPLY_DEVICE where DEV_ID in ( " + deviceIds + " )");
			// Deletes one device at a time with a parameter; each element of the list must parse
			// as an int, e.g. "12,15" gives two deletes, for 12 and 15.
			foreach (string deviceId in deviceIds.Split(','))
				DB.Db.Exec("delete from CBUS_DEVICE where DEV_ID = @devId", new SQLiteParameter("@devId", int.Parse(deviceId)));
			// Other bus devices that name one of these as their auxiliary power supply lose that
			// reference before the device rows go.
			DB.Db.Exec("update BUS_DEVICE set BDEV_AUXPOWERSUPPLY = null where BDEV_AUXPOWERSUPPLY in ( " + deviceIds + " )");
			DB.Db.Exec("delete from BUS_DEVICE where DEV_ID in ( " + deviceIds + " )");

			// Removing functions can leave links with no member, so those links are cleaned up
			// here.
			DeleteEmptyLink();
		}

		/// <summary>
		/// Widget parameters are deleted before their groups.
		/// </summary>
		public static void DeleteWidgetGroup(string sList)
		{
			DB.Db.Exec("delete from WIDGET_PARAM where WG_ID in ( " + sList + " )");
			DB.Db.Exec("delete from WIDGET_GROUP where WG_ID in ( " + sList + " )");
		}

		public static void DeletePanelConnector(string sList)
		{
			// Bus function and power connections to the connectors go before the connector rows.
			DB.Db.Exec("delete from BUS_FUNCTION_CONNECTION where PC_ID in ( " + sList + " )");
			DB.Db.Exec("delete from POWER_CONNECTION where PC_ID in ( " + sList + " )");
			DB.Db.Exec("delete from PANEL_CONNECTOR where PC_ID in ( " + sList + " )");
		}

		/// <summary>
		/// Removes widget groups, connections, link memberships, parameters, datapoints and scene
		/// values of the functions, then the functions themselves. It does not call
		/// DeleteEmptyLink; DeleteBusDevice does so after calling it.
		/// </summary>
		public static void DeleteBusFunction(string sList)
		{
			string listWgId;
			using (ForwardRecordset rs = DB.Db.Forward("select WG_ID from WIDGET_GROUP where WG_ITEMTYPE = " + WIDGET_ITEM_BUS_FUNCTION + " and WG_ITEMID in ( " + sList + " )", false))
				listWgId = GetIdsFromRS(rs, "WG_ID");
			if (listWgId != "") DeleteWidgetGroup(listWgId);

			DB.Db.Exec("delete from BUS_FUNCTION_CONNECTION where FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from LINK_MEMBER_FUNCTION where FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from LINK_ELEC_MEMBER_FUNCTION where FN_ID in (" + sList + ")");
			DB.Db.Exec("delete from BUS_FUNCTION_PARAM where FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from BUS_FUNCTION_ATTRIBUTE where FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from BUS_FUNCTION_SECTION where FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from DATAPOINT where FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from BUS_FUNCTION_INSTRUCTION where FN_ID in (" + sList + " )");
			// Filtered by FN_TYPE so scene values of power devices sharing the same ID number are
			// kept.
			DB.Db.Exec("delete from SCENE_VALUE where FN_TYPE = " + SCENE_FUNCTION_BUS + " and FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from BUS_FUNCTION where FN_ID in (" + sList + " )");			
		}

		/// <summary>
		/// Link member tables and POWER_DEVICE_PARAM store the power device ID in their FN_ID
		/// column, which is why they are filtered on FN_ID.
		/// </summary>
		public static void DeletePowerDevice(string sList)
		{
			string listWgId;
			using (ForwardRecordset rs = DB.Db.Forward("select WG_ID from WIDGET_GROUP where WG_ITEMTYPE = " + WIDGET_ITEM_POWER_DEVICE + " and WG_ITEMID in ( " + sList + " )", false))
				listWgId = GetIdsFromRS(rs, "WG_ID");
			if (listWgId != "") DeleteWidgetGroup(listWgId);
			
			DB.Db.Exec("delete from POWER_CONNECTION where DEV_ID in (" + sList + ")");
			DB.Db.Exec("delete from LINK_MEMBER_POWER_DEVICE where FN_ID in (" + sList + ")");
			DB.Db.Exec("delete from LINK_ELEC_MEMBER_POWER_DEVICE where FN_ID in (" + sList + ")");
			DB.Db.Exec("delete from DEVICE_MAP where DEV_TYPE = " + MAP_DEVICE_POWER + " and DEV_ID in (" + sList + ")");
			DB.Db.Exec("delete from POWER_DEVICE_PARAM where FN_ID in (" + sList + ")");
			DB.Db.Exec("delete from SCENE_VALUE where FN_TYPE = " + SCENE_FUNCTION_POWER + " and FN_ID in (" + sList + " )");
			DB.Db.Exec("delete from POWER_DEVICE where DEV_ID in (" + sList + ")");

			DeleteEmptyLink();
		}
        /// <summary>
        /// Only map rows and device rows are removed; schematic devices take no part in widgets,
        /// links or scenes here.
        /// </summary>
        public static void DeleteSchematicDevice(string sList)
        {
            DB.Db.Exec("delete from DEVICE_MAP where DEV_TYPE = " + MAP_DEVICE_SCHEMATIC + " and DEV_ID in ( " + sList + ")");           
            DB.Db.Exec("delete from SCHEMATIC_DEVICE where DEV_ID in (" + sList + ")");
        }

		/// <summary>
		/// Scene values are deleted before scenes, and members and maps before the link rows.
		/// </summary>
		public static void DeleteLink(string sList)
		{
			DB.Db.Exec("delete from LINK_MEMBER_FUNCTION where LINK_ID in ( " + sList + ")");
			DB.Db.Exec("delete from LINK_MEMBER_POWER_DEVICE where LINK_ID in ( " + sList + ")");
			DB.Db.Exec("delete from LINK_MAP where LINK_ID in ( " + sList + ")");
			DB.Db.Exec("delete from SCENE_VALUE where LINK_ID in ( " + sList + ")");
			DB.Db.Exec("delete from SCENE where LINK_ID in ( " + sList + ")");
			DB.Db.Exec("delete from LINK where LINK_ID in ( " + sList + ")");			
		}

		/// <summary>
		/// Members of the electrical links are removed before the LINK_ELEC rows.
		/// </summary>
		public static void DeleteLinkElec(string sList)
		{
			DB.Db.Exec("delete from LINK_ELEC_MEMBER_FUNCTION where LE_ID in ( " + sList + ")");
			DB.Db.Exec("delete from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID in ( " + sList + ")");
			DB.Db.Exec("delete from LINK_ELEC where LE_ID in ( " + sList + ")");
		}

		/// <summary>
		/// A link counts as used only if a member row joins to a bus function or power device that
		/// still exists, so member rows pointing at deleted items do not keep a link alive.
		/// </summary>
		public static void DeleteEmptyLink()
		{
			string s = "select LINK_ID";
			string listLink = "";
			s += " from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M";
			s += " where F.FN_ID = M.FN_ID";
			s += " union ";
			s += " select LINK_ID";
			s += " from POWER_DEVICE F, LINK_MEMBER_POWER_DEVICE M";
			s += " where F.DEV_ID = M.FN_ID";

			string listLinkUsed;
			using (ForwardRecordset rs = DB.Db.Forward(s, false))
				listLinkUsed = GetIdsFromRS(rs, "LINK_ID");

			s = "SELECT LINK_ID";
			s += " FROM LINK";
			// With no used link, the filter is left out and every link is deleted. Example: links
			// 1, 2 and 3 with used list "1,3" delete only link 2.
			if (listLinkUsed != "")
				s += " Where LINK_ID not in (" + listLinkUsed + ")";
			using (ForwardRecordset rs = DB.Db.Forward(s, false))
				listLink = GetIdsFromRS(rs, "LINK_ID");

			if (listLink != "")
				DeleteLink(listLink);
		}

		/// <summary>
		/// Reads the recordset to its end, so it is consumed afterwards. Rows 4, 7 and 9 give
		/// "4,7,9"; no rows give an empty string.
		/// </summary>
		private static string GetIdsFromRS(Recordset rs, string idField)
		{
			string ids = "";
			while (!rs.EOF)
			{
				ids += rs.Int(idField) + ",";
				rs.MoveNext();
			}
			return ids.TrimEnd(new [] { ','});
		}
	
    }
}
