/*
 * Exercises OptionStringParser through its constructor and Contents setter, its case-insensitive
 * indexer and lookups, its editing members and ToString, and checks that written text parses back
 * to the same keys and values. Malformed input must throw ArgumentException and leave the parser
 * empty. The last theory pins which bracket pair the writer chooses for values holding commas, '='
 * or brackets.
 */
using System;
using Xunit;

namespace ORiN2.CAO.Provider.Utility.Tests
{
    /// <summary>
    /// Tests of <see cref="OptionStringParser"/>: parsing, reading, editing and writing options, then the rules they rest on.
    /// </summary>
    public class OptionStringParserTests
    {
        [Fact]
        public void ParsesKeysValuesFlagsAndBracketedValues()
        {
            var parser = new OptionStringParser();
            // Spaces around " 500 " are trimmed, Flag has no '=' so it reads as an empty string,
            // and the outer parentheses of Path are stripped while its inner comma and nested
            // brackets stay.
            parser.Contents = "Conn=com:1, Timeout = 500 , Flag, Path=(C:\\a,(b=c))";

            Assert.Equal("com:1", parser["Conn"]);
            Assert.Equal("500", parser["Timeout"]);
            Assert.Equal(string.Empty, parser["Flag"]);
            Assert.Equal("C:\\a,(b=c)", parser["Path"]);
        }

        [Fact]
        public void ReadsKeysInAnyCaseAsFirstWritten()
        {
            var parser = new OptionStringParser("Conn=com:1,Timeout=500");

            Assert.Equal("com:1", parser["CONN"]);
            Assert.Equal("500", parser.GetOption("timeout"));
            Assert.Null(parser.GetOption("Missing"));
            Assert.True(parser.ContainsKey("cOnN"));
            Assert.False(parser.ContainsKey("Missing"));
            // Keys keep the spelling first written and the order of the string.
            Assert.Equal(new[] { "Conn", "Timeout" }, parser.Keys);
        }

        [Fact]
        public void EditsOptions()
        {
            var parser = new OptionStringParser("Conn=com:1,Timeout=500");

            parser["Retry"] = "3";
            // A key in another case replaces the value but keeps the stored spelling "Conn"; the
            // new Retry key is appended after it.
            parser["CONN"] = "com:2";
            parser.Remove("timeout");

            Assert.Equal(new[] { "Conn", "Retry" }, parser.Keys);
            Assert.Equal("com:2", parser["Conn"]);
            Assert.Equal("3", parser["Retry"]);
            Assert.False(parser.ContainsKey("Timeout"));
        }

        [Fact]
        public void WritesOptionsThatReadBackTheSame()
        {
            var parser = new OptionStringParser("Conn=com:1,Flag");
            parser["Path"] = "C:\\a,b=c";

            // Flag is written without '=', and Path gains parentheses because its value holds a
            // comma.
            Assert.Equal("Conn=com:1,Flag,Path=(C:\\a,b=c)", parser.ToString());
            Assert.Equal(parser.ToString(), parser.Contents);

            var readBack = new OptionStringParser(parser.Contents);
            Assert.Equal(parser.Keys, readBack.Keys);
            foreach (string key in parser.Keys)
            {
                Assert.Equal(parser[key], readBack[key]);
            }
        }

        [Theory]
        [InlineData("Path=(a,b")]
        [InlineData("Key=a=b")]
        [InlineData("Path=(a)b")]
        [InlineData("=value")]
        public void MalformedStringThrowsAndLeavesParserEmpty(string optionString)
        {
            // The cases are an unclosed bracket, a second '=', text after a closing bracket, and
            // an empty key.
            Assert.Throws<ArgumentException>(() => new OptionStringParser(optionString));

            var parser = new OptionStringParser("Conn=com:1");
            Assert.Throws<ArgumentException>(() => parser.Contents = optionString);
            // The failed assignment also drops the Conn option held before.
            Assert.Empty(parser.Keys);
            Assert.Equal(string.Empty, parser.Contents);
        }

        [Fact]
        public void SettingAnEmptyKeyThrows()
        {
            var parser = new OptionStringParser();

            // A whitespace-only key counts as empty.
            Assert.Throws<ArgumentException>(() => parser[" "] = "value");
            Assert.Empty(parser.Keys);
        }

        /// <summary>
        /// Trace: "a(b[c" uses '(' and '[', so '&lt;' and '&gt;' wrap it. "a),b" contains only a
        /// closing parenthesis, yet parentheses are still skipped. With all four kinds present, the
        /// value is written bare.
        /// </summary>
        [Theory]
        [InlineData("abc", "K=abc")]
        [InlineData("a,b", "K=(a,b)")]
        [InlineData("(a)=1", "K=[(a)=1]")]
        [InlineData("a(b[c", "K=<a(b[c>")]
        [InlineData("a(b[c<d", "K={a(b[c<d}")]
        [InlineData("a(b[c<d{e", "K=a(b[c<d{e")]
        [InlineData("(a,b)", "K=[(a,b)]")]
        [InlineData("a),b", "K=[a),b]")]
        public void WritingWrapsValueInFirstBracketPairItDoesNotUse(string value, string expected)
        {
            var parser = new OptionStringParser();
            parser["K"] = value;

            Assert.Equal(expected, parser.ToString());
            Assert.Equal(value, new OptionStringParser(expected)["K"]);
        }
    }
}
