/*
 * Checks that an Order survives a round trip: serialize it to an XElement, check the XML shape,
 * reparse the XML text, deserialize it and compare each field. The DTOs cover a bool, a long
 * beyond the int range, a float, a set and a null string, a nested DTO, and an ArrayList holding a
 * null entry.
 */
using System.Collections;
using System.Linq;
using System.Xml.Linq;
using Lordenex.Toolkit.Serializer;
using Xunit;

namespace Lordenex.Toolkit.Tests.Dto
{
    /// <summary>
    /// A small DTO holding every field kind the serializer handles.
    /// </summary>
    public class Order
    {
        public bool IsPaid;
        public long Number;
        public float Total;
        public string Customer;
        public string Comment;
        public Line MainLine;
        public ArrayList Lines;
    }

    /// <summary>
    /// A DTO held by another one.
    /// </summary>
    public class Line
    {
        public string Product;
        public long Quantity;
    }
}

namespace Lordenex.Toolkit.Tests
{
    using Lordenex.Toolkit.Tests.Dto;

    public class SerializerTests
    {
        [Fact]
        public void SerializeThenDeserializeGivesAnEqualObject()
        {
            // 9000000000 is above int.MaxValue (2147483647), so it survives only if the long is
            // kept whole.
            Order refOrder = new Order { IsPaid = true, Number = 9000000000, Total = 12.75f, Customer = "Ann",
                MainLine = new Line { Product = "pen", Quantity = 3 },
                Lines = new ArrayList { new Line { Product = "ink", Quantity = 1 }, null, new Line { Product = "pad", Quantity = 2 } } };

            XElement eltOrder = GenericSerializer.Serialize( refOrder );

            // The element takes the class's short name, and its namespace goes in an attribute.
            Assert.Equal( "Order", eltOrder.Name.LocalName );
            Assert.Equal( "Lordenex.Toolkit.Tests.Dto", (string)eltOrder.Attribute( "Namespace" ) );
            // Lower-cased so that either "True" or "true" passes.
            Assert.Equal( "true", ( (string)eltOrder.Attribute( "IsPaid" ) ).ToLowerInvariant() );
            // 12.75 is exact in binary floating point, so its text can be compared exactly.
            Assert.Equal( "12.75", (string)eltOrder.Attribute( "Total" ) );
            Assert.Null( eltOrder.Attribute( "Comment" ) );
            // A nested DTO is wrapped: a MainLine element holds a Line element.
            Assert.Equal( "Line", eltOrder.Element( "MainLine" ).Element( "Line" ).Name.LocalName );
            // A null entry is left out, as a null field is.
            Assert.Equal( 2, eltOrder.Element( "Lines" ).Elements().Count() );

            // Reparsing the string makes the deserializer work from text, not from the tree just
            // built.
            Order refCopy = (Order)GenericDeserializer.Deserialize( XElement.Parse( eltOrder.ToString() ), typeof( Order ).Assembly );

            Assert.True( refCopy.IsPaid );
            Assert.Equal( 9000000000, refCopy.Number );
            Assert.Equal( 12.75f, refCopy.Total );
            Assert.Equal( "Ann", refCopy.Customer );
            Assert.Null( refCopy.Comment );
            Assert.Equal( "pen", refCopy.MainLine.Product );
            Assert.Equal( 3, refCopy.MainLine.Quantity );
            // Two entries come back in their original order, with the null dropped.
            Assert.Equal( new[] { "ink", "pad" }, refCopy.Lines.Cast<Line>().Select( refLine => refLine.Product ) );
            Assert.Equal( new[] { 1L, 2L }, refCopy.Lines.Cast<Line>().Select( refLine => refLine.Quantity ) );
        }
    }
}
