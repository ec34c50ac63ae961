/*
 * Keeps a process-wide string dictionary in a per-user file encrypted with Windows DPAPI. The
 * single instance is built on first use of Instance. It loads the file only if the file decrypts
 * and its stored machine and user names match the current ones; otherwise it starts empty. Every
 * Set rewrites the whole file, and the entropy mixes in the machine name and SerialNumber, so a
 * change to either makes an existing file unreadable.
 */
namespace QUANETIX.Objects;

using CML;

using JsonLParser;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

partial class SecureStorage
{
    private static SecureStorage? instance_;

    private static readonly byte[] s_additionalEntropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");
    private Dictionary<string, string?> values_ = [];

    public static string? Get(string key, string? defValue)
    {
        if (Instance.values_.TryGetValue(key, out var result))
        {
            // A key stored with a null value is treated like an absent key.
            return result ?? defValue;
        }
        return defValue;
    }

    public static void Set(string key, string? value)
    {
        Instance.values_[key] = value;
        // Persists at once; a write failure is only logged and the in-memory value stays set.
        Instance.write();
    }

    private SecureStorage()
    {
        var machine = Environment.MachineName;
        var user = Environment.UserName;
        var fileName = configFile;
        try
        {
            if (File.Exists(fileName))
            {
                // Bad base64, a file protected by another user, or different entropy all throw
                // here; the catch logs it and the store stays empty.
                var txt = Uprotect(File.ReadAllText(fileName));
                var json = JsonParser.ParseCompatible(txt);
                if (json != null)
                {
                    // The "~~~~" defaults force a mismatch when either key is missing, so such a
                    // file is ignored.
                    var m = JsonValue.GetString(json, "machine", "~~~~");
                    var u = JsonValue.GetString(json, "user", "~~~~");
                    if (m == machine && u == user)
                    {
                        foreach (var item in json.ObjectItems)
                        {
                            // All top-level items are copied, including the machine and user
                            // entries themselves.
                            values_[item.Key] = item.Value.GetString();
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            AppLog.Write(e);
        }
    }

    public static SecureStorage Instance {
        get {
            instance_ ??= new SecureStorage();
            return instance_;
        }
    }

    private void write()
    {
        var machine = Environment.MachineName;
        var user = Environment.UserName;
        var fileName = configFile;
        try
        {
            var json = JsonValue.CreateObject([
                "machine", machine,
                "user", user,
            ]);
            foreach (var item in values_)
            {
                json.Add(item.Key, item.Value);
            }
            var txt = Protect(json.ToString());

            var folder = Path.GetDirectoryName(fileName);
            if (folder != null && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(fileName, txt);
        }
        catch (Exception e)
        {
            AppLog.Write(e);
        }
    }

    private static byte[] getEnthropy()
    {
        // Protect and Uprotect both call this, and decryption only succeeds when both produce
        // identical bytes.
        var result = new List<byte>(s_additionalEntropy);
        result.AddRange(Encoding.UTF8.GetBytes(Environment.MachineName));
        result.AddRange(Encoding.UTF8.GetBytes(SerialNumber));
        result.AddRange(s_additionalEntropy);
        return [.. result];
    }

    private static string configFile {
        get {
            var appName = Assembly.GetExecutingAssembly().GetName().Name ?? "PRM9";
            // The file sits under the local application data folder, in a subfolder named after
            // the assembly (PRM9 if it has no name), and holds base64 text despite the .xml name.
            var result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName, "config.xml");
            return result;
        }
    }

    public static string Protect(string value)
    {
        var data = Encoding.UTF8.GetBytes(value.ToString());
        var entr = getEnthropy();
        
        // Encrypt the data using DataProtectionScope.CurrentUser. The result can be decrypted
        //  only by the same current user.
        byte[] encryptedData = ProtectedData.Protect(data, entr, DataProtectionScope.CurrentUser);

        // Convert to a base64 string for easy storage
        string serializedData = Convert.ToBase64String(encryptedData);

        return serializedData;
    }

    public static string Uprotect(string value)
    {
        // Throws FormatException on text that is not base64, and CryptographicException for data
        // protected by another user or with other entropy.
        var data = Convert.FromBase64String(value);
        var entr = getEnthropy();

        // Decrypt the data
        byte[] decryptedData = ProtectedData.Unprotect(data, entr, DataProtectionScope.CurrentUser);
        var str = Encoding.UTF8.GetString(decryptedData);
        return str;
    }
}
