/*
 * Checks Arrays.Compare on equal arrays, null arrays, arrays of different lengths and arrays whose
 * elements differ. It also checks Types.GetTypeByString on a type of this library, a framework
 * type and an unknown name. Finally, several threads ask for the same unknown name at the same
 * moment.
 */
using System;
using System.Linq;
using System.Threading;
using UtilitiesLibrary.Data;
using UtilitiesLibrary.Reflection;
using Xunit;

namespace UtilitiesLibrary.Tests
{
    public class ArraysAndTypesTests
    {
        [Fact]
        public void CompareChecksNullsBoundsAndElements()
        {
            Assert.True(Arrays.Compare(new[] { 1, 2, 3 }, new[] { 1, 2, 3 }));
            Assert.True(Arrays.Compare<int>(null, null));
            Assert.False(Arrays.Compare(null, new[] { 1 }));
            Assert.False(Arrays.Compare(new[] { 1, 2 }, new[] { 1, 2, 3 }));
            Assert.False(Arrays.Compare(new[] { "a", "b" }, new[] { "a", "c" }));
            // Null elements at the same position count as equal, while null against a value does
            // not.
            Assert.True(Arrays.Compare(new[] { null, "a" }, new[] { null, "a" }));
            Assert.False(Arrays.Compare(new[] { null, "a" }, new[] { "b", "a" }));
        }

        [Fact]
        public void GetTypeByStringFindsLoadedTypes()
        {
            Assert.Same(typeof(Cache), Types.GetTypeByString("UtilitiesLibrary.Data.Cache"));
            Assert.Same(typeof(System.Text.StringBuilder), Types.GetTypeByString("System.Text.StringBuilder"));
            Assert.Null(Types.GetTypeByString("No.Such.Type"));

            // Threads that look up the same new name at once all get their answer.
            for (int n = 0; n < 20; n++)
            {
                // Four threads meet at the barrier so their lookups start together, and any
                // exception is kept in error. Each round uses a name not looked up before, such as
                // "No.Such.Type0".
                var barrier = new Barrier(4);
                Exception error = null;
                var threads = Enumerable.Range(0, 4).Select(_ => new Thread(() =>
                {
                    barrier.SignalAndWait();
                    try { Types.GetTypeByString("No.Such.Type" + n); } catch (Exception e) { error = e; }
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                Assert.Null(error);
            }
        }
    }
}
