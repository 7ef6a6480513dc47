/*
 * Makes sure the SQL Server database behind one configured connection string exists, and detaches
 * it again on dispose. EnsureDatabase looks for an .mdf file in the current directory named after
 * the database. If the file is missing, it opens a server-level connection and runs a CREATE
 * DATABASE script that places the files in that directory. The outcome is kept in attached, and
 * Dispose only detaches when it is true. Detaching first kills every session on the database, then
 * calls sp_detach_db. Connection details come from the configuration file, and Entity Framework
 * strings are unwrapped to their inner SQL string.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.EntityClient;
using System.Data.SqlClient;
using System.IO;

namespace Testing.Core
{
    internal class DatabaseTestContext : IDisposable
    {
        private bool attached = false;
        private readonly string connectionStringName;

        public DatabaseTestContext(string connectionStringName)
        {
            this.connectionStringName = connectionStringName;
        }

        public Boolean EnsureDatabase()
        {
            // attached becomes true when the file already existed as well as when it was created
            // here, so Dispose detaches either kind; the || skips CreateDatabase whenever the file
            // is found.
            return (attached = (File.Exists(ResolveDatabaseFilePath()) || CreateDatabase()));
        }

        private Boolean CreateDatabase()
        {
            using (var connection = new SqlConnection(ContextString))
            {
                var creator = ResolveCreateCommandText();
                using (var command = new SqlCommand(creator, connection))
                {
                    connection.Open();
                    // The script selects 1 only inside its IF NOT EXISTS branch, so a database of
                    // that name already on the server yields null and EnsureDatabase reports
                    // false.
                    return command.ExecuteScalar() != null;
                }
            }
        }

        private String contextString;
        private String ContextString
        {
            // Resolved on first use and cached for every later connection from this instance.
            get { return contextString ?? (contextString = ResolveContextString()); }
        }

        private void DetachDatabase()
        {
            using (var connection = new SqlConnection(ContextString))
            {
                try
                {
                    connection.Open();
                    // Sessions must be killed before sp_detach_db, which fails while the database
                    // is in use; the script's USE master also moves this connection off the target
                    // database.
                    var kill = new SqlCommand(ResolveKillProcessesCommand(), connection);
                    kill.Parameters.AddWithValue("@dbname", ResolveDatabaseName());
                    kill.ExecuteNonQuery();

                    var detach = new SqlCommand("sp_detach_db", connection) { CommandType = CommandType.StoredProcedure };
                    detach.Parameters.AddWithValue("@dbname", ResolveDatabaseName());
                    detach.Parameters.AddWithValue("@skipchecks", "true");
                    detach.ExecuteNonQuery();
                }
                catch(Exception e)
                {
                    // Any failure is only printed and swallowed, so Dispose never throws from
                    // here.
                    Console.WriteLine(string.Format("Error while Detaching database {0}: {1}", ResolveDatabaseName(), e));
                }
                
            }
        }

        private string ResolveDatabaseName()
        {
            var builder = CreateBuilder();
            if (!string.IsNullOrEmpty(builder.AttachDBFilename))
            {
                // A value such as |DataDirectory|Orders.mdf becomes the current directory plus
                // Orders.mdf, giving the name Orders; without an attach file the initial catalog
                // is the name.
                var file = builder.AttachDBFilename.Replace(@"|DataDirectory|", Environment.CurrentDirectory + Path.DirectorySeparatorChar);
                return Path.GetFileNameWithoutExtension(file);
            }

            return builder.InitialCatalog;
        }

        private String ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings[connectionStringName].ConnectionString; }
        }

        private SqlConnectionStringBuilder CreateBuilder()
        {
            var provider = ConfigurationManager.ConnectionStrings[connectionStringName].ProviderName;
            // An EntityClient string wraps the real SQL string in its provider connection string
            // part, which is unwrapped here; any other provider is parsed directly as a SQL
            // string.
            switch (provider)
            {
                case @"System.Data.EntityClient":
                    var entBuilder = new EntityConnectionStringBuilder(ConnectionString);
                    return new SqlConnectionStringBuilder(entBuilder.ProviderConnectionString);
                default:
                    return new SqlConnectionStringBuilder(ConnectionString);
            }
        }

        private string ResolveContextString()
        {
            var builder = CreateBuilder();
            // Clearing catalog, user instance and attach file yields a plain server connection,
            // which works while the target database does not exist yet or is being detached.
            builder.InitialCatalog = string.Empty;
            builder.UserInstance = false;
            builder.AttachDBFilename = string.Empty;
            return builder.ConnectionString;
        }

        private String ResolveKillProcessesCommand()
        {
            // Walks sysprocesses in ascending spid order, killing each session connected to
            // @dbname until no higher spid remains.
            return @"
				USE master

				DECLARE @spid int
				SELECT @spid = min(spid) from master.dbo.sysprocesses where dbid = db_id(@dbname)
				WHILE @spid IS NOT NULL
				BEGIN
					EXECUTE ('KILL ' + @spid)
					SELECT @spid = min(spid) from master.dbo.sysprocesses where dbid = db_id(@dbname) AND spid > @spid
				END
				";
        }

        private String ResolveCreateCommandText()
        {
            var name = ResolveDatabaseName();
            // {0} is the name escaped for quoted literals, {1} the current directory, {2} the name
            // escaped for a double-quoted identifier; data and log files land beside each other as
            // name.mdf and name.ldf.
            return string.Format(@"
				IF NOT EXISTS( select * from sys.databases where name = '{0}' )
				BEGIN
					CREATE DATABASE ""{2}"" ON PRIMARY
					( NAME = '{0}_Data', 
					FILENAME = '{1}\{0}.mdf', 
					SIZE = 2MB, 
					MAXSIZE = 10MB, 
					FILEGROWTH = 10% ) 
					LOG ON 
					( NAME = '{0}_Log', 
					FILENAME = '{1}\{0}.ldf', 
					SIZE = 1MB, 
					MAXSIZE = 50MB, 
					FILEGROWTH = 10% )
					SELECT 1
				END", name.Replace("'", "''"), Environment.CurrentDirectory.Replace("'", "''"), name.Replace("\"", "\"\""));
        }

        private String ResolveDatabaseFilePath()
        {
            // Must match the FILENAME in the create script so that a database created on an
            // earlier run is found by EnsureDatabase.
            return string.Format(@"{1}\{0}.mdf", ResolveDatabaseName(), Environment.CurrentDirectory);
        }
        #region Implementation of IDisposable

        public void Dispose()
        {
            if(attached)
            {
                DetachDatabase();
            }
        }

        #endregion
    }
}
