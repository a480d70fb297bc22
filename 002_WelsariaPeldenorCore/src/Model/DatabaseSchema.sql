-- Base schema of an installation file, at version 3: DatabaseFactory.UpdateDatabase brings it to
-- the current version. Columns and tables that its steps add (SN_DESC..., DOM_IMAGE_OPACITY...,
-- CBUS_NETWORK, CBUS_DEVICE, EXTENSION_DEVICE, ZIGBEE_DEVICE, DEV_METADATA...) are left to them.
-- Flags are int 0/1 and enums int; ids read back through last_insert_rowid are integer primary keys.
create table VERSION (VERSION int not null);
insert into VERSION (VERSION) values (3);

create table INSTALLATION (INST_ID integer primary key, INST_GUID text null, INST_CUSTOMER text null, INST_ADDRESS text null, INST_CONTRACT text null, INST_TOSAVE int null, INST_COMPANY text null, INST_CONTACT text null, INST_LOGO_NAME text null, INST_COMPANY_ADRESS text null, INST_TEL text null, INST_GSM text null, INST_MAIL text null);
-- A file holds one installation: InstallationDesigner.GetInstallation reads its row.
insert into INSTALLATION (INST_ID) values (1);
create table BLOB (INST_ID int not null, BLOB_ID text not null, BLOB_DATA blob null, primary key (INST_ID, BLOB_ID));
create table DOMAINS (DOM_ID integer primary key, INST_ID int not null, DOM_ID_UPPER int null, DOM_NAME text null, DOM_TYPE int not null default 0, DOM_ORDER int not null default 0, DOM_SUBTYPE text null, DOM_SHAPE text null, DOM_DESCRIPTION text null, DOM_IMAGE blob null);
create table LINE (LINE_ID integer primary key, INST_ID int not null, LINE_NAME text null, LINE_ADDRESS int not null default 0);

create table BUS_DEVICE (DEV_ID integer primary key, INST_ID int not null, DOM_ID int not null, DEV_NAME text null, DEVD_ID text not null, DEVD_TYPE int not null default 0, DEVD_REF text null, DEVD_REV int not null default 0, PRE_ID text null, BDEV_BUS_STATE int not null default 0, BDEV_COMM_STATE int not null default 0, BDEV_AUXPOWERSUPPLY int null);
create table BUS_DEVICE_PARAM (PRM_ID integer primary key, DEV_ID int not null, PRMD_ID text not null, PRM_VALUE text null, PRM_ACTIVE int not null default 0);
create table BUS_DEVICE_ATTRIBUTE (ATTR_ID integer primary key, DEV_ID int not null, ATTRD_ID text not null, ATTR_VALUE text null, ATTR_ACTIVE int not null default 0);
create table BUS_DEVICE_SECTION (DEV_ID int not null, SECT_ID text not null, primary key (DEV_ID, SECT_ID));
create table BUS_DEVICE_INSTRUCTION (DEV_ID int not null, INSTR_ID text not null, primary key (DEV_ID, INSTR_ID));
create table SMODE_DEVICE (DEV_ID integer not null primary key, LINE_ID int not null, SDEV_SEGMENT int not null default 0, SDEV_IA int null, SDEV_SN text null);
create table TP1POWERSUPPLY_DEVICE (DEV_ID integer not null primary key, LINE_ID int not null, SDEV_SEGMENT int not null default 0);
create table MODBUS_DEVICE (DEV_ID integer not null primary key, MBDEV_ADDRESS int null);
create table CBUSPOWERSUPPLY_DEVICE (DEV_ID integer not null primary key, CNET_ID int not null);
create table SCHEMATIC_DEVICE (DEV_ID integer primary key, DOM_ID int not null);

create table BUS_FUNCTION (FN_ID integer primary key, DEV_ID int not null, FN_DEVID text not null, FND_REV int not null default 0, FN_NAME text null, FN_STATE int not null default 0, FN_DIRECTION int not null default 0, FN_INVARIANCE int not null default 0, FN_PRESET text null, FN_CONNECTOR text null, FN_ORDER int not null default 0, FN_VISIBLE int not null default 0, FN_ACTIVE int not null default 0);
create table BUS_FUNCTION_PARAM (PRM_ID integer primary key, FN_ID int not null, PRMD_ID text not null, PRM_VALUE text null, PRM_ACTIVE int not null default 0);
create table BUS_FUNCTION_ATTRIBUTE (ATTR_ID integer primary key, FN_ID int not null, ATTRD_ID text not null, ATTR_VALUE text null, ATTR_ACTIVE int not null default 0);
create table BUS_FUNCTION_SECTION (FN_ID int not null, SECT_ID text not null, primary key (FN_ID, SECT_ID));
create table BUS_FUNCTION_INSTRUCTION (FN_ID int not null, INSTR_ID text not null, primary key (FN_ID, INSTR_ID));
create table DATAPOINT (FN_ID int not null, DP_ID text not null, primary key (FN_ID, DP_ID));

