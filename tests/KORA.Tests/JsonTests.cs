/*
 * Checks the Json helper that carries language-model traffic. Json.Obj builds an object from
 * alternating keys and values, Serialize writes it as compact text, Parse reads it back into
 * dictionaries, lists, long, double, bool and null, and Path walks keys and list indexes.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace KORA.Tests
{
    // The JSON that every language-model request and reply goes through.
    public class JsonTests
    {
        [Fact]
        public void SerializeAndParseRoundTrip()
        {
            var body = Json.Obj("model", "qwen3:8b", "temperature", 0.4, "stream", false, "none", null,
                "messages", new List<object> { Json.Obj("role", "user", "content", "\"따옴표\"\n\\ 탭\t") });
            string text = Json.Serialize(body);
            Assert.Equal("{\"model\":\"qwen3:8b\",\"temperature\":0.4,\"stream\":false,\"none\":null,"
                + "\"messages\":[{\"role\":\"user\",\"content\":\"\\\"따옴표\\\"\\n\\\\ 탭\\t\"}]}", text);
            object back = Json.Parse(text);
            Assert.Equal("\"따옴표\"\n\\ 탭\t", Json.Path(back, "messages", 0, "content"));
            Assert.Equal(0.4, Json.Path(back, "temperature"));
            // Path returns null for an index past the end of a list.
            Assert.Null(Json.Path(back, "messages", 1, "content"));
            // Path also returns null when it tries to index into a string.
            Assert.Null(Json.Path(back, "model", "x"));
        }

        [Fact]
        public void ParseNumbersEscapesAndErrors()
        {
            var o = (Dictionary<string, object>)Json.Parse(" { \"n\": -42, \"d\": 1.5e3, \"u\": \"\\u00e9\\/\", \"a\": [] , \"t\": true } ");
            // Whole numbers parse as long. A fraction or an exponent gives a double, so 1.5e3
            // becomes 1500.0.
            Assert.Equal(-42L, o["n"]);
            Assert.Equal(1500.0, o["d"]);
            Assert.Equal("é/", o["u"]);
            Assert.Empty((List<object>)o["a"]);
            Assert.Equal(true, o["t"]);
            // An unterminated object throws FormatException, and so does text left over after the
            // value.
            Assert.Throws<FormatException>(() => Json.Parse("{\"a\": 1"));
            Assert.Throws<FormatException>(() => Json.Parse("[1] 2"));
        }
    }
}
