/*
 * Checks that the XML asset resolved for this test class holds the expected greeting, after the
 * testing databases have been prepared once for the whole assembly.
 */
using System.Xml.Linq;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Testing.Core;

namespace Tiny.Testing.Example
{
    [TestClass]
    public class GreetingTests : TestBase
    {
        [AssemblyInitialize]
        public static void AssemblyInitialize(TestContext context)
        {
            TestingDatabase.EnsureDatabases();
        }

        [TestMethod]
        [Owner(TestOwners.GarnonoD_Bang)]
        public void ReadsTheGreeting()
        {
            // The asset path comes from this class's type, and the root element's text is returned
            // through the timed operation.
            var greeting = TimeOperation("reading the greeting", () => XDocument.Load(TestPathing.ResolveAssetPath(GetType())).Root.Value);
            Assert.AreEqual("Hello from Tiny.Testing", greeting);
        }
    }
}
