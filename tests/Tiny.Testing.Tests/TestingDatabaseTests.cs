/*
 * Checks that EnsureDatabases creates a data file for each of three databases when it runs in a
 * separate application domain that is then unloaded, and checks this twice.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Testing.Core.Tests
{
    [TestClass]
    public class TestingDatabaseTests
    {
        [TestMethod]
        public void EnsureDatabasesCreatesEachDatabaseAndDetachesItOnUnload()
        {
            var names = new[] { "TinyCatalog", "TinyAttached", "TinyEntities" };
            try
            {
                // Each .mdf is deleted right after unload, which throws if the file is still held
                // open. The second round then checks that the files can be created again.
                for (var round = 0; round < 2; round++)
                {
                    var domain = AppDomain.CreateDomain("EnsureDatabases", null, AppDomain.CurrentDomain.SetupInformation);
                    domain.DoCallBack(TestingDatabase.EnsureDatabases);
                    AppDomain.Unload(domain);
                    foreach (var name in names)
                    {
                        Assert.IsTrue(File.Exists(DatabaseFile(name, "mdf")), name);
                        File.Delete(DatabaseFile(name, "mdf"));
                    }
                }
            }
            finally
            {
                // File.Delete does nothing for a missing file, so this cleanup runs without error
                // even when a round already removed the files or an assert failed.
                foreach (var name in names)
                {
                    File.Delete(DatabaseFile(name, "mdf"));
                    File.Delete(DatabaseFile(name, "ldf"));
                }
            }
        }

        private static string DatabaseFile(string name, string extension)
        {
            // For example, this gives "<current directory>\TinyCatalog.mdf", joined with a literal
            // backslash.
            return string.Format(@"{0}\{1}.{2}", Environment.CurrentDirectory, name, extension);
        }
    }
}
