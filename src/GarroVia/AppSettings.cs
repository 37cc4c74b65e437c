/*
 * Keeps the program's settings as properties and stores them in a settings.xml file in a given
 * directory, with one XML element per value under a main root. The constructor loads at once, and
 * loading with no file present writes the defaults instead. On load, each value keeps its current
 * default when its element is absent or does not parse. Three passwords go through Encrypt on save
 * and Decrypt on load, so the file holds them as Base64 text. SaveSettings rewrites the whole file
 * from the current properties, so callers load, change and then save.
 */
using System.Text;
using System.Xml.Linq;

namespace GarroVia;

internal class AppSettings
{
    /// <summary>
    /// Full path of the settings file, fixed by the constructor and used by both LoadSettings and
    /// SaveSettings.
    /// </summary>
    private readonly string fileSettings;
    public string? DefaultLanguage { get; set; } = string.Empty;
    public string? adminLogin { get; set; } = "admin";
    /// <summary>
    /// Held in memory as given; SaveSettings encodes it and LoadSettings decodes it.
    /// </summary>
    public string? adminPassword { get; set; } = "2114B53CEAACC3395F6C694257929BFF";
    public int portHttp { get; set; } = 8080;
    public string? serviceAddress { get; set; } = "localhost";
    public bool useHttps { get; set; } = true;
    public string? certPath { get; set; } = string.Empty;
    public string? certPassword { get; set; } = string.Empty;
    public int dbType { get; set; } = 0;
    public string? serverSQL { get; set; } = string.Empty;
    public int portSQL { get; set; } = 0;
    public string? baseSQL { get; set; } = string.Empty;
    public bool WindowsAuthentication { get; set; } = false;
    public string? userSQL { get; set; } = string.Empty;
    public string? passwordSQL { get; set; } = string.Empty;
    public int IntImport { get; set; } = 300;
    public int IntExport { get; set; } = 300;
    public int TimeOutClient { get; set; } = 5;
    public int exchangeMode { get; set; } = 0;
    public string? localExchangeRoot { get; set; } = string.Empty;
    public string? serverFtp { get; set; } = string.Empty;
    public bool useSslFtp { get; set; } = false;
    public int portFtp { get; set; } = 21;
    public string? userFtp { get; set; } = string.Empty;
    public string? passFtp { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the machine's logical processor count, so it differs between machines until a
    /// saved value overrides it.
    /// </summary>
    public int CountThreadImport { get; set; } = Environment.ProcessorCount;
    private readonly string nameFileSettings = "settings.xml";

    public AppSettings(string directory)
    {
        fileSettings = Path.Combine(directory, nameFileSettings);
        // Every new instance reflects the file. Object initializers run after this call, so their
        // values override what was loaded.
        LoadSettings();
    }

    public void LoadSettings()
    {
        // With no file yet, the defaults are written out so later loads and edits have a file; the
        // properties keep their initial values.
        if (!File.Exists(fileSettings))
        {
            SaveSettings();
            return;
        }
        var root = XDocument.Load(fileSettings).Root;
        if (root is null) return;

        DefaultLanguage = ReadString(root, DefaultLanguage, "language");
        // Either element name is accepted, and adminLogin wins when both exist because ReadString
        // returns the first match.
        adminLogin = ReadString(root, adminLogin, "adminLogin", "adminUser");
        // The fallback is the encoded default, so when the element is absent Decrypt turns it back
        // into the same default instead of losing it.
        adminPassword = Decrypt(ReadString(root, Encrypt(adminPassword), "adminPassword"));
        portHttp = ReadInt(root, portHttp, "portHttp");
        serviceAddress = ReadString(root, serviceAddress, "serviceAddress");
        useHttps = ReadBool(root, useHttps, "useHttps");
        certPath = ReadString(root, certPath, "certPath");
        certPassword = ReadString(root, certPassword, "certPassword");
        dbType = ReadInt(root, dbType, "dbType");
        serverSQL = ReadString(root, serverSQL, "serverSQL");
        portSQL = ReadInt(root, portSQL, "portSQL");
        baseSQL = ReadString(root, baseSQL, "base");
        WindowsAuthentication = ReadBool(root, WindowsAuthentication, "WindowsAuthentication");
        userSQL = ReadString(root, userSQL, "user");
        // Unlike the admin password, a missing element yields an empty password here and for
        // passFtp, since Decrypt of an empty string returns empty.
        passwordSQL = Decrypt(ReadString(root, string.Empty, "password"));
        IntImport = ReadInt(root, IntImport, "IntImport");
        IntExport = ReadInt(root, IntExport, "IntExport");
        TimeOutClient = ReadInt(root, TimeOutClient, "TimeOutClient");
        exchangeMode = ReadInt(root, exchangeMode, "exchangeMode");
        // Only 0 and 1 are kept; any other saved number, such as 5, resets to 0.
        if (exchangeMode != 0 && exchangeMode != 1) exchangeMode = 0;
        localExchangeRoot = ReadString(root, localExchangeRoot, "localExchangeRoot");
        serverFtp = ReadString(root, serverFtp, "serverFtp");
        useSslFtp = ReadBool(root, useSslFtp, "useSslFtp");
        portFtp = ReadInt(root, portFtp, "portFtp");
        userFtp = ReadString(root, userFtp, "userFtp");
        passFtp = Decrypt(ReadString(root, string.Empty, "passFtp"));
        CountThreadImport = ReadInt(root, CountThreadImport, "CountThreadImport");
    }
    public void SaveSettings()
    {
        var doc = new XDocument();
        var root = new XElement("main");
        doc.Add(root);

        // Null strings are written as empty elements, and reading one back gives an empty string,
        // not null.
        root.Add(new XElement("language", DefaultLanguage ?? string.Empty));
        root.Add(new XElement("adminLogin", adminLogin ?? string.Empty));
        root.Add(new XElement("adminPassword", Encrypt(adminPassword)));
        root.Add(new XElement("portHttp", portHttp));
        root.Add(new XElement("serviceAddress", serviceAddress ?? string.Empty));
        // Booleans are written as true or false, which ReadBool parses back.
        root.Add(new XElement("useHttps", useHttps));
        root.Add(new XElement("certPath", certPath ?? string.Empty));
        root.Add(new XElement("certPassword", certPassword ?? string.Empty));
        root.Add(new XElement("dbType", dbType));
        root.Add(new XElement("serverSQL", serverSQL ?? string.Empty));
        root.Add(new XElement("portSQL", portSQL));
        root.Add(new XElement("base", baseSQL ?? string.Empty));
        root.Add(new XElement("WindowsAuthentication", WindowsAuthentication));
        root.Add(new XElement("user", userSQL ?? string.Empty));
        root.Add(new XElement("password", Encrypt(passwordSQL)));
        root.Add(new XElement("IntImport", IntImport));
        root.Add(new XElement("IntExport", IntExport));
        root.Add(new XElement("TimeOutClient", TimeOutClient));
        root.Add(new XElement("exchangeMode", exchangeMode));
        root.Add(new XElement("localExchangeRoot", localExchangeRoot ?? string.Empty));
        root.Add(new XElement("serverFtp", serverFtp ?? string.Empty));
        root.Add(new XElement("useSslFtp", useSslFtp));
        root.Add(new XElement("portFtp", portFtp));
        root.Add(new XElement("userFtp", userFtp ?? string.Empty));
        root.Add(new XElement("passFtp", Encrypt(passFtp)));
        root.Add(new XElement("CountThreadImport", CountThreadImport));
        // Saving replaces any existing file completely, so elements in the file that are not
        // listed here are dropped.
        doc.Save(fileSettings);
    }

    /// <summary>
    /// Returns the text of the first element found among names, tried in order. An empty element
    /// gives an empty string, and finding none gives fallback.
    /// </summary>
    private static string? ReadString(XElement parent, string? fallback, params string[] names)
    {
        foreach (var name in names)
        {
            var el = parent.Element(name);
            if (el is not null) return el.Value;
        }
        return fallback;
    }

    private static int ReadInt(XElement parent, int fallback, params string[] names)
    {
        // Passing empty as the inner fallback makes a missing element fail the parse, so both a
        // missing element and malformed text such as abc for portHttp keep the current value.
        return int.TryParse(ReadString(parent, string.Empty, names), out var val) ? val : fallback;
    }

    private static bool ReadBool(XElement parent, bool fallback, params string[] names)
    {
        // bool.TryParse ignores case, so True or FALSE typed by hand also load.
        return bool.TryParse(ReadString(parent, string.Empty, names), out var val) ? val : fallback;
    }

    private static string Encrypt(string? str)
    {
        // Null or empty becomes an empty string, so unset passwords are written without the
        // prefix.
        if (string.IsNullOrEmpty(str)) return string.Empty;
        // The ENC_ prefix is added before encoding so that Decrypt can tell a correctly decoded
        // value from garbage.
        var bytes = Encoding.UTF8.GetBytes("ENC_" + str);
        var key = Encoding.UTF8.GetBytes("REPLACE_WITH_KEY");
        var res = new byte[bytes.Length];
        // Each byte is XORed with the key byte at i modulo the key length, repeating the key. For
        // ab, the six bytes of ENC_ab use key bytes 0 to 5, and the result is then Base64 encoded.
        for (var i = 0; i < bytes.Length; i++)
            res[i] = (byte)(bytes[i] ^ key[i % key.Length]);
        return Convert.ToBase64String(res);
    }
    private static string Decrypt(string? str)
    {
        try
        {
            if (string.IsNullOrEmpty(str)) return string.Empty;
            // Text that is not valid Base64 throws here, and the catch returns empty.
            var bytes = Convert.FromBase64String(str);
            var key = Encoding.UTF8.GetBytes("REPLACE_WITH_KEY");
            var res = new byte[bytes.Length];
            // This is the same XOR as in Encrypt; applying it twice with the same key restores the
            // original bytes.
            for (var i = 0; i < bytes.Length; i++)
                res[i] = (byte)(bytes[i] ^ key[i % key.Length]);
            var result = Encoding.UTF8.GetString(res);
            // Without the prefix, the value is treated as unreadable and becomes empty; otherwise
            // the prefix is stripped, so ENC_ab yields ab.
            return !result.StartsWith("ENC_", StringComparison.Ordinal) ? string.Empty : result["ENC_".Length..];
        }
        catch
        {
            return string.Empty;
        }
    }
}
