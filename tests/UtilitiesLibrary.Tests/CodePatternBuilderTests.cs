/*
 * Tests CodePatternBuilder, which turns an XML pattern of literals, parameters, counters, hashes,
 * conditions and set/regex steps into a code string. The Builder subclass answers
 * GetCurrentCounter from its Counters dictionary. Code wraps a body in a pattern element and lets
 * the caller set parameters through the indexer. It then calls GetCode with a check that accepts
 * the first candidate. GetCode keeps building candidates while its check rejects them, moving
 * counters on, and throws when no new candidate is possible.
 */
using System;
using System.Collections.Generic;
using UtilitiesLibrary.Data;
using Xunit;

namespace UtilitiesLibrary.Tests
{
    public class CodePatternBuilderTests
    {
        /// <summary>
        /// Counters maps a counter token to its last used value. A missing token gives null, which
        /// the base treats as a new counter starting at initialValue.
        /// </summary>
        private class Builder : CodePatternBuilder
        {
            public Dictionary<string, long> Counters = new Dictionary<string, long>();

            public Builder(string xml) : base(xml) { }

            public override long? GetCurrentCounter(string token)
            {
                long value;
                return Counters.TryGetValue(token, out value) ? value : (long?)null;
            }
        }

        private static string Code(string body, Action<Builder> setup = null)
        {
            var builder = new Builder("<pattern>" + body + "</pattern>");
            setup?.Invoke(builder);
            // The check accepts whatever code is built first.
            return builder.GetCode(x => true);
        }

        [Fact]
        public void CodeFromParamsLiteralsAndCounter()
        {
            // Branch 12 filled to 4 gives "0012". The counter's token joins its inner literal and
            // param with '~' as "INV~12". Its stored 40 moves to 41, filled to 3 as "041", so the
            // code is "INV-" + "0012" + "041".
            var builder = new Builder("<pattern><literal>INV-</literal><param fillLength=\"4\">Branch</param><code initialValue=\"5\" fillLength=\"3\"><literal>INV</literal><param>Branch</param></code></pattern>");
            builder["Branch"] = 12;
            builder.Counters["INV~12"] = 40;

            Assert.Equal("INV-0012041", builder.GetCode(x => true));
            // Tokens records the counter value used for each token.
            Assert.Equal(41, builder.Tokens["INV~12"]);

            // A new counter starts at initialValue; each rejected try moves it on.
            var tries = new List<string>();
            var fresh = new Builder("<pattern><code initialValue=\"5\"><literal>K</literal></code></pattern>");
            // With nothing stored, the first try is initialValue 5. The check rejects 5 and 6,
            // then accepts 7.
            Assert.Equal("7", fresh.GetCode(x => { tries.Add(x); return tries.Count == 3; }));
            Assert.Equal(new[] { "5", "6", "7" }, tries);
        }

        [Fact]
        public void RetriesStopOnStaticPatternsAndFinalValue()
        {
            var builder = new Builder("<pattern><literal>A</literal></pattern>");
            // A pattern with no counter builds the same code every time, so a rejected try ends in
            // this exception instead of looping.
            Assert.Equal("Static pattern detected", Assert.Throws<Exception>(() => builder.GetCode(x => false)).Message);

            builder = new Builder("<pattern><code initialValue=\"1\" finalValue=\"3\"><literal>K</literal></code></pattern>");
            // finalValue 3 caps the counter, so rejecting every try ends in this exception.
            Assert.Equal("finalValue detected", Assert.Throws<Exception>(() => builder.GetCode(x => false)).Message);

            builder = new Builder("<pattern><code><code><literal>K</literal></code></code></pattern>");
            // A code element nested inside another code element is refused.
            Assert.Throws<InvalidOperationException>(() => builder.GetCode(x => true));
        }

        [Fact]
        public void CountersIgnoreFirstRandomPrefixAndSuffix()
        {
            // With ignoreFirst, a new counter's first value writes nothing, so the whole code is
            // empty.
            Assert.Equal("", Code("<code initialValue=\"1\" ignoreFirst=\"true\"><literal>K</literal></code>"));
            // The stored 6 moves to 7, and prefix and sufix wrap it. The XML escapes &lt; and &gt;
            // become < and >.
            Assert.Equal("<7>", Code("<code initialValue=\"1\"><prefix><literal>&lt;</literal></prefix><sufix><literal>&gt;</literal></sufix><literal>K</literal></code>", b => b.Counters["K"] = 6));

            // The asserted range 11..20 shows from is excluded and to is included.
            long value = long.Parse(Code("<code type=\"random\" from=\"10\" to=\"20\"><literal>R</literal></code>"));
            Assert.InRange(value, 11, 20);
        }

