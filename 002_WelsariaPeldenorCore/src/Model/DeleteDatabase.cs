using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Classe chargé de supprimer les éléments de la base de données (respectant les références)
    /// </summary>
    static class DeleteDatabase
    {
        /// <summary>
        /// Permet de supprimer un installation
        /// </summary>
        /// <param name="sListInstall">Liste des identifiant à supprimer</param>
        public static void DeleteInstallation(string sListInstall)
        {
            // Construction des domaines à supprimer
            List<int> lstDomain = new List<int>();
            // sListInstall is a comma-separated list of installation IDs spliced into every IN
            // clause below, so it must hold at least one ID. Only root domains (with no upper
            // domain) are collected, because DeleteDomain removes each sub-domain itself.
            using (ForwardRecordset rs = DB.Db.Forward("select DOM_ID from DOMAINS where DOM_ID_UPPER is null and INST_ID in (" + sListInstall + ")"))
            {
                // All IDs are gathered and the reader is disposed before any domain is deleted.
                while (!rs.EOF)
                {
                    lstDomain.Add(rs.Int("DOM_ID"));
                    rs.MoveNext();
                }
            }

            // On suppression les domaines
            foreach (int domId in lstDomain)
            {
                // Domains are deleted first, then the installation-wide links, the lines and the
                // installation row.
                DeleteDomain(domId);
            }

            // Suppression des liens globaux
            using (ForwardRecordset rs = DB.Db.Forward("select LINK_ID from LINK where INST_ID in (" + sListInstall + ")"))
            {
                // GetIdsFromRS returns an empty string when no row matches, and an empty IN list
                // must not reach DeleteLink.
                string sListLink = GetIdsFromRS(rs, "LINK_ID");
                if (sListLink != "")
                    DeleteLink(sListLink);
            }

            // Suppressino des lignes
            DB.Db.Exec("delete from LINE where INST_ID in (" + sListInstall + ")");

            // Supression l'installation
            DB.Db.Exec("delete from INSTALLATION where INST_ID in (" + sListInstall + ")");
        }

        /// <summary>
        /// Supression d'un domaines (attention récursif)
        /// </summary>
        /// <param name="domainId">ID du domaine</param>
        public static void DeleteDomain(int domainId)
        {
            // Récupération des sous domaines
            using (ForwardRecordset rs = DB.Db.Forward("select DOM_ID from DOMAINS where DOM_ID_UPPER = " + domainId))
            {
                // Sub-domains are deleted depth first, so every child is gone before its parent's
                // DOMAINS row is removed.
                while (!rs.EOF)
                {
                    DeleteDomain(rs.Int("DOM_ID"));
                    rs.MoveNext();
                }
            }

            // Supression des des rattachements des équipements et de leur contenu
            DeleteDomainDevice(domainId, "BUS_DEVICE", DeleteBusDevice);
            // The bus, power and schematic devices of this domain are removed before its
            // connectors and links are handled.
            DeleteDomainDevice(domainId, "POWER_DEVICE", DeletePowerDevice);
            DeleteDomainDevice(domainId, "SCHEMATIC_DEVICE", DeleteSchematicDevice);

            // Supression des connecteurs contenus dans le domaine
            string sListPanelConnector;
            // Connectors of the domain are deleted with their bus-function and power connections
            // before the domain row.
            using (ForwardRecordset rs = DB.Db.Forward("select PC_ID from PANEL_CONNECTOR where DOM_ID = " + domainId))
                sListPanelConnector = GetIdsFromRS(rs, "PC_ID");

            if (sListPanelConnector != "")
                DeletePanelConnector(sListPanelConnector);

            // Mise a jour des equipement pointant sur l'armoire
            DB.Db.Exec("update POWER_DEVICE set PDEV_PANEL = null where PDEV_PANEL = " + domainId);

            // Rattache les liens du domaine au domaine de l'un de leurs membres
            using (DynaRecordset rs = DB.Db.Update("select * from LINK where DOM_ID = " + domainId))
            {
                // This runs after the domain's devices were deleted, so the member lookup only
                // finds domains of devices that still exist. Each remaining link is moved to one
                // of those domains instead of being deleted.
                while (!rs.EOF)
                {
                    using (ForwardRecordset rsMember = DB.Db.Forward(
                            "select D.DOM_ID from BUS_DEVICE D, BUS_FUNCTION F, LINK_MEMBER_FUNCTION M where D.DEV_ID = F.DEV_ID and F.FN_ID = M.FN_ID and M.LINK_ID = " + rs.Int("LINK_ID") + " " +
                            "union " +
                            "select D.DOM_ID from POWER_DEVICE D, LINK_MEMBER_POWER_DEVICE M where D.DEV_ID = M.FN_ID and M.LINK_ID = " + rs.Int("LINK_ID"), true))
                        if (!rsMember.EOF)
                            rs["DOM_ID"] = rsMember.Int("DOM_ID");
                    // The reassigned DOM_ID is written back before moving to the next link.
                    rs.Update();
                    rs.MoveNext();
                }
            }

            // Supression du domaine
            DB.Db.Exec("delete from DOMAINS where DOM_ID = " + domainId);
        }

        /// <summary>
        /// Suppression des matériels rattaché à un domaine
        /// </summary>
        /// <param name="domainId">ID du domaine</param>
        /// <param name="table">Nom de la table contenant les device rattacher au domaine</param>
        /// <param name="deleteFunction">Liste des id à supprimer</param>
        private static void DeleteDomainDevice(int domainId, string table, Action<string> deleteFunction)
        {
            // table must have DEV_ID and DOM_ID columns, and its name is spliced into the SQL as
            // given.
            string sListDid;
            using (ForwardRecordset rs = DB.Db.Forward("select DEV_ID from " + table + " where DOM_ID = " + domainId))
                sListDid = GetIdsFromRS(rs, "DEV_ID");

            // deleteFunction is only called with a non-empty ID list.
            if (sListDid != "")
                deleteFunction(sListDid);
        }

        /// <summary>
        /// Suprime une ligne (et les periphériques lier)
        /// </summary>
        /// <param name="lineId">ID de la ligne</param>
        public static void DeleteLine(int lineId)
        {
            // Supression des matériels rattaché à la ligne
            string sListDid;
            // union merges the device IDs of both kinds on this line without duplicates. Both
            // kinds are removed as bus devices, which also deletes their SMODE_DEVICE and
            // TP1POWERSUPPLY_DEVICE rows.
            using (ForwardRecordset rs = DB.Db.Forward(
                    "select DEV_ID from SMODE_DEVICE where LINE_ID = " + lineId + " " +
                    "union " +
                    "select DEV_ID from TP1POWERSUPPLY_DEVICE where LINE_ID = " + lineId))
                sListDid = GetIdsFromRS(rs, "DEV_ID");

            if (sListDid != "")
                DeleteBusDevice(sListDid);

            // Supression de la ligne
            DB.Db.Exec("delete from LINE where LINE_ID = " + lineId);
        }

        /// <summary>
        /// Supprime un réseau C-Bus
        /// </summary>
        /// <param name="networkId">ID du réseaux</param>
        public static void DeleteCBusNetwork(int networkId)
        {
            // Suppresion de tous les points du réseau
            string sListDid;
            // Every point of the network goes through DeleteBusDevice before the CBUS_NETWORK row
            // is deleted.
            using (ForwardRecordset rs = DB.Db.Forward(
                    "select DEV_ID from CBUS_DEVICE where CNET_ID = " + networkId))
                sListDid = GetIdsFromRS(rs, "DEV_ID");

            if (sListDid != "")
                DeleteBusDevice(sListDid);

            // Supresion du réseau
            DB.Db.Exec("delete from CBUS_NETWORK where CNET_ID = " + networkId);
        }

        /// <summary>
        /// Supression des Bus Device sélectionner
        /// </summary>
        /// <param name="deviceIds">Liste des Bus Device à supprimer</param>
        public static void DeleteBusDevice(string deviceIds)
        {
            // An empty list would produce an empty IN clause. Returning early also skips the
            // empty-link sweep at the end.
            if (deviceIds == "")
                return;

            // Récupération des fonctions de bus
            string sListFid;
            // Functions are deleted first because their widgets, connections, link memberships and
            // scene values are keyed by FN_ID, not by device ID.
            using (ForwardRecordset rs =
                DB.Db.Forward("select distinct FN_ID from BUS_FUNCTION where DEV_ID in (" + deviceIds + ")"))
                sListFid = GetIdsFromRS(rs, "FN_ID");

            // Supression des fonctions de bus
            if (sListFid != "")
                DeleteBusFunction(sListFid);

            // Suppression des groupes de widgets
            string sWidgetList;
            // WG_ITEMID is shared between item kinds, so the item type filter keeps widgets of
            // functions or power devices that have the same numeric ID.
            using (ForwardRecordset rs = DB.Db.Forward("select WG_ID from WIDGET_GROUP where WG_ITEMTYPE = " + (int)WidgetGroupItemType.BusDevice + " and WG_ITEMID in ( " + deviceIds + " )"))
                sWidgetList = GetIdsFromRS(rs, "WG_ID");

            if (sWidgetList != "")
                DeleteWidgetGroup(sWidgetList);

            // Supression des adresses de Groupe
            DB.Db.Exec("delete from GROUP_ADDRESS where DEV_ID in ( " + deviceIds + " )");
            // Supression des associateur mode/device
            DB.Db.Exec("delete from DEVICE_MAP where DEV_TYPE = " + (int)DeviceType.Bus + " and DEV_ID in ( " + deviceIds + ")");
            // Supression des parametres
            DB.Db.Exec("delete from BUS_DEVICE_PARAM where DEV_ID in ( " + deviceIds + " )");
            // Suppression des attributs
            DB.Db.Exec("delete from BUS_DEVICE_ATTRIBUTE where DEV_ID in ( " + deviceIds + " )");
            // Suppression des sections
            DB.Db.Exec("delete from BUS_DEVICE_SECTION where DEV_ID in ( " + deviceIds + " )");
            // Suppression des instructions
            DB.Db.Exec("delete from BUS_DEVICE_INSTRUCTION where DEV_ID in ( " + deviceIds + " )");

            // Supression des specialisations
            DB.Db.Exec("delete from SMODE_DEVICE where DEV_ID in ( " + deviceIds + " )");
            // Each specialization table is cleared before the BUS_DEVICE row it extends.
            DB.Db.Exec("delete from ZIGBEE_DEVICE where DEV_ID in ( " + deviceIds + " )");
            DB.Db.Exec("delete from TP1POWERSUPPLY_DEVICE where DEV_ID in ( " + deviceIds + " )");
            DB.Db.Exec("delete from MODBUS_DEVICE where DEV_ID in ( " + deviceIds + " )");
            DB.Db.Exec("delete from EXTENSION_DEVICE where DEV_ID in ( " + deviceIds + " )");
            foreach (string deviceId in deviceIds.Split(','))
                DB.Db.Exec("delete from CBUS_DEVICE where DEV_ID = @devId", new SQLiteParameter("@devId", int.Parse(deviceId)));

            // Remise à zéro des référence d'alimenation
            DB.Db.Exec("update BUS_DEVICE set BDEV_AUXPOWERSUPPLY = null where BDEV_AUXPOWERSUPPLY in ( " + deviceIds + " )");

            // Supression de l'appareil
            DB.Db.Exec("delete from BUS_DEVICE where DEV_ID in ( " + deviceIds + " )");

            // Supression des lien vide
            DeleteEmptyLink();
        }

        /// <summary>
        /// Suppression des groupe de widgets
        /// </summary>
        /// <param name="sList">Liste des identifiant à supprimer</param>
        public static void DeleteWidgetGroup(string sList)
        {
            // Supression des parametres
            DB.Db.Exec("delete from WIDGET_PARAM where WG_ID in ( " + sList + " )");
            // Suppression du group
            DB.Db.Exec("delete from WIDGET_GROUP where WG_ID in ( " + sList + " )");
        }

        /// <summary>
        /// Suppression des connecteur
        /// </summary>
        /// <param name="sList">Liste des identifiant à supprimer</param>
        public static void DeletePanelConnector(string sList)
        {
            // Suppression de toutes les connextions
            DB.Db.Exec("delete from BUS_FUNCTION_CONNECTION where PC_ID in ( " + sList + " )");
            // Connections of both bus functions and power devices are removed before the connector
            // they point to.
            DB.Db.Exec("delete from POWER_CONNECTION where PC_ID in ( " + sList + " )");

            // Suppresion du connecteur
            DB.Db.Exec("delete from PANEL_CONNECTOR where PC_ID in ( " + sList + " )");
        }

        /// <summary>
        /// Suppression des fonctions de bus
        /// </summary>
        /// <param name="sList">Liste des identifiant à supprimer</param>
        public static void DeleteBusFunction(string sList)
        {
            string sWidgetIds;
            // Only widget groups of the BusFunction item type match, since other item kinds reuse
            // the same IDs.
            using (ForwardRecordset rs = DB.Db.Forward("select WG_ID from WIDGET_GROUP where WG_ITEMTYPE = " + (int)WidgetGroupItemType.BusFunction + " and WG_ITEMID in ( " + sList + " )"))
                sWidgetIds = GetIdsFromRS(rs, "WG_ID");

            if (sWidgetIds != "")
                DeleteWidgetGroup(sWidgetIds);

            // Supression des connexion
            DB.Db.Exec("delete from BUS_FUNCTION_CONNECTION where FN_ID in (" + sList + " )");

            // Suppression des lien
            DB.Db.Exec("delete from LINK_MEMBER_FUNCTION where FN_ID in (" + sList + " )");
            // Both ordinary and electrical memberships are dropped. When called from
            // DeleteBusDevice, ordinary links left with no member are then removed by
            // DeleteEmptyLink.
            DB.Db.Exec("delete from LINK_ELEC_MEMBER_FUNCTION where FN_ID in (" + sList + ")");

            // Supression des parametres
            DB.Db.Exec("delete from BUS_FUNCTION_PARAM where FN_ID in (" + sList + " )");
            // Supression des attributs
            DB.Db.Exec("delete from BUS_FUNCTION_ATTRIBUTE where FN_ID in (" + sList + " )");
            // Supression des sections
            DB.Db.Exec("delete from BUS_FUNCTION_SECTION where FN_ID in (" + sList + " )");
            // Supression des instruction
            DB.Db.Exec("delete from DATAPOINT where FN_ID in (" + sList + " )");
            // DATAPOINT rows are removed together with the instructions, before the BUS_FUNCTION
            // row.
            DB.Db.Exec("delete from BUS_FUNCTION_INSTRUCTION where FN_ID in (" + sList + " )");

            // Supression des valeurs des scéne
            DB.Db.Exec("delete from SCENE_VALUE where FN_TYPE = " + (int)FunctionType.Bus + " and FN_ID in (" + sList + " )");

            // Supression de la fonction
            DB.Db.Exec("delete from BUS_FUNCTION where FN_ID in (" + sList + " )");
        }

        /// <summary>
        /// Supresion des peripherique d'alimentation
        /// </summary>
        /// <param name="sList">Liste des pheripherique à supprimer</param>
        public static void DeletePowerDevice(string sList)
        {
            // Récupératoin des ID de widgets à supprimer
            string sWidgetIds;
            // Power device widgets use the EleDevice item type.
            using (ForwardRecordset rs = DB.Db.Forward("select WG_ID from WIDGET_GROUP where WG_ITEMTYPE = " + (int)WidgetGroupItemType.PowerDevice + " and WG_ITEMID in ( " + sList + " )"))
                sWidgetIds = GetIdsFromRS(rs, "WG_ID");

            if (sWidgetIds != "")
                DeleteWidgetGroup(sWidgetIds);

            // Suppression des connexion
            DB.Db.Exec("delete from POWER_CONNECTION where DEV_ID in (" + sList + ")");

            // Suppression des lien
            DB.Db.Exec("delete from LINK_MEMBER_POWER_DEVICE where FN_ID in (" + sList + ")");
            // In the power-device member tables, the FN_ID column holds the device ID, as the join
            // in DeleteDomain shows.
            DB.Db.Exec("delete from LINK_ELEC_MEMBER_POWER_DEVICE where FN_ID in (" + sList + ")");

            // Supression des associateu mode/device
            DB.Db.Exec("delete from DEVICE_MAP where DEV_TYPE = " + (int)DeviceType.Power + " and DEV_ID in (" + sList + ")");

            // Suppression des paramètres
            DB.Db.Exec("delete from POWER_DEVICE_PARAM where FN_ID in (" + sList + ")");

            // Suppression des valeur dans les scénes
            DB.Db.Exec("delete from SCENE_VALUE where FN_TYPE = " + (int)FunctionType.Power + " and FN_ID in (" + sList + " )");

            // Suppression du périf
            DB.Db.Exec("delete from POWER_DEVICE where DEV_ID in (" + sList + ")");

            // Supression des lien vide
            DeleteEmptyLink();
        }

        /// <summary>
        /// Suppression des peripherique schématique
        /// </summary>
        /// <param name="sList">Liste des pheripherique à supprimer</param>
        public static void DeleteSchematicDevice(string sList)
        {
            // Supression des associateur mode/device
            DB.Db.Exec("delete from DEVICE_MAP where DEV_TYPE = " + (int)DeviceType.Schematic + " and DEV_ID in ( " + sList + ")");

            // The DEVICE_MAP rows typed Schematic are removed first. No other dependent rows of
            // schematic devices are removed here.
            DB.Db.Exec("delete from SCHEMATIC_DEVICE where DEV_ID in (" + sList + ")");
        }

        /// <summary>
        /// Suppression des elements d'un ou plusieurs liens
        /// </summary>
        /// <param name="sList">Liste des lien a supprimer</param>
        public static void DeleteLink(string sList)
        {
            // Supression des membres des liens
            DB.Db.Exec("delete from LINK_MEMBER_FUNCTION where LINK_ID in ( " + sList + ")");
            // Members, mode mappings and scene values are deleted before the LINK rows they
            // reference.
            DB.Db.Exec("delete from LINK_MEMBER_POWER_DEVICE where LINK_ID in ( " + sList + ")");

            // Supression des associatoin mode/lien
            DB.Db.Exec("delete from LINK_MAP where LINK_ID in ( " + sList + ")");

            // Supression des valeur des sénes
            DB.Db.Exec("delete from SCENE_VALUE where LINK_ID in ( " + sList + ")");
            // Scene values go before scenes, and both are keyed by LINK_ID.
            DB.Db.Exec("delete from SCENE where LINK_ID in ( " + sList + ")");

            // Supression des liens
            DB.Db.Exec("delete from LINK where LINK_ID in ( " + sList + ")");
        }

        /// <summary>
        /// Suppression des liens electrique et geographique
        /// </summary>
        /// <param name="sList">Liste des lien a supprimer</param>
        public static void DeleteLinkElec(string sList)
        {
            // Supression des appartenance
            DB.Db.Exec("delete from LINK_ELEC_MEMBER_FUNCTION where LE_ID in ( " + sList + ")");
            // Supression des appartenance
            DB.Db.Exec("delete from LINK_ELEC_MEMBER_POWER_DEVICE where LE_ID in ( " + sList + ")");
            // Suppression des liens en sois
            DB.Db.Exec("delete from LINK_ELEC where LE_ID in ( " + sList + ")");
        }

        /// <summary>
        /// Suppression des liens vides
        /// </summary>
        public static void DeleteEmptyLink()
        {
            // Récupération des liens à conserver
            string sSql = "select LINK_ID";
            // This collects the links that still have at least one member whose function or power
            // device row exists. Memberships that point to missing rows do not count.
            string sListLink = "";
            sSql += " from BUS_FUNCTION F, LINK_MEMBER_FUNCTION M";
            sSql += " where F.FN_ID = M.FN_ID";
            sSql += " union ";
            sSql += " select LINK_ID";
            sSql += " from POWER_DEVICE F, LINK_MEMBER_POWER_DEVICE M";
            sSql += " where F.DEV_ID = M.FN_ID";

            using (ForwardRecordset rs = DB.Db.Forward(sSql))
                sListLink = GetIdsFromRS(rs, "LINK_ID");

            // Suppression des liens vides
            sSql = "SELECT LINK_ID";
            // App links are never swept here, even when they have no member.
            sSql += " FROM LINK where LINK_TYPE != " + (int)LinkType.App;
            // When no link is kept at all, the NOT IN clause is left out and every non-App link
            // counts as empty.
            if (!String.IsNullOrWhiteSpace(sListLink))
                sSql += " and LINK_ID not in (" + sListLink + ")";

            string sEmptyList;
            using (ForwardRecordset rs = DB.Db.Forward(sSql))
                sEmptyList = GetIdsFromRS(rs, "LINK_ID");

            // Nothing is deleted when every non-App link still has a member.
            if (!String.IsNullOrWhiteSpace(sEmptyList))
                DeleteLink(sEmptyList);
        }

        /// <summary>
        /// Récuperes les identifiants dans le Recordeset
        /// </summary>
        /// <param name="rs">Recordset</param>
        /// <param name="idField">Champs ID</param>
        /// <returns>Liste des identifiant</returns>
        private static string GetIdsFromRS(Recordset rs, string idField)
        {
            // This reads the recordset to its end and joins the IDs with commas. For example, rows
            // 3, 7 and 12 give "3,7,12", and no rows give an empty string.
            string sRes = "";
            while (!rs.EOF)
            {
                sRes += rs.Int(idField) + ",";
                rs.MoveNext();
            }

            // Removes the trailing comma left after the last ID.
            return sRes.TrimEnd(',');
        }
    }
}
