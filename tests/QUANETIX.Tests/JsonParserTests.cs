/*
 * Exercises JsonParser and JsonValue: strict parsing with path and indexer access, writing back to
 * text and parsing again, number precision and infinity surviving the text form, rejection of
 * trailing text, and ParseCompatible, which finds the JSON inside surrounding text.
 */
using JsonLParser;
using Xunit;

namespace QUANETIX.Tests
{
    public class JsonParserTests
    {
        [Fact]
        public void ParsesNestedObjectsArraysEscapesAndNumbers_AndWritesThemBack()
        {
            var text = "{\"a\":{\"b\":[1,2.5,-3e2,true,null]},\"s\":\"q\\\"\\\\\\n\\u0041\"}";
            var root = JsonParser.Parse(text);

            // Get takes a path with dots between keys and brackets for indexes, so "a.b[1]"
            // reaches the same element as root["a"]["b"][1].
            Assert.Equal(2.5, root.Get("a.b[1]").GetNumber());
            Assert.Equal(-300, root["a"]["b"][2].GetNumber());
            Assert.True(root.Get("a.b[3]").GetBoolean());
            Assert.Equal(JsonValue.JsonType.TYPE_NULL, root.Get("a.b[4]").GetType());
            Assert.Equal("q\"\\\nA", root.GetString("s", null));

            var again = JsonParser.Parse(root.ToString());
            // Writing, parsing and writing again must give the same text, so the writer's key
            // order and number form are stable.
            Assert.Equal(root.ToString(), again.ToString());
            Assert.Equal("q\"\\\nA", again.GetString("s", null));

            var numbers = JsonParser.Parse("{\"k\\\"ey\":0.30000000000000004,\"inf\":1}");
            // Infinity is no JSON number, yet the next parse must give PositiveInfinity back, so
            // the writer and the parser agree on a form for it.
            numbers["inf"] = new JsonValue(double.PositiveInfinity);
            var written = JsonParser.Parse(numbers.ToString());
            // 0.30000000000000004 is 0.1 + 0.2 as a double, so the written text must keep every
            // digit needed to read back that exact value.
            Assert.Equal(0.1 + 0.2, written["k\"ey"].GetNumber());
            Assert.Equal(double.PositiveInfinity, written["inf"].GetNumber());
        }

        [Fact]
        public void ParseRejectsTrailingText()
        {
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => JsonParser.Parse("{\"a\":1} x"));
        }

        [Fact]
        public void ParseCompatibleCutsSurroundingText_AndReportsFailure()
        {
            Assert.Equal(2, JsonParser.ParseCompatible("x [1,{\"a\":2}] y")[1].GetNumber("a", 0));
            Assert.Equal(1, JsonParser.ParseCompatible("log: {\"a\":1} end").GetNumber("a", 0));

            // With true a failed parse gives null; without it, as the next line shows, it gives a
            // TYPE_NULL value.
            Assert.Null(JsonParser.ParseCompatible("{\"a\":}", true));
            Assert.Equal(JsonValue.JsonType.TYPE_NULL, JsonParser.ParseCompatible("{\"a\":}").GetType());
        }
    }
}
