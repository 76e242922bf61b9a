/*
 * Describes one saved database connection for JSON storage. The plain connection string is never
 * written. Secret carries it encrypted with Windows DPAPI for the current user, and Legacy only
 * accepts a plain string stored under the ConnectionString name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace WorkLog;

public class Conn
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "PostgreSQL";
    [JsonIgnore] public string ConnectionString { get; set; } = "";
    public string Secret
    {
        get => ConnectionString == "" ? "" : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(ConnectionString), null, DataProtectionScope.CurrentUser));
        // Empty input keeps the current string. Input that fails Base64 decoding or decryption is
        // swallowed and also leaves it unchanged.
        set { try { ConnectionString = value == "" ? ConnectionString : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); } catch { } }
    }
    [JsonPropertyName("ConnectionString"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Legacy { get => null; set { if (!string.IsNullOrEmpty(value)) ConnectionString = value; } }
}
