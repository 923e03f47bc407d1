/*
 * Builds and reads device-bound activation requests and signed licenses for BrineRo products.
 * Device derives a code from the Windows machine GUID. CreateRequest packs a product, major
 * version, optional plan and that code into a checksummed base-32 request, and ParseRequest, with
 * DecodeRequest, turns such a request, its pipe-separated text or a bare device code back into an
 * ActivationRequest. Sign wraps a Grant's XML payload with an RSA SHA-256 signature, and Verify
 * checks that signature against the embedded public key before it reads any grant field, then
 * matches device, product, major version and dates. Import stores a verified file at Store, and
 * Current verifies that file again on each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace BrineRo.Licensing {
    /// <summary>
    /// Product and Major stay null when only a legacy device code was given, and Plan stays null
    /// unless the request was in the CBR4 form.
    /// </summary>
    public sealed class ActivationRequest { public string Device, Product, Major, Plan; }
    public sealed class Grant {
        /// <summary>
        /// Products holds a comma-separated list of product slugs; Expires is set by Verify only
        /// for annual plans, so perpetual grants keep the default DateTime.
        /// </summary>
        public string Id, Customer, Device, Plan, Products, Major;
        public DateTime Issued, Expires;
        public string Summary { get { return Customer + " | " + Plan + " | " + Products + " | " + (Plan == "annual" ? "Expires: " + Expires.ToString("yyyy-MM-dd") : "No expiration"); } }
    }

    public static class LicenseCore {
        public const string Product = "brinero-tools";
        /// <summary>
        /// Thirty-two symbols, one for each 5-bit group; the letters I, L, O and U are absent, so
        /// DecodeRequest rejects them.
        /// </summary>
        const string RequestAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// Maps the two known slugs to fixed display names, returns null as an empty string and
        /// returns any slug without the "brinero-" prefix unchanged.
        /// </summary>
        public static string ProductName(string product) { return product == Product ? "BrineRo Tools" : product == "brinero-vault" ? "BrineRo Vault" : product != null && product.StartsWith("brinero-", StringComparison.Ordinal) ? "BrineRo " + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(product.Substring(9).Replace('-', ' ')) : product ?? ""; }
        public static string CreateRequest(string product, string major, string device) { return CreateRequest(product, major, device, null); }
        public static string CreateRequest(string product, string major, string device, string plan) {
            // A null plan produces the shorter format-1 request, which carries no plan byte.
            if (plan != null && plan != "annual" && plan != "perpetual") throw new ArgumentException("Invalid requested plan.");
            string canonical = "CBR3|" + product + "|" + major + "|" + device;
            // Passing the canonical text through ParseRequest applies the same product, major and
            // device checks used for incoming requests, and uppercases the device before hex
            // decoding.
            ActivationRequest parsed = ParseRequest(canonical);
            byte[] p = Encoding.ASCII.GetBytes(parsed.Product), m = Encoding.ASCII.GetBytes(parsed.Major);
            int headerLength = plan == null ? 3 : 4;
            // The layout is a header (format, product length, major length, plus a plan byte in
            // format 2), product ASCII, major ASCII, 32 device bytes and a 4-byte checksum; for
            // "brinero-tools", major "1" and no plan this is 3 + 13 + 1 + 32 + 4 = 53 bytes.
            byte[] bytes = new byte[headerLength + p.Length + m.Length + 32 + 4];
            bytes[0] = plan == null ? (byte)1 : (byte)2; bytes[1] = (byte)p.Length; bytes[2] = (byte)m.Length; if (plan != null) bytes[3] = plan == "annual" ? (byte)1 : (byte)2;
            Array.Copy(p, 0, bytes, headerLength, p.Length); Array.Copy(m, 0, bytes, headerLength + p.Length, m.Length);
            // Skips the "CBD3-" prefix and turns each pair of hex digits into one byte.
            for (int i = 0; i < 32; i++) bytes[headerLength + p.Length + m.Length + i] = Convert.ToByte(parsed.Device.Substring(5 + i * 2, 2), 16);
            // The checksum is the first four bytes of the SHA-256 of everything before it, which
            // DecodeRequest recomputes to catch mistyped requests.
            using (SHA256 sha = SHA256.Create()) Array.Copy(sha.ComputeHash(bytes, 0, bytes.Length - 4), 0, bytes, bytes.Length - 4, 4);
            StringBuilder bits = new StringBuilder(); int have = 0, value = 0;
            // Bits are emitted most significant first, five at a time, so fewer than five remain
            // pending after each byte.
            foreach (byte b in bytes) { value = (value << 8) | b; have += 8; while (have >= 5) { have -= 5; bits.Append(RequestAlphabet[(value >> have) & 31]); } }
            // Leftover bits are padded with zeros on the right: 53 bytes are 424 bits, giving 84
            // full symbols plus one padded symbol, 85 in all.
            if (have > 0) bits.Append(RequestAlphabet[(value << (5 - have)) & 31]);
            StringBuilder grouped = new StringBuilder("CBREQ-");
            // The dashes between groups of five symbols are stripped again by DecodeRequest.
            for (int i = 0; i < bits.Length; i++) { if (i > 0 && i % 5 == 0) grouped.Append('-'); grouped.Append(bits[i]); }
            return grouped.ToString();
        }
        static string DecodeRequest(string text) {
            // Drops the six-character "CBREQ-" prefix, then all whitespace and dashes, so grouping
            // and line breaks from copying do not matter, and uppercasing accepts lowercase input.
            string encoded = Regex.Replace(text.Substring(6), "[\\s-]", "").ToUpperInvariant();
            // 64 symbols are 320 bits, exactly the 40-byte minimum checked below.
            if (encoded.Length < 64 || encoded.Length > 200) throw new InvalidDataException("Activation request is incomplete or too long. Copy it again from the app.");
            List<byte> bytes = new List<byte>(); int have = 0, value = 0;
            // Reverses the encoder: each symbol adds five bits, and a byte is emitted whenever
            // eight are pending.
            foreach (char c in encoded) { int n = RequestAlphabet.IndexOf(c); if (n < 0) throw new InvalidDataException("Invalid activation request character. Copy the request again."); value = (value << 5) | n; have += 5; if (have >= 8) { have -= 8; bytes.Add((byte)((value >> have) & 255)); } }
            var all = bytes.ToArray(); int header = all.Length > 0 && all[0] == 2 ? 4 : 3;
            // Nonzero padding bits and any symbol count other than ceil(bytes × 8 / 5) are
            // rejected, so each byte sequence has one accepted spelling; the length test comes
            // before the header reads, and the length fields must then account for every byte.
            if ((have > 0 && (value & ((1 << have) - 1)) != 0) || encoded.Length != (all.Length * 8 + 4) / 5 || all.Length < 40 || (all[0] != 1 && all[0] != 2) || all[1] < 1 || all[1] > 64 || all[2] < 1 || all[2] > 6 || all.Length != header + all[1] + all[2] + 32 + 4 || (header == 4 && all[3] != 1 && all[3] != 2)) throw new InvalidDataException("Invalid activation request format. Copy the complete request again.");
            // Only the first four digest bytes are compared, matching what CreateRequest stored.
            using (SHA256 sha = SHA256.Create()) { byte[] digest = sha.ComputeHash(all, 0, all.Length - 4); for (int i = 0; i < 4; i++) if (all[all.Length - 4 + i] != digest[i]) throw new InvalidDataException("Activation request checksum failed. The code was changed or copied incorrectly."); }
            string p = Encoding.ASCII.GetString(all, header, all[1]), m = Encoding.ASCII.GetString(all, header + all[1], all[2]), device = "CBD3-" + BitConverter.ToString(all, header + all[1] + all[2], 32).Replace("-", "");
            // Rebuilds the pipe-separated text so that ParseRequest runs its usual checks on the
            // decoded fields too: format 2 becomes CBR4 with the plan before the device, and
            // format 1 becomes CBR3.
            return header == 4 ? "CBR4|" + p + "|" + m + "|" + (all[3] == 1 ? "annual" : "perpetual") + "|" + device : "CBR3|" + p + "|" + m + "|" + device;
        }
        public static ActivationRequest ParseRequest(string text) {
            text = (text ?? "").Trim();
            // This limit applies before decoding, while the 256 limit below applies to the pipe
            // text, including the text that DecodeRequest produced.
            if (text.Length > 1024) throw new InvalidDataException("Activation request is too long.");
            if (text.StartsWith("CBREQ-", StringComparison.OrdinalIgnoreCase)) text = DecodeRequest(text);
            // Legacy device codes remain accepted for older tooling.
            if (Regex.IsMatch(text, @"\ACBD3-[A-Fa-f0-9]{64}\z", RegexOptions.IgnoreCase)) return new ActivationRequest { Device = text.ToUpperInvariant() };
            if (text.Length > 256) throw new InvalidDataException("Activation request is too long.");
            string[] parts = text.Split('|');
            // CBR4 has five parts with the plan third and CBR3 has four, so the device is always
            // the last part.
            bool annualCapable = parts.Length == 5 && parts[0] == "CBR4";
            // Product must be a lowercase slug of dash-separated alphanumeric runs of at most 64
            // characters, major must be 1 to 6 digits such as "1", and device must be CBD3- plus
            // 64 hex digits in either case.
            if ((!annualCapable && (parts.Length != 4 || parts[0] != "CBR3")) || !Regex.IsMatch(parts[1], @"\A[a-z0-9]+(?:-[a-z0-9]+)*\z") || parts[1].Length > 64 || !Regex.IsMatch(parts[2], @"\A[0-9]{1,6}\z") || !Regex.IsMatch(parts[parts.Length - 1], @"\ACBD3-[A-Fa-f0-9]{64}\z") || (annualCapable && parts[3] != "annual" && parts[3] != "perpetual"))
                throw new InvalidDataException("Paste the complete activation request copied from a BrineRo app, or a legacy CBD3 device code.");
            // Uppercasing the device lets it compare equal to Device's output and to the device
            // field that Verify checks.
            return new ActivationRequest { Product = parts[1], Major = parts[2], Device = parts[parts.Length - 1].ToUpperInvariant(), Plan = annualCapable ? parts[3] : null };
        }
        /// <summary>
        /// This per-user path is written by Import and read by Current.
        /// </summary>
        public static string Store { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineRo", "Licenses", Product + ".brinero-license"); } }
        public static string Device() {
            // Read a .NET 4 HKLM value from a 32-bit AutoCAD process on 64-bit Windows.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                // A missing key or an empty value both end in the exception below.
                string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                if (String.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException("Cannot read Windows device identity.");
                // Hashes the trimmed, lowercased GUID with a fixed prefix, giving "CBD3-" plus 64
                // uppercase hex digits, the exact form that Verify's device check requires.
                using (SHA256 sha = SHA256.Create()) return "CBD3-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("BrineRo-device-v3|" + guid.Trim().ToLowerInvariant()))).Replace("-", "");
            }
        }
        /// <summary>
        /// With PersistKeyInCsp off, the key imported through FromXmlString is not kept in the key
        /// container once the provider is disposed.
        /// </summary>
        public static RSACryptoServiceProvider Rsa() { return new RSACryptoServiceProvider(3072, new CspParameters(24)) { PersistKeyInCsp = false }; }
        public static string PublicKey() {
            // The verification key is RSA key XML embedded in this assembly and is read by Verify
            // through FromXmlString.
            using (var stream = typeof(LicenseCore).Assembly.GetManifestResourceStream("BrineRo.Licensing.PublicKey.xml"))
            {
                if (stream == null) throw new InvalidOperationException("Missing license verification key.");
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
        static XElement Parse(string text) {
            if (text == null || text.Length > 256 * 1024) throw new InvalidDataException("License is too large.");
            // Size is capped both before and during parsing, DTDs are refused and no resolver is
            // set, so entity definitions and external references are not processed.
            XmlReaderSettings safe = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 256 * 1024 };
            using (XmlReader reader = XmlReader.Create(new StringReader(text), safe)) return XElement.Load(reader);
        }
        /// <summary>
        /// Requires exactly one element with that name and only text inside it, so a missing,
        /// repeated or nested field fails; the text may still be empty.
        /// </summary>
        static string Field(XElement x, string name) { XElement[] e = x.Elements(name).ToArray(); if (e.Length != 1 || e[0].HasElements) throw new InvalidDataException("Invalid license field: " + name); return e[0].Value; }
        /// <summary>
        /// Accepts only the exact yyyy-MM-dd form; anything else throws FormatException.
        /// </summary>
        static DateTime Date(string text) { return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None); }
        /// <summary>
        /// Fixed element order and unformatted output determine the bytes that get signed; expires
        /// is empty for every plan except annual, which is what Verify requires of perpetual
        /// grants.
        /// </summary>
        public static byte[] Payload(Grant g) { return Encoding.UTF8.GetBytes(new XElement("grant", new XAttribute("schema", "3"), new XElement("id", g.Id), new XElement("customer", g.Customer), new XElement("device", g.Device), new XElement("products", g.Products), new XElement("plan", g.Plan), new XElement("major", g.Major), new XElement("issued", g.Issued.ToString("yyyy-MM-dd")), new XElement("expires", g.Plan == "annual" ? g.Expires.ToString("yyyy-MM-dd") : "")).ToString(SaveOptions.DisableFormatting)); }
        public static string Sign(Grant g, string privateKey) {
            byte[] body = Payload(g), signature;
            using (RSACryptoServiceProvider rsa = Rsa()) { rsa.FromXmlString(privateKey); signature = rsa.SignData(body, CryptoConfig.MapNameToOID("SHA256")); }
            // The payload travels as base64, so the signed bytes come back unchanged however the
            // outer XML is reformatted.
            return new XElement("brinero-license", new XAttribute("schema", "3"), new XElement("payload", Convert.ToBase64String(body)), new XElement("signature", Convert.ToBase64String(signature))).ToString();
        }
        public static Grant Verify(string text, string device, string product, string major, DateTime today) {
            XElement outer = Parse(text);
            // Exactly two children are allowed, and the Field calls below then require them to be
            // one payload and one signature.
            if (outer.Name != "brinero-license" || (string)outer.Attribute("schema") != "3" || outer.Elements().Count() != 2) throw new InvalidDataException("Unsupported license format.");
            byte[] body = Convert.FromBase64String(Field(outer, "payload")), signature = Convert.FromBase64String(Field(outer, "signature"));
            using (RSACryptoServiceProvider rsa = Rsa())
            {
                rsa.FromXmlString(PublicKey());
                // The raw payload bytes are checked before they are parsed, so grant fields are
                // only ever read from a payload that verified.
                if (!rsa.VerifyData(body, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Invalid license signature. The file was changed or issued by another key.");
            }
            // The count of eight, together with the eight Field lookups that each need a single
            // match, means the payload has exactly these elements and no others.
            XElement data = Parse(Encoding.UTF8.GetString(body)); if (data.Name != "grant" || (string)data.Attribute("schema") != "3" || data.Elements().Count() != 8) throw new InvalidDataException("Invalid license payload.");
            Grant g = new Grant { Id = Field(data, "id"), Customer = Field(data, "customer"), Device = Field(data, "device"), Products = Field(data, "products"), Plan = Field(data, "plan"), Major = Field(data, "major"), Issued = Date(Field(data, "issued")) };
            if (String.IsNullOrWhiteSpace(g.Id) || String.IsNullOrWhiteSpace(g.Customer)) throw new InvalidDataException("Missing license identity.");
            // The comparison is exact and case-sensitive against the caller's device code.
            if (!Regex.IsMatch(g.Device, @"\ACBD3-[A-F0-9]{64}\z") || g.Device != device) throw new InvalidDataException("This license belongs to a different device.");
            // Each listed product must be a well-formed slug and the requested one must be among
            // them; for example, "brinero-tools,brinero-vault" passes for brinero-tools.
            string[] products = g.Products.Split(','); if (products.Any(p => !Regex.IsMatch(p, @"\A[a-z0-9]+(?:-[a-z0-9]+)*\z")) || !products.Contains(product)) throw new InvalidDataException("This license does not include " + product + ".");
            // "*" covers every major version.
            if (g.Major != "*" && g.Major != major) throw new InvalidDataException("This license does not include this major version.");
            // Only dates are compared, so a license issued today is accepted.
            if (g.Issued.Date > today.Date) throw new InvalidDataException("License is not valid yet. Check the Windows date.");
            string expires = Field(data, "expires");
            if (g.Plan == "annual") {
                g.Expires = Date(expires);
                if (g.Expires < g.Issued) throw new InvalidDataException("Invalid license dates.");
                // The expiry day itself is still valid, and the check fails from the following
                // day.
                if (today.Date > g.Expires.Date) throw new InvalidDataException("License expired on " + g.Expires.ToString("yyyy-MM-dd") + ".");
            } else if (g.Plan != "perpetual" || expires != "") {
                // Reached for a perpetual grant with a non-empty expires field, or for any plan
                // name other than annual and perpetual.
                throw new InvalidDataException("Invalid license plan.");
            }
            return g;
        }
        /// <summary>
        /// Any failure, including an unreadable registry value or file, becomes the reason and a
        /// false result instead of an exception; the major version is fixed at "1".
        /// </summary>
        public static bool Current(out Grant grant, out string reason) { grant = null; try { if (!File.Exists(Store)) { reason = "Not activated"; return false; } grant = Verify(File.ReadAllText(Store), Device(), Product, "1", DateTime.Today); reason = grant.Summary; return true; } catch (Exception e) { reason = e.Message; return false; } }
        /// <summary>
        /// Verification runs before anything is written, so an invalid file leaves any stored
        /// license in place.
        /// </summary>
        public static Grant Import(string file) { string source = File.ReadAllText(file); Grant g = Verify(source, Device(), Product, "1", DateTime.Today);
            Directory.CreateDirectory(Path.GetDirectoryName(Store));
            // The temporary file sits beside Store, so the replace or move stays within one
            // directory.
            string tempStore = Store + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // The original text is stored unchanged, so Current later verifies the same signed
                // bytes.
                File.WriteAllText(tempStore, source, Encoding.UTF8);
                // File.Replace needs an existing target and keeps no backup here, so File.Move
                // handles the first import.
                if (File.Exists(Store)) File.Replace(tempStore, Store, null);
                else File.Move(tempStore, Store);
            } finally { if (File.Exists(tempStore)) File.Delete(tempStore); }
            // If writing or moving fails, the finally block deletes the temporary file and the
            // exception propagates to the caller.
            return g; }
    }
}