        [Fact]
        public void ParamsOfEveryType()
        {
            // true prints as TRUE and 2.5m as 2.5. Index 1 picks "b", and index -1 counts from the
            // end to "c". An unset parameter prints '?', and an empty one prints its missingChar.
            Assert.Equal("TRUE|2.5|b|c|?|x", Code("<param>Flag</param><literal>|</literal><param>Price</param><literal>|</literal><param index=\"1\">List</param><literal>|</literal><param index=\"-1\">List</param><literal>|</literal><param>Missing</param><literal>|</literal><param missingChar=\"x\">Empty</param>",
                b => { b["Flag"] = true; b["Price"] = 2.5m; b["List"] = new[] { "a", "b", "c" }; b["Empty"] = ""; }));

            var date = new DateTime(2024, 3, 7, 9, 5, 0);
            // A DateTime parameter D is read through suffixed names. D_Year4 gives 2024, D_Month
            // gives 3 without padding, and D_Year gives the two-digit 24.
            Assert.Equal("2024-3-24", Code("<param>D_Year4</param><literal>-</literal><param>D_Month</param><literal>-</literal><param>D_Year</param>", b => b["D"] = date));

            // The indexer throws for a value type it has no rule for, here a plain object.
            Assert.Throws<Exception>(() => new Builder("<p/>")["X"] = new object());
        }

        [Fact]
        public void FormulasSeeNumbersAndBools()
        {
            // Flag true counts as 1, so (1 + 1) * 10 = 20. List[1] is "3", 3 % 2 = 1, and - -1
            // adds 1, giving 20 + 1 + 1 = 22.
            Assert.Equal("22", Code("<set param=\"N\" formula=\"(Flag + Count) * 10 + List[1] % 2 - -1\"/><param>N</param>",
                b => { b["Flag"] = true; b["Count"] = 1; b["List"] = new[] { "4", "3" }; }));
            // A formula that cannot be evaluated leaves the parameter unset.
            Assert.Equal("?", Code("<set param=\"N\" formula=\"Name * 2\"/><param>N</param>", b => b["Name"] = "abc"));
            // An unknown name and an unclosed parenthesis likewise leave N unset.
            Assert.Equal("?", Code("<set param=\"N\" formula=\"Unknown + 1\"/><param>N</param>"));
            Assert.Equal("?", Code("<set param=\"N\" formula=\"(1 + 2\"/><param>N</param>"));
            // value sets the parameter directly, with no formula.
            Assert.Equal("7", Code("<set param=\"N\" value=\"7\"/><param>N</param>"));
        }

        [Fact]
        public void ConditionsChooseThePattern()
        {
            // The first block holds when its regex or its numeric test holds (mode "or"), and its
            // capture $1 becomes readable as a parameter. The second holds when Type does not
            // start with B. The trailing literal is written only when neither block is chosen.
            const string pattern = "<conditionalPattern><condition param=\"Type\" value=\"^A(\\d)$\"/><condition param=\"Size\" asValue=\"10\" asNumber=\"true\" isGreaterThan=\"true\" mode=\"or\"/><literal>X</literal><param>$1</param></conditionalPattern>"
                + "<conditionalPattern><condition param=\"Type\" value=\"^B\" negate=\"true\"/><literal>NOT-B</literal></conditionalPattern>"
                + "<literal>B</literal>";

            Assert.Equal("X7", Code(pattern, b => { b["Type"] = "A7"; b["Size"] = 1; }));
            // "C" fails the regex, but 11 is greater than 10 as a number. The first block is
            // chosen with nothing captured, so $1 prints '?'.
            Assert.Equal("X?", Code(pattern, b => { b["Type"] = "C"; b["Size"] = 11; }));
            // Both tests of the first block fail and Type is not B, so the negated second block is
            // chosen.
            Assert.Equal("NOT-B", Code(pattern, b => { b["Type"] = "C"; b["Size"] = 9; }));
            Assert.Equal("B", Code(pattern, b => { b["Type"] = "B"; b["Size"] = 9; }));
            // negate applies to its own condition only.
            Assert.Equal("Y", Code("<conditionalPattern><condition param=\"S\" value=\"^x$\" negate=\"true\"/><condition param=\"S\" value=\"^a$\"/><literal>Y</literal></conditionalPattern>", b => b["S"] = "a"));

            // Compared as text, "9" is greater than "10".
            Assert.Equal("Y", Code("<conditionalPattern><condition param=\"S\" asValue=\"10\" isGreaterThan=\"true\"/><literal>Y</literal></conditionalPattern>", b => b["S"] = "9"));
            // With a list holding "1" and "x", the condition fails, so nothing is written.
            Assert.Equal("", Code("<conditionalPattern><condition param=\"L\" value=\"^\\d$\"/><literal>Y</literal></conditionalPattern>", b => b["L"] = new[] { "1", "x" }));
            // A condition can wrap other conditions. ignoreCase makes "A" equal "a".
            Assert.Equal("Y", Code("<conditionalPattern><condition><condition param=\"S\" asValue=\"a\" ignoreCase=\"true\"/></condition><literal>Y</literal></conditionalPattern>", b => b["S"] = "A"));
        }

