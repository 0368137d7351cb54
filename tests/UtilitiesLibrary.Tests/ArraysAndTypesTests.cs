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
        }

        [Fact]
        public void GetTypeByStringFindsLoadedTypes()
        {
            Assert.Same(typeof(Cache), Types.GetTypeByString("UtilitiesLibrary.Data.Cache"));
            Assert.Same(typeof(System.Text.StringBuilder), Types.GetTypeByString("System.Text.StringBuilder"));
            Assert.Null(Types.GetTypeByString("No.Such.Type"));
        }
    }
}
