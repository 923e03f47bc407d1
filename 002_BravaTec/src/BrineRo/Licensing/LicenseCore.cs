/*
 * Builds and reads activation requests and checks signed license files. CreateRequest validates
 * its inputs through ParseRequest, packs them into a byte record ending in a truncated SHA-256
 * checksum, and writes that record as grouped base-32 text. ParseRequest reverses this through
 * DecodeRequest, and also accepts the pipe-separated form or a bare device code. Sign wraps a
 * Grant's XML payload and its RSA signature in an envelope. Verify checks that signature against
 * the embedded public key before it tests the device, product, major version and dates. Current
 * and Import both verify against Device() and major "1", and Import writes to Store only after
 * verification succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace BrineRo.Licensing {
/// <summary>
/// Product, Major and Plan stay null when only a bare device code was pasted, and Plan is also null
/// for a CBR3 request.
/// </summary>
public sealed class ActivationRequest {
  public string Device;
  public string Product;
  public string Major;
  public string Plan;
}

public sealed class Grant {
  public string Id;
  public string Customer;
  public string Device;
  public string Plan;
  public string Products;
  public string Major;
  public DateTime Issued;
  public DateTime Expires;
  /// <summary>
  /// Only the annual plan shows its expiry date, because Verify leaves Expires unset for perpetual
  /// grants.
  /// </summary>
  public string Summary {
    get {
      return Customer + " | " + Plan + " | " + Products + " | " + (Plan == "annual" ? "Expires: " + Expires.ToString("yyyy-MM-dd") : "No expiration");
    }
  }
}

public static class LicenseCore {
  public const string Product = "brinero-tools";

  // Crockford-style alphabet (no I/L/O/U).
  private const string RequestAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

  public static string ProductName(string product) {
    if (product == "brinero-tools") return "BrineRo Tools";
    if (product == "brinero-vault") return "BrineRo Vault";
    if (product != null && product.StartsWith("brinero-", StringComparison.Ordinal)) {
      return "BrineRo " + CultureInfo.InvariantCulture.TextInfo.ToTitleCase(product.Substring(8).Replace('-', ' '));
    }
    return product ?? "";
  }

  public static string CreateRequest(string product, string major, string device) {
    return CreateRequest(product, major, device, null);
  }

  /// <summary>
  /// A null plan produces a version 1 record with a 3-byte header, while annual or perpetual
  /// produces a version 2 record with a 4-byte header. Running the text through ParseRequest first
  /// applies its product, major and device rules, and also uppercases the device hex.
  /// </summary>
  public static string CreateRequest(string product, string major, string device, string plan) {
    if (plan != null && plan != "annual" && plan != "perpetual") throw new ArgumentException("Invalid requested plan.");
    ActivationRequest value = ParseRequest("CBR3|" + product + "|" + major + "|" + device);
    byte[] p = Encoding.ASCII.GetBytes(value.Product), m = Encoding.ASCII.GetBytes(value.Major);
    int h = plan == null ? 3 : 4;
    byte[] data = new byte[h + p.Length + m.Length + 32 + 4];
    data[0] = (byte)(plan == null ? 1 : 2); data[1] = (byte)p.Length; data[2] = (byte)m.Length;
    if (plan != null) data[3] = (byte)(plan == "annual" ? 1 : 2);
    Array.Copy(p, 0, data, h, p.Length); Array.Copy(m, 0, data, h + p.Length, m.Length);
    // The device is read from the text after the 5-character "CBD3-" prefix, as 32 hex pairs
    // giving 32 raw bytes.
    for (int i = 0; i < 32; i++) data[h + p.Length + m.Length + i] = Convert.ToByte(value.Device.Substring(5 + i * 2, 2), 16);
    // The last 4 bytes hold the first 4 bytes of the SHA-256 hash of everything before them.
    using (SHA256 sha = SHA256.Create()) { Array.Copy(sha.ComputeHash(data, 0, data.Length - 4), 0, data, data.Length - 4, 4); }

    StringBuilder b = new StringBuilder();
    int bits = 0, v = 0;
    // Example: "brinero-tools", major "1" and no plan give 3+13+1+32+4 = 53 bytes, or 424 bits.
    // That makes 84 full 5-bit characters with 4 bits left over. The shift pushes old bits out of
    // the int, but the & 31 mask reads only the newest bits, so nothing is lost.
    foreach (byte x in data) {
      v = (v << 8) | x; bits += 8;
      while (bits >= 5) { bits -= 5; b.Append(RequestAlphabet[(v >> bits) & 31]); }
    }
    // The leftover bits are padded with zeros on the right to fill one more character, giving 85
    // characters in the example. DecodeRequest requires these padding bits to be zero.
    if (bits > 0) b.Append(RequestAlphabet[(v << (5 - bits)) & 31]);
    StringBuilder grouped = new StringBuilder("CBREQ-");
    // The characters are split into dash-separated groups of five after the "CBREQ-" prefix. For
    // 85 characters that makes 17 groups.
    for (int i = 0; i < b.Length; i++) { if (i > 0 && i % 5 == 0) grouped.Append('-'); grouped.Append(b[i]); }
    return grouped.ToString();
  }

  private static string DecodeRequest(string text) {
    // Dropping the 6-character prefix and any whitespace or dashes means a code that was
    // re-wrapped or retyped in lowercase still decodes.
    string raw = Regex.Replace(text.Substring(6), @"[\s-]", "").ToUpperInvariant();
    if (raw.Length < 64 || raw.Length > 200) throw new InvalidDataException("Activation request is incomplete or too long. Copy it again from the app.");
    var bytes = new List<byte>(); int bits = 0, value = 0;
    foreach (char c in raw) {
      int n = RequestAlphabet.IndexOf(c);
      if (n < 0) throw new InvalidDataException("Invalid activation request character. Copy the request again.");
      value = (value << 5) | n; bits += 5;
      if (bits >= 8) { bits -= 8; bytes.Add((byte)((value >> bits) & 255)); }
    }

    byte[] data = bytes.ToArray();
    int headerSize = data.Length > 0 && data[0] == 2 ? 4 : 3;
    // The character count must be exactly the one the encoder produces for this many bytes, and no
    // bits may be left over. The length bytes must fit the limits ParseRequest enforces: product 1
    // to 64 characters, major 1 to 6 digits. The total must match the header, both lengths, 32
    // device bytes and 4 checksum bytes.
    if (raw.Length != (data.Length * 8 + 4) / 5 || (bits > 0 && (value & ((1 << bits) - 1)) != 0) || data.Length < 40 || (data[0] != 1 && data[0] != 2) || data[1] < 1 || data[1] > 64 || data[2] < 1 || data[2] > 6 || data.Length != headerSize + data[1] + data[2] + 32 + 4 || (headerSize == 4 && data[3] != 1 && data[3] != 2)) throw new InvalidDataException("Invalid activation request format. Copy the complete request again.");
    using (SHA256 sha = SHA256.Create()) {
      byte[] hash = sha.ComputeHash(data, 0, data.Length - 4);
      for (int i = 0; i < 4; i++) if (data[data.Length - 4 + i] != hash[i]) throw new InvalidDataException("Activation request checksum failed. The code was changed or copied incorrectly.");
    }
    string product = Encoding.ASCII.GetString(data, headerSize, data[1]);
    string major = Encoding.ASCII.GetString(data, headerSize + data[1], data[2]);
    string device = "CBD3-" + BitConverter.ToString(data, headerSize + data[1] + data[2], 32).Replace("-", "");
    // The result is the pipe-separated text, which ParseRequest then validates like a typed-in
    // request.
    return headerSize == 4 ? "CBR4|" + product + "|" + major + "|" + (data[3] == 1 ? "annual" : "perpetual") + "|" + device : "CBR3|" + product + "|" + major + "|" + device;
  }

  public static ActivationRequest ParseRequest(string text) {
    text = (text ?? "").Trim();
    // The 1024 limit runs before decoding, and the 256 limit runs on the pipe form after any
    // decoding.
    if (text.Length > 1024) throw new InvalidDataException("Activation request is too long.");
    if (text.StartsWith("CBREQ-", StringComparison.OrdinalIgnoreCase)) text = DecodeRequest(text);
    if (Regex.IsMatch(text, @"\ACBD3-[A-Fa-f0-9]{64}\z", RegexOptions.IgnoreCase)) return new ActivationRequest { Device = text.ToUpperInvariant() };
if (text.Length > 256) throw new InvalidDataException("Activation request is too long.");
    string[] p = text.Split('|');
    bool request4 = p.Length == 5 && p[0] == "CBR4";
    // The device is always the last field, so p[p.Length - 1] works for both the four-part CBR3
    // layout and the five-part CBR4 layout.
    if (!request4 && (p.Length != 4 || p[0] != "CBR3") || !Regex.IsMatch(p[1], @"\A[a-z0-9]+(?:-[a-z0-9]+)*\z") || p[1].Length > 64 || !Regex.IsMatch(p[2], @"\A[0-9]{1,6}\z") || !Regex.IsMatch(p[p.Length - 1], @"\ACBD3-[A-Fa-f0-9]{64}\z") || (request4 && p[3] != "annual" && p[3] != "perpetual")) throw new InvalidDataException("Paste the complete activation request copied from a BrineRo app, or a legacy CBD3 device code.");
    return new ActivationRequest { Product = p[1], Major = p[2], Device = p[p.Length - 1].ToUpperInvariant(), Plan = request4 ? p[3] : null };
  }

  public static string Store {
    get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineRo", "Licenses", "brinero-tools.brinero-license"); }
  }

  public static string Device() {
    // Opening the 64-bit registry view makes a 32-bit process read the same key as a 64-bit one.
    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
      using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
        string id = key == null ? null : key.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Cannot read Windows device identity.");
        // Trimming and lowercasing the id before hashing keeps the fingerprint stable. The output
        // is "CBD3-" plus 64 uppercase hex digits, which is the only form Verify's device pattern
        // accepts.
        using (SHA256 sha = SHA256.Create()) return "CBD3-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("BrineRo-device-v3|" + id.Trim().ToLowerInvariant()))).Replace("-", "");
      }
    }
  }

  public static RSACryptoServiceProvider Rsa() {
    // Use the Microsoft enhanced RSA/AES provider directly.
    return new RSACryptoServiceProvider(3072, new CspParameters(24)) { PersistKeyInCsp = false };
  }

  public static string PublicKey() {
    using (Stream s = typeof(LicenseCore).Assembly.GetManifestResourceStream("BrineRo.Licensing.PublicKey.xml")) {
      if (s == null) throw new InvalidOperationException("Missing license verification key.");
      using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
    }
  }

  private static XElement Parse(string text) {
    if (text == null || text.Length > 262144) throw new InvalidDataException("License is too large.");
    // DTDs are prohibited and no resolver is set, so the license text cannot pull in outside
    // content, and its size is capped at the same 262144 characters checked above.
    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 262144 };
    using (XmlReader reader = XmlReader.Create(new StringReader(text), settings)) return XElement.Load(reader);
  }

  /// <summary>
  /// Exactly one child with that name and no nested elements is required, which rejects duplicated
  /// or structured fields. An empty value is allowed, so callers check emptiness themselves.
  /// </summary>
  private static string Field(XElement x, string name) {
    XElement[] found = x.Elements(name).ToArray();
    if (found.Length != 1 || found[0].HasElements) throw new InvalidDataException("Invalid license field: " + name);
    return found[0].Value;
  }

  private static DateTime Date(string text) {
    // This throws FormatException, not InvalidDataException, for anything except an exact
    // yyyy-MM-dd date.
    return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
  }

  /// <summary>
  /// The signature covers these exact UTF-8 bytes. Verify checks the stored bytes and does not
  /// rebuild them, so field order here never has to match anything. A perpetual grant carries an
  /// empty expires element.
  /// </summary>
  public static byte[] Payload(Grant g) {
    XElement e = new XElement("grant",
      new XAttribute("schema", "3"), new XElement("id", g.Id), new XElement("customer", g.Customer),
      new XElement("device", g.Device), new XElement("products", g.Products), new XElement("plan", g.Plan), new XElement("major", g.Major),
      new XElement("issued", g.Issued.ToString("yyyy-MM-dd")), new XElement("expires", g.Plan == "annual" ? g.Expires.ToString("yyyy-MM-dd") : ""));
    return Encoding.UTF8.GetBytes(e.ToString(SaveOptions.DisableFormatting));
  }

  public static string Sign(Grant g, string privateKey) {
    byte[] payload = Payload(g), signature;
    using (RSACryptoServiceProvider rsa = Rsa()) { rsa.FromXmlString(privateKey); signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")); }
    return new XElement("brinero-license", new XAttribute("schema", "3"), new XElement("payload", Convert.ToBase64String(payload)), new XElement("signature", Convert.ToBase64String(signature))).ToString();
  }

  public static Grant Verify(string text, string device, string product, string major, DateTime today) {
    XElement env = Parse(text);
    if (env.Name != "brinero-license" || (string)env.Attribute("schema") != "3" || env.Elements().Count() != 2) throw new InvalidDataException("Unsupported license format.");
    // Both fields are base64, and malformed input throws FormatException.
    byte[] payload = Convert.FromBase64String(Field(env, "payload")), signature = Convert.FromBase64String(Field(env, "signature"));
    // The signature is checked before any grant field is read, so every later check works on
    // signed data only.
    using (RSACryptoServiceProvider rsa = Rsa()) { rsa.FromXmlString(PublicKey()); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Invalid license signature. The file was changed or issued by another key."); }

    XElement e = Parse(Encoding.UTF8.GetString(payload));
    if (e.Name != "grant" || (string)e.Attribute("schema") != "3" || e.Elements().Count() != 8) throw new InvalidDataException("Invalid license payload.");
    Grant g = new Grant { Id = Field(e, "id"), Customer = Field(e, "customer"), Device = Field(e, "device"), Products = Field(e, "products"), Plan = Field(e, "plan"), Major = Field(e, "major"), Issued = Date(Field(e, "issued")) };
    if (string.IsNullOrWhiteSpace(g.Id) || string.IsNullOrWhiteSpace(g.Customer)) throw new InvalidDataException("Missing license identity.");
    // The comparison is exact and case-sensitive, so callers must pass the device in Device()'s
    // uppercase form.
    if (!Regex.IsMatch(g.Device, @"\ACBD3-[A-F0-9]{64}\z") || g.Device != device) throw new InvalidDataException("This license belongs to a different device.");
    string[] products = g.Products.Split(',');
    // Products is a comma-separated list, and each entry must follow the request product pattern.
    if (products.Any(p => !Regex.IsMatch(p, @"\A[a-z0-9]+(?:-[a-z0-9]+)*\z")) || !products.Contains(product)) throw new InvalidDataException("This license does not include " + product + ".");
    // A major of "*" accepts any version.
    if (g.Major != "*" && g.Major != major) throw new InvalidDataException("This license does not include this major version.");
    if (g.Issued.Date > today.Date) throw new InvalidDataException("License is not valid yet. Check the Windows date.");
    string expires = Field(e, "expires");
    if (g.Plan == "annual") {
      g.Expires = Date(expires);
      if (g.Expires < g.Issued) throw new InvalidDataException("Invalid license dates.");
      // Example: a license expiring on day D still passes on day D and fails from day D+1 on.
      if (today.Date > g.Expires.Date) throw new InvalidDataException("License expired on " + g.Expires.ToString("yyyy-MM-dd") + ".");
    } else if (g.Plan != "perpetual" || expires != "") throw new InvalidDataException("Invalid license plan.");
    return g;
  }

  /// <summary>
  /// Every failure, including a missing or unreadable file, is turned into a false result with the
  /// exception message as the reason. A true result puts the grant summary into the reason.
  /// </summary>
  public static bool Current(out Grant grant, out string reason) {
    grant = null;
    try {
      if (!File.Exists(Store)) { reason = "Not activated"; return false; }
      grant = Verify(File.ReadAllText(Store), Device(), Product, "1", DateTime.Today);
      reason = grant.Summary; return true;
    } catch (Exception x) { reason = x.Message; return false; }
  }

  public static Grant Import(string file) {
    // Verify before replacing the existing license.
    string text = File.ReadAllText(file);
    // An invalid file throws here, before Store is touched.
    Grant grant = Verify(text, Device(), Product, "1", DateTime.Today);
    Directory.CreateDirectory(Path.GetDirectoryName(Store));
    // The temporary file is created next to Store, so File.Replace and File.Move stay on the same
    // volume. The random name keeps it from colliding with other imports.
    string temp = Store + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      File.WriteAllText(temp, text, Encoding.UTF8);
      if (File.Exists(Store)) File.Replace(temp, Store, null); else File.Move(temp, Store);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
    return grant;
  }
}
}
