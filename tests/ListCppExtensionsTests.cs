/*
 * Checks that ToEnumerable reads a ListCpp back through its IListCpp component in the same order
 * the items were added.
 */
using System.Linq;
using Ans.ComponentSystem.Interop;
using Xunit;

namespace Melmedex.Study.Proxies.Polyflow.Evaluator.Interop.Tests
{
    public class ListCppExtensionsTests
    {
        [Fact]
        public void ToEnumerableWalksTheListInOrder()
        {
            var list = new ListCpp<string>(new[] { "velocity", "pressure", "temperature" });

            Assert.Equal(new[] { "velocity", "pressure", "temperature" }, list.Component.ToEnumerable<string>().ToArray());
        }
    }
}
