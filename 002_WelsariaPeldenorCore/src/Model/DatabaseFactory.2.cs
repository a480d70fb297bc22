/*
 * Opens the application database and upgrades its schema step by step, using the number stored in
 * the VERSION table to decide which step comes next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Welsaria.Peldenor.Core.Model {
    public static class DatabaseFactory {
        private static NLog.Logger LOG = NLog.LogManager.GetCurrentClassLogger();

        public static void OpenCurrentDatabase(string path) {
            // The schema is upgraded right after connecting so that later queries see every column
            // the model expects.
            DB.Db.SetConnection(path, "<database-password>");
            UpdateDatabase();
        }

        public static void CloseCurrentDatabase() {
            DB.Db.Close();
        }

        private static void UpdateDatabase() {
            int version = DB.Db.IntScalar("select VERSION from VERSION", 0);
            int newVersion = version;
            // Each pass runs one upgrade step and its VERSION update in a single transaction;
            // starting at 7, passes go to 8, 9, 10 and 11, and a final pass that returns 11
            // unchanged ends the loop. A failure rolls back only that step and rethrows.
            do {
                version = newVersion;
                DB.Db.BeginTrans();
                try {
                    newVersion = UpdateVersion(DB.Db, version);
                    if(version != newVersion) {
                        LOG.Info("Upgrading database from version {0} to {1}", version, newVersion);
                        DB.Db.Exec("update VERSION set VERSION = " + newVersion);
                    }
                    DB.Db.CommitTrans();
                } catch(Exception) {
                    DB.Db.RollbackTrans();
                    throw;
                }
            } while(version != newVersion);
        }

        /// <summary>
        /// Each call applies only the first missing step; any version below 4 jumps straight to 4,
        /// and 11 or above is returned unchanged.
        /// </summary>
        private static int UpdateVersion(DB db, int version) {
            if(version < 4) {
                db.Exec("alter table SCENE add column SN_DESC text null");
                db.Exec("alter table SCENE add column SN_TEMPLATE text null");
                db.Exec("alter table SCENE add column SN_CATEGORIES text null");
                return 4;
            } else if(version < 5) {
                db.Exec("alter table DOMAINS add column DOM_IMAGE_OPACITY real default 10");
                return 5;
            } else if(version < 6) {
                db.Exec("alter table DOMAINS add column DOM_ZOOM real default 1");
                return 6;
            } else if(version < 7) {
                db.Exec("alter table BUS_DEVICE add column DEVD_CATALOG text null");
                return 7;
            } else if(version < 8) {
                db.Exec("alter table DOMAINS add column DOM_HOFFSET real default 0");
                db.Exec("alter table DOMAINS add column DOM_VOFFSET real default 0");
                return 8;
            } else if(version < 9) {
                db.Exec("alter table GROUP_ADDRESS add column GA_NAME text null");
                return 9;
            } else if(version < 10) {
                db.Exec("alter table LINE add column LINE_MAIN_MEDIUM_TYPE int not null default 1");
                return 10;
            } else if(version < 11) {
                db.Exec("create table CBUS_NETWORK (CNET_ID integer not null primary key, INST_ID int not null, CNET_ADDRESS int not null, CNET_NAME text null)");
                db.Exec("create table CBUS_DEVICE (DEV_ID integer not null primary key, CNET_ID int not null, CDEV_ADDRESS int null, CDEV_SN text null)");
                return 11;
            }
            return version;
        }

        //from http://stackoverflow.com/questions/8442147/how-to-delete-or-add-column-in-sqlite
        private static void DropColumn(DB db, string table, IDictionary<string, string> remaingColumnSpecs) {
            // Rebuilds the table with the kept columns: the dictionary maps column name to type
            // specification, and both the definition and the copy list enumerate it in the same
            // order.
            string backup = table + "_backup";
            string columnsSpecs = string.Join(",", remaingColumnSpecs.Select(kvp => kvp.Key + " " + kvp.Value));
            string columns = string.Join(",", remaingColumnSpecs.Keys);

            // SQLite ignores changes to foreign_keys inside a transaction, so enforcement is
            // switched off before BeginTrans and switched back on in finally even when the rebuild
            // fails.
            db.Exec("PRAGMA foreign_keys = OFF");
            try {
                db.BeginTrans();
                db.Exec("CREATE TABLE " + backup + " (" + columnsSpecs + ")");
                db.Exec("INSERT INTO " + backup + " SELECT " + columns + " FROM " + table);
                db.Exec("DROP TABLE " + table);
                db.Exec("ALTER TABLE " + backup + " RENAME TO " + table);
                db.Exec("PRAGMA foreign_key_check");
                db.CommitTrans();
            } catch(Exception) {
                db.RollbackTrans();
                throw;
            } finally {
                db.Exec("PRAGMA foreign_keys = ON");
            }
        }
    }
}
