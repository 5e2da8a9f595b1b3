/*
 * Checks the compatibility helpers: constructor choice by argument types, case-insensitive enum
 * parsing, listing of enum names, a lock test that sees other threads, and thread liveness.
 */
using System;
using System.Threading;
using Symbol.Extensions.Compatibility.System;
using Symbol.Extensions.Compatibility.System.Threading;
using Xunit;

namespace Symbol.RFID.SDK.Tests
{
    public class CompatibilityTests
    {
        public enum Colour { Red, Green, Blue }

        /// <summary>
        /// The two constructors differ only in parameter order, so the argument types alone decide
        /// which one runs.
        /// </summary>
        public class Pair
        {
            public string Kind;
            public Pair(string text, int number) { Kind = "string,int"; }
            public Pair(int number, string text) { Kind = "int,string"; }
        }

        [Fact]
        public void CreateInstancePicksTheConstructorMatchingTheArgumentTypes()
        {
            // ("a", 5) fits string,int. A single double fits no constructor, giving
            // MissingMethodException. In (5, null) the null could be a string but 5 is only an
            // int, so int,string runs. Three arguments match no constructor.
            Assert.Equal("string,int", ((Pair)ActivatorHelper.CreateInstance(typeof(Pair), "a", 5)).Kind);
            Assert.Throws<MissingMethodException>(() => ActivatorHelper.CreateInstance(typeof(Pair), 1.5));
            Assert.Equal("int,string", ((Pair)ActivatorHelper.CreateInstance(typeof(Pair), 5, null)).Kind);
            Assert.Throws<MissingMethodException>(() => ActivatorHelper.CreateInstance(typeof(Pair), null, null, null));
        }

        [Fact]
        public void StringToEnumIgnoresCaseAndGivesDefaultForUnknownNames()
        {
            Assert.Equal(Colour.Red, EnumHelper.StringToEnum<Colour>(typeof(Colour), "red"));
            Assert.Equal(Colour.Blue, EnumHelper.StringToEnum<Colour>(typeof(Colour), "BLUE"));
            // An unknown name gives default(Colour), which is Red with value 0, instead of
            // throwing.
            Assert.Equal(default(Colour), EnumHelper.StringToEnum<Colour>(typeof(Colour), "purple"));
        }

        [Fact]
        public void GetNamesListsMembersInOrderAndChecksItsArgument()
        {
            Assert.Equal(new[] { "Red", "Green", "Blue" }, EnumHelper.GetNames(typeof(Colour)));
            Assert.Throws<ArgumentNullException>(() => EnumHelper.GetNames(null));
            Assert.Throws<ArgumentException>(() => EnumHelper.GetNames(typeof(string)));
        }

        [Fact]
        public void IsEnteredReportsWhetherAnyThreadHoldsTheLock()
        {
            object gate = new object();
            Assert.False(MonitorHelper.IsEntered(gate));
            lock (gate)
            {
                Assert.True(MonitorHelper.IsEntered(gate));
            }
            Assert.False(MonitorHelper.IsEntered(gate));

            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // Unlike Monitor.IsEntered, which reports only the calling thread, the helper must
                // see a lock held by another thread. held.Wait makes sure the holder owns the lock
                // before the check, and Join makes sure it has let go before the last check.
                var holder = new Thread(() => { lock (gate) { held.Set(); release.Wait(); } });
                holder.Start();
                held.Wait();
                Assert.True(MonitorHelper.IsEntered(gate));
                release.Set();
                holder.Join();
            }
            Assert.False(MonitorHelper.IsEntered(gate));
            Assert.Throws<ArgumentNullException>(() => MonitorHelper.IsEntered(null));
        }

        [Fact]
        public void IsThreadRunningFollowsTheThreadsLife()
        {
            using (var release = new ManualResetEventSlim())
            {
                var worker = new Thread(() => release.Wait());
                // An unstarted thread is not running. Right after Start it is, because it blocks
                // on release until that is set.
                Assert.False(ThreadHelper.IsThreadRunning(worker));
                worker.Start();
                Assert.True(ThreadHelper.IsThreadRunning(worker));
                release.Set();
                worker.Join();
                Assert.False(ThreadHelper.IsThreadRunning(worker));
            }
            Assert.True(ThreadHelper.Yield(1));
        }
    }
}
