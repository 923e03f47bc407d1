/*
 * Checks LicenseCore's activation requests and license envelopes through their public calls. A
 * request built by CreateRequest must parse back through ParseRequest, even after its case and
 * dash layout are changed. Altered, malformed or oversized requests must fail with fixed message
 * prefixes. Verify is tested only on its rejection paths, the last of them being the error raised
 * when no verification key is available.
 */
using System;
using BrineRo.Licensing;
using Xunit;

namespace BrineRo.Tests
{
    public sealed class LicensingTests
    {
        /// <summary>
        /// The value mixes lower- and upper-case hex digits, and the round-trip assertions expect
        /// ParseRequest to return it upper-cased.
        /// </summary>
        const string Device = "CBD3-00112233445566778899aabbccddeeff00112233445566778899AABBCCDDEEFF";

        [Fact]
        public void RequestsRoundTripWithAndWithoutAPlan()
        {
            ActivationRequest plain = LicenseCore.ParseRequest(LicenseCore.CreateRequest("brinero-tools", "1", Device));
            // A request made without a plan parses back with Plan set to null, not an empty
            // string.
            Assert.Equal(new[] { "brinero-tools", "1", Device.ToUpperInvariant(), null }, new[] { plain.Product, plain.Major, plain.Device, plain.Plan });
            string request = LicenseCore.CreateRequest("brinero-tools", "12", Device, "annual");
            Assert.StartsWith("CBREQ-", request);
            // Lower-casing the prefix and body and turning every dash into a space and a newline
            // still parses, so ParseRequest ignores case, dashes and that whitespace.
            ActivationRequest annual = LicenseCore.ParseRequest("cbreq-" + request.Substring(6).ToLowerInvariant().Replace("-", " \n"));
            Assert.Equal(new[] { "brinero-tools", "12", Device.ToUpperInvariant(), "annual" }, new[] { annual.Product, annual.Major, annual.Device, annual.Plan });
            Assert.Equal("perpetual", LicenseCore.ParseRequest(LicenseCore.CreateRequest("brinero-tools", "1", Device, "perpetual")).Plan);
            // ProductName turns the dashed identifier into capitalised words, as this expected
            // value shows.
            Assert.Equal("BrineRo Cad Kit", LicenseCore.ProductName("brinero-cad-kit"));
        }

        /// <summary>
        /// Record.Exception returns null when nothing is thrown, so a call that unexpectedly
        /// succeeds fails the test here with a NullReferenceException.
        /// </summary>
        static string Message(Action action) => Record.Exception(action).Message;

        [Fact]
        public void RequestsThatWereChangedOrMistypedAreRejected()
        {
            // Only the plans accepted above ("annual", "perpetual" or none) pass, and "monthly" is
            // refused when the request is created.
            Assert.IsType<ArgumentException>(Record.Exception(() => LicenseCore.CreateRequest("brinero-tools", "1", Device, "monthly")));
            Assert.StartsWith("Paste the complete activation request", Message(() => LicenseCore.CreateRequest("brinero-tools", "1", "CBD3-1234")));
            Assert.StartsWith("Paste the complete activation request", Message(() => LicenseCore.ParseRequest("CBR3|Brinero Tools|1|" + Device)));
            // Dropping the six-character "CBREQ-" prefix and the dashes leaves the bare encoded
            // text, so index 40 is the 41st encoded character.
            string raw = LicenseCore.CreateRequest("brinero-tools", "1", Device).Substring(6).Replace("-", "");
            // The swap between 'A' and 'B' keeps the character valid, so only the checksum can
            // catch the change.
            string changed = raw.Substring(0, 40) + (raw[40] == 'A' ? 'B' : 'A') + raw.Substring(41);
            Assert.StartsWith("Activation request checksum failed.", Message(() => LicenseCore.ParseRequest("CBREQ-" + changed)));
            // 'U' is outside the accepted alphabet and fails before any checksum test.
            Assert.StartsWith("Invalid activation request character.", Message(() => LicenseCore.ParseRequest("CBREQ-" + raw.Substring(0, 40) + "U" + raw.Substring(41))));
            Assert.StartsWith("Invalid activation request format.", Message(() => LicenseCore.ParseRequest("CBREQ-" + raw + "0")));
            // Cutting the text to 50 characters and adding one extra character are told apart by
            // message: the extra one gives a format error, the cut gives the length one.
            Assert.StartsWith("Activation request is incomplete or too long.", Message(() => LicenseCore.ParseRequest("CBREQ-" + raw.Substring(0, 50))));
            // 1100 zeros get this exact message, with no decoding error reported first.
            Assert.Equal("Activation request is too long.", Message(() => LicenseCore.ParseRequest("CBREQ-" + new string('0', 1100))));
        }

        /// <summary>
        /// Uses the shared Device, LicenseCore.Product, major version "1" and today's date, and
        /// returns the thrown exception, or null when nothing is thrown.
        /// </summary>
        static Exception Verify(string text) => Record.Exception(() => LicenseCore.Verify(text, Device, LicenseCore.Product, "1", DateTime.Today));

        [Fact]
        public void VerifyRejectsABadEnvelopeAndHasNoKeyToCheckAGoodOne()
        {
            // The root element name and the schema attribute must both match: a wrong name or a
            // wrong schema gives the same message.
            Assert.Equal("Unsupported license format.", Verify("<license schema=\"3\"><payload/><signature/></license>").Message);
            Assert.Equal("Unsupported license format.", Verify("<brinero-license schema=\"2\"><payload/><signature/></brinero-license>").Message);
            // A repeated payload element is rejected as an invalid field.
            Assert.Equal("Invalid license field: payload", Verify("<brinero-license schema=\"3\"><payload>AA==</payload><payload>AA==</payload></brinero-license>").Message);
            // A Base64 decoding failure surfaces as a FormatException, not wrapped in a license
            // error.
            Assert.IsType<FormatException>(Verify("<brinero-license schema=\"3\"><payload>not base64!</payload><signature>AA==</signature></brinero-license>"));
            // A document type declaration with an entity is refused by the XML reader itself.
            Assert.IsType<System.Xml.XmlException>(Verify("<!DOCTYPE x [<!ENTITY e \"e\">]><brinero-license/>"));
            // A well-formed envelope gets as far as the key lookup, and with no key available in
            // this run it stops there.
            Exception missingKey = Verify("<brinero-license schema=\"3\"><payload>AA==</payload><signature>AA==</signature></brinero-license>");
            Assert.IsType<InvalidOperationException>(missingKey);
            Assert.Equal("Missing license verification key.", missingKey.Message);
        }
    }
}
