/*
 * Checks CompactInspector on a small class hierarchy: InspectClass on an Item captures the name
 * from Base and its own count, and SummonClass writes them into another Item, leaving the
 * NotSerializable field alone.
 */
using System;
using Serialization.Formatters;
using Xunit;

namespace SerializationFormatters.Tests
{
    public class CompactInspectorTests
    {
        class Base { protected string name; public Base(string n) { name = n; } public string Name { get { return name; } } }

        class Item : Base
        {
            private int count;
            /// <summary>
            /// This field checks the exclusion: its value must be neither captured nor overwritten.
            /// </summary>
            [NotSerializable] public string cache;
            public Item(string n, int c, string k) : base(n) { count = c; cache = k; }
            public int Count { get { return count; } }
        }

        // InspectClass takes the fields of a class and its parents, SummonClass puts them back
        // into another object; fields marked NotSerializable are left out both ways.
        [Fact]
        public void InspectThenSummonRestoresFields()
        {
            var inspector = new CompactInspector();
            Array values = inspector.InspectClass(new Item("pack", 7, "one"));
            // Two values, name and count, because cache is left out.
            Assert.Equal(2, values.Length);

            var copy = new Item(null, 0, "two");
            inspector.SummonClass(copy, values);
            Assert.Equal("pack", copy.Name);
            Assert.Equal(7, copy.Count);
            Assert.Equal("two", copy.cache);
        }

        [Fact]
        public void SummonWithTooFewValuesThrows()
        {
            // One value where two fields need filling must raise SerializationException.
            Assert.Throws<SerializationException>(() => new CompactInspector().SummonClass(new Item("a", 1, "b"), new object[] { 2 }));
        }
    }
}
