/*
 * Prepares a test database for each configured connection string and tears them down when the app
 * domain unloads. EnsureDatabases clears the tracked list, points DataDirectory at the current
 * directory, and keeps each context whose EnsureDatabase returned true. It then deploys the
 * database project, ignoring assertion failures from that step.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using Microsoft.VisualStudio.TeamSystem.Data.UnitTesting;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Testing.Core
{
    public static class TestingDatabase
    {
        private static readonly List<DatabaseTestContext> contexts = new List<DatabaseTestContext>();

        public static void EnsureDatabases()
        {
            contexts.Clear();
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
            // Lets |DataDirectory| in connection strings resolve to the same folder where
            // DatabaseTestContext looks for and creates files.
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.CurrentDirectory);

            foreach(ConnectionStringSettings connection in ConfigurationManager.ConnectionStrings)
            {
                var context = new DatabaseTestContext(connection.Name);
                
                if(context.EnsureDatabase())
                {
                    contexts.Add(context);
                }
            }

            try
            {
                DatabaseTestClass.TestService.DeployDatabaseProject();
            }
            catch(AssertFailedException)
            {
            }
        }

        private static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            // Disposing each kept context detaches its database; clearing the list afterwards
            // leaves nothing to dispose a second time.
            contexts.ForEach(item => item.Dispose());
            contexts.Clear();
        }
    }
}