-- A power device is its own function: its DEV_ID is the FN_ID of the power tables and links.
create table POWER_DEVICE (DEV_ID integer primary key, INST_ID int not null, DOM_ID int not null, DEV_NAME text null, DEVD_ID text not null, FN_NAME text null, FN_STATE int not null default 0, FN_DIRECTION int not null default 0, FN_INVARIANCE int not null default 0, FN_PRESET text null, FN_CONNECTOR text null, FND_REV int not null default 0, PDEV_PANEL int null, PDEV_LINKED_TO_POWER int not null default 0, PDEV_COMMENTS text null, PDEV_CABLING_STATE int not null default 0, PDEV_POWER real null);
create table POWER_DEVICE_PARAM (PRM_ID integer primary key, FN_ID int not null, PRMD_ID text not null, PRM_VALUE text null, PRM_ACTIVE int not null default 0);
create table POWER_DEVICE_ATTRIBUTE (ATTR_ID integer primary key, FN_ID int not null, ATTRD_ID text not null, ATTR_VALUE text null, ATTR_ACTIVE int not null default 0);
create table POWER_DEVICE_DATAPOINT (FN_ID int not null, DP_ID text not null, primary key (FN_ID, DP_ID));

create table PANEL_CONNECTOR (PC_ID integer primary key, DOM_ID int not null, PC_NAME text null);
create table BUS_FUNCTION_CONNECTION (PC_ID int not null, FN_ID int not null, primary key (PC_ID, FN_ID));
create table POWER_CONNECTION (PC_ID int not null, DEV_ID int not null, primary key (PC_ID, DEV_ID));
create table DEVICE_MAP (DEV_ID int not null, DEV_TYPE int not null, DOM_ID int not null, MAP_LEFT real not null default 0, MAP_TOP real not null default 0, primary key (DEV_ID, DEV_TYPE, DOM_ID));

create table LINK (LINK_ID integer primary key, INST_ID int not null, DOM_ID int not null default 0, LINK_NAME text null, LINK_TYPE int not null default 0);
create table LINK_MEMBER_FUNCTION (LINK_ID int not null, FN_ID int not null, LINKM_DIRECTION int not null default 0, LINKM_SUBUNIT text null, primary key (LINK_ID, FN_ID));
create table LINK_MEMBER_POWER_DEVICE (LINK_ID int not null, FN_ID int not null, LINKM_DIRECTION int not null default 0, LINKM_SUBUNIT text null, primary key (LINK_ID, FN_ID));
create table LINK_MAP (LINK_ID int not null, DOM_ID int not null, MAP_LEFT real not null default 0, MAP_TOP real not null default 0, MAP_COLOR int not null default 0, MAP_VISIBLE int not null default 0, primary key (LINK_ID, DOM_ID));
create table LINK_ELEC (LE_ID integer primary key);
create table LINK_ELEC_MEMBER_FUNCTION (LE_ID int not null, FN_ID int not null, primary key (LE_ID, FN_ID));
create table LINK_ELEC_MEMBER_POWER_DEVICE (LE_ID int not null, FN_ID int not null, primary key (LE_ID, FN_ID));
-- Supervision addresses carry link ids from 100000 up that name no LINK row.
create table GROUP_ADDRESS (DEV_ID int not null, FN_ID int not null, DP_ID text not null, LINK_ID int not null, GA_ADDRESS int not null, GA_CONFIGURED int not null default 0, GA_REMOVABLE int not null default 0, GA_FORCED int not null default 0, GA_SUPERVISION int not null default 0, primary key (FN_ID, DP_ID, LINK_ID, GA_ADDRESS));
create table ACTION_LOG (LOG_ID integer primary key, LOG_ACTION int not null, LINK_ID int not null, LOG_DELETE int not null default 0);

create table SCENE (LINK_ID integer not null primary key, SN_TYPE int not null default 0, SN_NUMBER int not null default 0, SN_CONFIG text null);
create table SCENE_VALUE (LINK_ID int not null, FN_ID int not null, FN_TYPE int not null, SV_INDEX int not null, SV_FNBUS_ID int not null default 0, SV_SLOT int not null default 0, SV_VALUE text null, primary key (LINK_ID, FN_ID, FN_TYPE, SV_INDEX));

create table WIDGET_GROUP (WG_ID integer primary key, WG_ITEMTYPE int not null, WG_ITEMID int not null, WG_SVTYPE int not null default 0, WG_GROUP text null, WG_TYPE text null, WG_NAME text null, WG_ACTIVE int not null default 0);
create table WIDGET_PARAM (PRM_ID integer primary key, WG_ID int not null, WG_TYPE text not null, PRMD_ID text not null, PRM_VALUE text null);
