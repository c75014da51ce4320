/*
 * Checks that DuplicateKeyComparer lets a SortedList keep two entries under key 2.0, where
 * SortedList's default comparer would throw ArgumentException on the second Add, while still
 * sorting 1.0 ahead.
 */
using System.Collections.Generic;
using Smart.Objetos;
using Xunit;

namespace Lanravio.Tests
{
    public class DuplicateKeyComparerTests
    {
        [Fact]
        public void SortedListKeepsEqualKeysAsSeparateEntries()
        {
            var list = new SortedList<double, string>(new DuplicateKeyComparer<double>());
            list.Add(2.0, "b");
            list.Add(1.0, "a");
            list.Add(2.0, "c");

            Assert.Equal(new[] { 1.0, 2.0, 2.0 }, list.Keys);
            Assert.Equal("a", list.Values[0]);
        }
    }
}