        [Fact]
        public void HashesInEveryModeAndTransforms()
        {
            string input = "<literal>123456789</literal>";
            // crc16 in hex gives BB3D for "123456789", and a hash with no type gives the CRC-32
            // value CBF43926.
            Assert.Equal("BB3D", Code("<hash type=\"crc16\" mode=\"hex\">" + input + "</hash>"));
            Assert.Equal("CBF43926", Code("<hash mode=\"hex\">" + input + "</hash>"));
            // Without a mode, the checksum is written in decimal: 188 is 0xBC, and 47933 is
            // 0xBB3D.
            Assert.Equal("188", Code("<hash type=\"crc8\">" + input + "</hash>"));
            // 0xCBF43926 is 3421780262, mod 100 leaves 62, and fillLength pads that to 20 digits.
            Assert.Equal("00000000000000000062", Code("<hash type=\"crc32\" mod=\"100\" fillLength=\"20\">" + input + "</hash>"));
            Assert.Equal("47933", Code("<hash type=\"crc16\">" + input + "</hash>"));
            // base64 encodes the four CRC bytes.
            Assert.Equal("y/Q5Jg==", Code("<hash type=\"crc32\" mode=\"base64\">" + input + "</hash>"));
            // base64web writes '-' and '_' and leaves off '=' padding, as the expected text shows.
            Assert.Equal("X-zrZv_IbzjZUnhsbWlsecLbwjndTpG0ZynXOif7V-k", Code("<hash type=\"sha256\" mode=\"base64web\"><literal>0</literal></hash>"));
            Assert.Equal("25F9E794323B453885F5181F1B624D0B", Code("<hash type=\"md5\">" + input + "</hash>"));
            // The longer digests are checked only by hex length: 20, 48 and 64 bytes.
            Assert.Equal(40, Code("<hash type=\"sha1\">" + input + "</hash>").Length);
            Assert.Equal(96, Code("<hash type=\"sha384\">" + input + "</hash>").Length);
            Assert.Equal(128, Code("<hash type=\"sha512\">" + input + "</hash>").Length);

            // reverse and flip together turn ABCDE into DEBCA.
            Assert.Equal("DEBCA", Code("<literal reverse=\"true\" flip=\"true\">ABCDE</literal>"));
        }

        [Fact]
        public void RegexAndSetCaptureGroups()
        {
            // The set's regex runs on Ref. Its named group year and its numbered group $1 become
            // parameters, and the nested set also runs, giving Copy.
            var builder = new Builder("<pattern><set param=\"Ref\" regex=\"^(?&lt;year&gt;\\d{4})-(\\d+)$\"><set param=\"Copy\" value=\"ok\"/></set><param>year</param><param>$1</param><param>Copy</param><regex><literal>^</literal><param>year</param></regex></pattern>");
            builder["Ref"] = "2024-15";

            Assert.Equal("202415ok", builder.GetCode(x => true));
            // The regex element fills RegularExpression from its children and adds nothing to the
            // code.
            Assert.Equal("^2024", builder.RegularExpression);
        }
    }
}
