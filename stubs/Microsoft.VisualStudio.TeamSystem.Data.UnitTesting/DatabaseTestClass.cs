// Stand-in for Visual Studio's database unit testing assembly, which no registry serves.
// Deploying a database project means building and publishing it with Visual Studio; that is not rebuilt here,
// so this deploys nothing and says so the way a failed deployment does.
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Microsoft.VisualStudio.TeamSystem.Data.UnitTesting
{
    public class DatabaseTestClass
    {
        private static readonly DatabaseTestService testService = new DatabaseTestService();

        public static DatabaseTestService TestService
        {
            get { return testService; }
        }
    }

    public class DatabaseTestService
    {
        public void DeployDatabaseProject()
        {
            // Always throws; Visual Studio's version deploys the project.
            throw new AssertFailedException("No database project is deployed: this is a stand-in for Visual Studio's database unit testing.");
        }
    }
}
