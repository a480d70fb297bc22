/*
 * Opens, creates and closes the SQLite installation file behind DB.Db and migrates its schema.
 * Opening a file always runs the upgrade loop. The loop reads the stored VERSION, applies one
 * migration step at a time, and records the new number after each step. CreateDatabase only lays
 * down the embedded base schema, so a new file still needs OpenCurrentDatabase to be brought up to
 * date.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
  public static class DatabaseFactory
  {
    private static Logger LOG = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Connects the shared DB.Db first, because UpdateDatabase runs its queries on that connection.
    /// </summary>
    public static void OpenCurrentDatabase(string path)
    {
      DB.Db.SetConnection(path, "DB_PASSWORD_PLACEHOLDER");
      UpdateDatabase();
    }

    /// <summary>
    /// Creates a new installation file holding the base schema (DatabaseSchema.sql, version 3)
    /// and its one installation; OpenCurrentDatabase then brings it to the newest version. An
    /// existing file at the path is replaced.
    /// </summary>
    public static void CreateDatabase(string path)
    {
      // CreateFile produces an empty file, replacing any file already there. The schema is then
      // run from the embedded resource as one command on a separate connection that closes when
      // disposed.
      SQLiteConnection.CreateFile(path);
      string schema;
      using (var reader = new StreamReader(typeof(DatabaseFactory).Assembly.GetManifestResourceStream("Welsaria.Peldenor.Core.Model.DatabaseSchema.sql")))
      {
        schema = reader.ReadToEnd();
      }
      using (var conn = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString))
      {
        conn.Open();
        using (var cmd = new SQLiteCommand(schema, conn))
        {
          cmd.ExecuteNonQuery();
        }
      }
    }

    public static void CloseCurrentDatabase()
    {
      DB.Db.Close();
    }

    /// <summary>
    /// Each pass applies at most one step in its own transaction, and the VERSION row is updated in
    /// that same transaction. A failing step rolls back and leaves the stored version unchanged. A
    /// file at version 3 takes twelve passes to reach 15, then a thirteenth pass returns 15
    /// unchanged and ends the loop.
    /// </summary>
    private static void UpdateDatabase()
    {
      // A missing VERSION value reads as 0, which makes the first step apply.
      var prev = DB.Db.IntScalar("select VERSION from VERSION", 0);
      var current = prev;

      do
      {
        prev = current;
        DB.Db.BeginTrans();
        try
        {
          current = UpdateVersion(DB.Db, prev);
          if (prev != current)
          {
            LOG.Info("Upgrading database from version {0} to {1}", prev, current);
            DB.Db.Exec("update VERSION set VERSION = " + current);
          }
          DB.Db.CommitTrans();
        }
        catch (Exception)
        {
          DB.Db.RollbackTrans();
          throw;
        }
      }
      while (prev != current);
    }

    /// <summary>
    /// Applies only the first step whose target is above the given version and returns that target.
    /// For example, 9 runs the GA_NAME column step and returns 10. Versions of 15 or more come back
    /// unchanged, which is what stops the loop in UpdateDatabase.
    /// </summary>
    private static int UpdateVersion(DB db, int version)
    {
      if (version < 4)
      {
        db.Exec("alter table SCENE add column SN_DESC text null");
        db.Exec("alter table SCENE add column SN_TEMPLATE text null");
        db.Exec("alter table SCENE add column SN_CATEGORIES text null");
        return 4;
      }
      if (version < 5)
      {
        db.Exec("alter table DOMAINS add column DOM_IMAGE_OPACITY real default 10");
        return 5;
      }
      if (version < 6)
      {
        db.Exec("alter table DOMAINS add column DOM_ZOOM real default 1");
        return 6;
      }
      if (version < 7)
      {
        db.Exec("alter table BUS_DEVICE add column DEVD_CATALOG text null");
        return 7;
      }
      if (version < 8)
      {
        db.Exec("alter table DOMAINS add column DOM_HOFFSET real default 0");
        db.Exec("alter table DOMAINS add column DOM_VOFFSET real default 0");
        return 8;
      }
      if (version < 9)
      {
        db.Exec("alter table GROUP_ADDRESS add column GA_NAME text null");
        return 9;
      }
      if (version < 10)
      {
        // The new column defaults existing lines to the integer value of the TP medium type.
        db.Exec("alter table LINE add column LINE_MAIN_MEDIUM_TYPE int not null default " + (int)KnxMediumType.TP);
        return 10;
      }
      if (version < 11)
      {
        db.Exec("create table CBUS_NETWORK (CNET_ID integer not null primary key, INST_ID int not null, CNET_ADDRESS int not null, CNET_NAME text null)");
        db.Exec("create table CBUS_DEVICE (DEV_ID integer not null primary key, CNET_ID int not null, CDEV_ADDRESS int null, CDEV_SN text null)");
        return 11;
      }
      if (version < 12)
      {
        db.Exec("alter table LINK add column LINK_DESC text null");
        db.Exec("alter table LINK add column LINK_CATEGORIES text null");
        // Copies each scene's description and categories into its link, using the columns added in
        // steps 4 and 12. Both keep the stored text (categories separated by single spaces). Plain
        // SQL, because the Link class reads and writes LINK_METADATA, which step 15 adds.
        db.Exec("update LINK set LINK_DESC = (select SN_DESC from SCENE where SCENE.LINK_ID = LINK.LINK_ID)," +
                " LINK_CATEGORIES = (select SN_CATEGORIES from SCENE where SCENE.LINK_ID = LINK.LINK_ID)" +
                " where LINK_ID in (select LINK_ID from SCENE)");
        return 12;
      }
      if (version < 13)
      {
        db.Exec("create table EXTENSION_DEVICE (DEV_ID integer not null primary key, EXTDEV_MASTER integer not null, EXTDEV_POSITION integer not null)");
        return 13;
      }
      if (version < 14)
      {
        db.Exec("create table ZIGBEE_DEVICE (DEV_ID integer not null primary key, ZDEV_ADDRESS text null)");
        return 14;
      }
      // Adds the metadata columns; step 12 had to copy scene data into LINK without relying on
      // these.
      if (version < 15)
      {
        db.Exec("alter table BUS_DEVICE add column DEV_METADATA text null");
        db.Exec("alter table POWER_DEVICE add column DEV_METADATA text null");
        db.Exec("alter table LINK add column LINK_METADATA text null");
        return 15;
      }
      return version;
    }

    private static void DropColumn(DB db, string table, IDictionary<string, string> remaingColumnSpecs)
    {
      var backupTable = table + "_backup";
      var backupColumnStr = string.Join(",", remaingColumnSpecs.Select(kvp => kvp.Key + " " + kvp.Value));
      var newColumns = string.Join(",", remaingColumnSpecs.Keys);

      // disable foreign key constraint check
      db.Exec($"PRAGMA foreign_keys = OFF");
      try
      {
        db.BeginTrans();

        // create backup table
        db.Exec($"CREATE TABLE {backupTable} ({backupColumnStr})");

        // copy data from the table to the backup
        db.Exec($"INSERT INTO {backupTable} SELECT {newColumns} FROM {table}");

        // remove original table
        db.Exec($"DROP TABLE {table}");

        // change backuptable to new table
        db.Exec($"ALTER TABLE {backupTable} RENAME TO {table}");

        // check foreign key consistency
        db.Exec($"PRAGMA foreign_key_check");
        db.CommitTrans();
      }
      catch (Exception)
      {
        db.RollbackTrans();
        throw;
      }
      finally
      {
        // enable foreign key constraints
        db.Exec($"PRAGMA foreign_keys = ON");
      }
    }
  }
}
