/*
 * Checks how installation databases are created and migrated. CreateDatabase writes a version-3
 * file, and OpenCurrentDatabase migrates it to version 15 and makes it the database that
 * InstallationDesigner reads. The tests also check that installation settings saved through the
 * model are read back. The file is read directly through SQLite connections opened for each query,
 * beside the factory's own connection. Each test uses a TestInstallation, whose disposal closes
 * the database, clears the pools and deletes the folder.
 */
using System;
using System.Data.SQLite;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Installation
{
    /// <summary>
    /// The installation database job: a new file is created at the base schema (version 3) and
    /// DatabaseFactory migrates it to the current version when it is opened.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class InstallationDatabaseTests
    {
        [Fact]
        public void ANewFileIsOpenedAndMigratedToTheCurrentVersion()
        {
            // With open set to false, the fixture only loads the library, leaving creation and
            // opening to the test.
            using (var fixture = new TestInstallation(open: false))
            {
                DatabaseFactory.CreateDatabase(fixture.DatabaseFile);
                Assert.Equal(3L, ReadScalar(fixture.DatabaseFile, "select VERSION from VERSION"));

                DatabaseFactory.OpenCurrentDatabase(fixture.DatabaseFile);

                Assert.Equal(15L, ReadScalar(fixture.DatabaseFile, "select VERSION from VERSION"));
                // Columns and tables of the migration steps are there
                Assert.Equal(0L, ReadScalar(fixture.DatabaseFile, "select count(LINK_METADATA) + count(SN_TEMPLATE) from LINK, SCENE"));
                // The query fails if any of the three tables is missing, and the count over their
                // cross join is 0 while they are empty, so it proves that they exist.
                Assert.Equal(0L, ReadScalar(fixture.DatabaseFile, "select count(*) from ZIGBEE_DEVICE, EXTENSION_DEVICE, CBUS_NETWORK"));
                // The file's one installation gets its guid when first read
                var inst = InstallationDesigner.GetInstallation();
                Assert.Equal(1, inst.Id);
                Assert.NotNull(inst.Guid);
                // A second read yields the same guid, so the one given on the first read is kept.
                Assert.Equal(inst.Guid, InstallationDesigner.GetInstallation().Guid);
            }
        }

        [Fact]
        public void AVersion3FileWithASceneIsMigrated()
        {
            using (var fixture = new TestInstallation(open: false))
            {
                DatabaseFactory.CreateDatabase(fixture.DatabaseFile);
                // The rows use the version-3 schema: a link with id 7 and type 3, and the scene
                // row that points to it.
                Execute(fixture.DatabaseFile,
                    "insert into LINK (LINK_ID, INST_ID, DOM_ID, LINK_NAME, LINK_TYPE) values (7, 1, 0, 'Evening', 3);" +
                    "insert into SCENE (LINK_ID, SN_TYPE, SN_NUMBER) values (7, 1, 1);");

                // The migration goes through the scenes of the file (step 12)
                DatabaseFactory.OpenCurrentDatabase(fixture.DatabaseFile);

                Assert.Equal(15L, ReadScalar(fixture.DatabaseFile, "select VERSION from VERSION"));
                // Exactly one scene survives the migration, and its name comes from its link row.
                Scene scene = Assert.Single(InstallationDesigner.GetInstallation().GetScenes());
                Assert.Equal("Evening", scene.Name);
            }
        }

        [Fact]
        public void TheLogoNameAndToSaveFlagOfTheInstallationAreSavedAndReadBack()
        {
            using (var fixture = new TestInstallation())
            {
                fixture.Installation.LogoName = "logo.png";
                fixture.Installation.IsToSave = true;
                // The values are saved, then read through a new GetInstallation call, not from the
                // fixture's object.
                fixture.Installation.Save();

                var inst = InstallationDesigner.GetInstallation();
                Assert.Equal("logo.png", inst.LogoName);
                Assert.True(inst.IsToSave);
            }
        }

        /// <summary>
        /// Opens a connection for each call. Both inserts of the previous test are passed here as
        /// one command text.
        /// </summary>
        private static void Execute(string file, string sql)
        {
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static long ReadScalar(string file, string sql)
        {
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(sql, conn))
                {
                    // Convert.ToInt64 turns the scalar result into a long, so the asserts compare
                    // long literals such as 3L and 15L.
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
        }
    }
}
