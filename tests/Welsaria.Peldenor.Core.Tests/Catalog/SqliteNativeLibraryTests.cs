using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Catalog
{
    /// <summary>
    /// System.Data.SQLite (the installation database) needs its native SQLite.Interop.dll, which
    /// the library's build copies next to System.Data.SQLite.dll: under Mono, a database opens.
    /// </summary>
    public class SqliteNativeLibraryTests : IDisposable
    {
        private readonly string _file = Path.Combine(Path.GetTempPath(), "sqlite-test-" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (File.Exists(_file))
                File.Delete(_file);
        }

        [Fact]
        public void TheNativeLibraryIsBesideTheManagedOne()
        {
            string folder = Path.GetDirectoryName(typeof(SQLiteConnection).Assembly.Location);
            Assert.True(File.Exists(Path.Combine(folder, "SQLite.Interop.dll")));
        }

        [Fact]
        public void OpensADatabaseFileWritesAndReadsIt()
        {
            using (var connection = new SQLiteConnection("Data Source=" + _file + ";Version=3;"))
            {
                connection.Open();
                Assert.False(string.IsNullOrEmpty(connection.ServerVersion));
                using (var command = new SQLiteCommand("create table VERSION (VERSION_NUMBER integer); insert into VERSION values (15);", connection))
                {
                    command.ExecuteNonQuery();
                }
                using (var command = new SQLiteCommand("select VERSION_NUMBER from VERSION", connection))
                {
                    Assert.Equal(15L, command.ExecuteScalar());
                }
            }
            Assert.True(File.Exists(_file));
        }
    }
}
