/*
 * Registers LongToStringJsonConverter for reading JSON into string values and checks that an
 * integer such as 3600 becomes the text "3600", a quoted string passes unchanged, and a fraction
 * such as 12.5 throws InvalidOperationException with the converter's message.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using PassMan.Client;
using Xunit;

namespace PassManClient.Tests
{
    public class LongToStringJsonConverterTests
    {
        private static Dictionary<string, string> Read(string json)
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new LongToStringJsonConverter());
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json, options);
        }

        [Fact]
        public void NumberBecomesItsTextAndQuotedTextPasses()
        {
            var values = Read("{\"expires_in\": 3600, \"access_token\": \"abc\"}");
            Assert.Equal("3600", values["expires_in"]);
            Assert.Equal("abc", values["access_token"]);
        }

        [Fact]
        public void FractionIsRefused()
        {
            Assert.Equal("'12.5' is not a correct expected value!", Assert.Throws<InvalidOperationException>(() => Read("{\"expires_in\": 12.5}")).Message);
        }
    }
}
