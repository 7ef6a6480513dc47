/*
 * Checks that an asset path is the current directory joined with a file name. That name is either
 * the type's name with .xml or a given name and extension.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Testing.Core.Tests
{
    [TestClass]
    public class TestPathingTests
    {
        [TestMethod]
        public void ResolveAssetPathIsTheAssetFileInTheCurrentDirectory()
        {
            Assert.AreEqual(Path.Combine(Environment.CurrentDirectory, "TestPathingTests.xml"), TestPathing.ResolveAssetPath(typeof(TestPathingTests)));
            Assert.AreEqual(Path.Combine(Environment.CurrentDirectory, "Data.json"), TestPathing.ResolveAssetPath("Data", "json"));
        }
    }
}
