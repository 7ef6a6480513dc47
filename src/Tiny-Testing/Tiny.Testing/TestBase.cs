/*
 * Gives test classes helpers that run a delegate, measure its wall-clock time with DateTime.Now,
 * and write the elapsed milliseconds to the MSTest TestContext; the generic overload also returns
 * the delegate's result.
 */
using System;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Testing.Core
{
    public delegate ReturnType TimedOperation<ReturnType>();

    public class TestBase
    {
        protected ReturnType TimeOperation<ReturnType>(String description, TimedOperation<ReturnType> operation)
        {
            var start = DateTime.Now;
            var result = operation();
            WriteTime(description, start);
            return result;
        }

        protected void TimeOperation(String description, ThreadStart operation)
        {
            var start = DateTime.Now;
            operation();
            WriteTime(description, start);
        }

        private void WriteTime(string description, DateTime time)
        {
            var end = DateTime.Now;
            TestContext.WriteLine("Timer {0}: [{1}ms]", description, (end - time).TotalMilliseconds);
        }

        /// <summary>
        /// WriteTime writes through this property, so it must be assigned, as the MSTest runner
        /// does for a running test, before timing anything.
        /// </summary>
        public TestContext TestContext
        {
            get { return testContextInstance; }
            set { testContextInstance = value; }
        }

        private TestContext testContextInstance;
    }
}
