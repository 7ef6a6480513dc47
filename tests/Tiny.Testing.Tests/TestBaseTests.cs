/*
 * Checks that TimeOperation returns a function's value, runs an action, and writes one timing line
 * per call to the test context. A recording context replaces the real one so that the written
 * lines can be read back. It keeps only WriteLine output and returns empty or null for everything
 * else.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Testing.Core.Tests
{
    [TestClass]
    public class TestBaseTests : TestBase
    {
        private class RecordingContext : TestContext
        {
            public readonly List<string> Lines = new List<string>();

            public override IDictionary Properties
            {
                get { return new Hashtable(); }
            }

            public override DbConnection DataConnection
            {
                get { return null; }
            }

            public override DataRow DataRow
            {
                get { return null; }
            }

            public override void AddResultFile(string fileName)
            {
            }

            public override void Write(string message)
            {
            }

            public override void Write(string format, params object[] args)
            {
            }

            public override void WriteLine(string message)
            {
                Lines.Add(message);
            }

            public override void WriteLine(string format, params object[] args)
            {
                // The recorded text is formatted here so the test sees the finished line,
                // whichever WriteLine overload is called.
                Lines.Add(string.Format(format, args));
            }

            public override void DisplayMessage(MessageLevel messageLevel, string message)
            {
            }
        }

        [TestMethod]
        [Owner(TestOwners.GarnonoD_Bang)]
        public void TimeOperationRunsTheOperationAndWritesItsTime()
        {
            var context = new RecordingContext();
            // The timing lines are expected in this context, so it must be assigned before either
            // call.
            TestContext = context;
            var ran = false;

            Assert.AreEqual(42, TimeOperation("answer", () => 42));
            TimeOperation("void", () => { ran = true; });

            Assert.IsTrue(ran);
            // Each call writes exactly one line, including the action overload.
            Assert.AreEqual(2, context.Lines.Count);
            // The time is digits and dots followed by "ms", for example "Timer answer: [3.2ms]".
            StringAssert.Matches(context.Lines[0], new Regex(@"^Timer answer: \[[\d.]+ms\]$"));
            StringAssert.Matches(context.Lines[1], new Regex(@"^Timer void: \[[\d.]+ms\]$"));
        }
    }
}
