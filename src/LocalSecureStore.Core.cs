using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    private const string DatabaseFileName = "workspace.db";
    private const string KeyFileName = "workspace.key";
    private const int DataKeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private static readonly JsonSerializerOptions OfflineOrderJson = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions FitmentAuditJson = new(JsonSerializerDefaults.Web);

    private readonly string directory;
    private readonly ILocalWorkspaceKeyProtector keyProtector;
    private readonly string connectionString;
    private byte[]? dataKey;
    private long vehicleIdentityRevision;

    /// <summary>
    /// A null directory selects the default data folder of this Windows user; a null protector
    /// keeps the workspace key under the user's Windows data protection. Nothing is opened until
    /// InitializeAsync.
    /// </summary>
    public LocalSecureStore(string? directory, ILocalWorkspaceKeyProtector? keyProtector)
    {
        this.directory = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxraRen",
                "local-store")
            : Path.GetFullPath(directory);
        this.keyProtector = keyProtector ?? new DpapiWorkspaceKeyProtector();
        DatabasePath = Path.Combine(this.directory, DatabaseFileName);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 30
        }.ToString();
        gate = new LocalDataExecutionGate();
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Bumped whenever a saved vehicle changes identity, so a decode that started before the change
    /// is not cached over the new answer.
    /// </summary>
    public long VehicleIdentityRevision => Interlocked.Read(ref vehicleIdentityRevision);

    /// <summary>
    /// Opens or creates the workspace: unlocks (or makes) its data key, then creates any missing
    /// table. A key that cannot be read back under this user's protection, or a database whose key
    /// is gone, raises LocalWorkspaceSecurityException and leaves every file as it was.
    /// </summary>
    public async Task InitializeAsync(
        CancellationToken cancellationToken,
        IProgress<LocalStoreInitializationProgress>? progress = null)
    {
        progress?.Report(new LocalStoreInitializationProgress(
            "Opening the protected workspace", "Checking the local data folder.", 20));
        Directory.CreateDirectory(directory);

        progress?.Report(new LocalStoreInitializationProgress(
            "Unlocking the protected workspace", "Reading the workstation key with this Windows account.", 40));
        await gate.WaitAsync(cancellationToken, nameof(InitializeAsync));
        try
        {
            dataKey = await LoadOrCreateDataKeyAsync(cancellationToken);

            progress?.Report(new LocalStoreInitializationProgress(
                "Preparing local records", "Creating any missing local tables.", 65));
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = SchemaSql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }

        progress?.Report(new LocalStoreInitializationProgress(
            "Protected workspace ready", "Local orders, sync queue and settings are available.", 90));
    }

    private async Task<byte[]> LoadOrCreateDataKeyAsync(CancellationToken cancellationToken)
    {
        var keyPath = Path.Combine(directory, KeyFileName);
        if (File.Exists(keyPath))
        {
            var protectedKey = await File.ReadAllBytesAsync(keyPath, cancellationToken);
            byte[] key;
            try
            {
                key = keyProtector.Unprotect(protectedKey);
            }
            catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException or TypeInitializationException)
            {
                throw new LocalWorkspaceSecurityException(
                    "Windows key-access failure", exception);
            }
            if (key.Length != DataKeyBytes)
            {
                throw new LocalWorkspaceSecurityException(
                    "Workspace key damaged", new CryptographicException("Unexpected workspace key length."));
            }
            return key;
        }

        // A database written under a key that no longer exists can never be read again, so it is
        // reported instead of being paired with a new key.
        if (File.Exists(DatabasePath) && new FileInfo(DatabasePath).Length > 0)
        {
            throw new LocalWorkspaceSecurityException(
                "Workspace key missing", new FileNotFoundException("The workspace key file is missing.", keyPath));
        }

        var created = RandomNumberGenerator.GetBytes(DataKeyBytes);
        byte[] protectedCreated;
        try
        {
            protectedCreated = keyProtector.Protect(created);
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException or TypeInitializationException)
        {
            throw new LocalWorkspaceSecurityException(
                "Windows key-protection failure", exception);
        }
        // Written beside the target first, so a crash never leaves a half-written key behind.
        var pending = keyPath + ".new";
        await File.WriteAllBytesAsync(pending, protectedCreated, cancellationToken);
        File.Move(pending, keyPath, overwrite: false);
        return created;
    }

    private SqliteConnection OpenConnection()
    {
        if (dataKey is null)
        {
            throw new InvalidOperationException("The local store has not been initialized.");
        }
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>Now in UTC, in the round-trip "O" text that every *_utc column holds.</summary>
    private static string UtcNow() =>
        DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// AES-GCM under key: nonce, tag and ciphertext in one array. Each call uses a new nonce, so
    /// the same bytes never seal to the same value twice.
    /// </summary>
    internal static byte[] Seal(byte[] key, byte[] plain)
    {
        var output = new byte[NonceBytes + TagBytes + plain.Length];
        var nonce = output.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceBytes + TagBytes), output.AsSpan(NonceBytes, TagBytes));
        return output;
    }

    /// <summary>
    /// Reverses Seal; bytes sealed under another key or altered throw CryptographicException.
    /// </summary>
    internal static byte[] Open(byte[] key, byte[] sealedBytes)
    {
        if (sealedBytes.Length < NonceBytes + TagBytes)
        {
            throw new CryptographicException("The protected value is too short.");
        }
        var plain = new byte[sealedBytes.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(key, TagBytes);
        aes.Decrypt(
            sealedBytes.AsSpan(0, NonceBytes),
            sealedBytes.AsSpan(NonceBytes + TagBytes),
            sealedBytes.AsSpan(NonceBytes, TagBytes),
            plain);
        return plain;
    }

    /// <summary>
    /// Seal under the workspace key, as Base64 text.
    /// </summary>
    private string Protect(string value) =>
        Convert.ToBase64String(Seal(
            dataKey ?? throw new InvalidOperationException("The local store has not been initialized."),
            Encoding.UTF8.GetBytes(value ?? "")));

    /// <summary>
    /// Reverses Protect. An empty column stays empty; text that is not Base64 throws
    /// FormatException and a value sealed under another key or altered throws
    /// CryptographicException.
    /// </summary>
    private string Unprotect(string value)
    {
        var key = dataKey ?? throw new InvalidOperationException("The local store has not been initialized.");
        return string.IsNullOrEmpty(value) ? "" : Encoding.UTF8.GetString(Open(key, Convert.FromBase64String(value)));
    }

    /// <summary>An unreadable or blank protected date counts as long past.</summary>
    private DateTimeOffset ParseProtectedDate(string encrypted) =>
        DateTimeOffset.TryParse(Unprotect(encrypted), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : DateTimeOffset.MinValue;

    /// <summary>A stored time without an offset is read as UTC; unreadable text gives MinValue.</summary>
    private static DateTimeOffset ParseStoredDate(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Offline orders are stored as web-default JSON (camelCase); reading is case-insensitive, so
    /// rows written with the default serializer read back too.
    /// </summary>
    private static OfflineOrderPayload? DeserializeOfflineOrder(string json) =>
        JsonSerializer.Deserialize<OfflineOrderPayload>(json, OfflineOrderJson);

    /// <summary>Reads offline order row |orderId|; null when no such row exists.</summary>
    private async Task<OfflineOrderPayload?> LoadOfflineOrderPayloadAsync(
        SqliteConnection connection,
        int orderId,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT encrypted_json FROM offline_orders WHERE id = $id";
        command.Parameters.AddWithValue("$id", Math.Abs(orderId));
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is string encrypted ? DeserializeOfflineOrder(Unprotect(encrypted)) : null;
    }

    /// <summary>
    /// Rewrites row id with the payload and its status. Saved content is unsynced content, so the
    /// row becomes pending again and loses any earlier sync error.
    /// </summary>
    private async Task SaveOfflineOrderPayloadAsync(
        SqliteConnection connection,
        int id,
        OfflineOrderPayload payload,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE offline_orders
               SET encrypted_json = $payload, status = $status, updated_utc = $now,
                   synced_utc = NULL, last_error = ''
             WHERE id = $id
            """;
        command.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(payload, OfflineOrderJson)));
        command.Parameters.AddWithValue("$status", payload.Status);
        command.Parameters.AddWithValue("$now", UtcNow());
        command.Parameters.AddWithValue("$id", id);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new InvalidOperationException("The offline order was not found.");
        }
    }

    /// <summary>Appends one entry to the local activity log, with its details protected.</summary>
    private async Task RecordSyncEventAsync(
        SqliteConnection connection,
        string eventType,
        object details,
        CancellationToken cancellationToken,
        SqliteTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO sync_events (event_type, encrypted_payload, created_utc) VALUES ($type, $payload, $now)";
        command.Parameters.AddWithValue("$type", eventType);
        command.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(details, OfflineOrderJson)));
        command.Parameters.AddWithValue("$now", UtcNow());
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<int> ScalarIntAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
    }

    private static string NormalizeScopeKey(string scopeKey) => (scopeKey ?? "").Trim();

    /// <summary>
    /// An absolute http(s) address without user info, query or fragment, with no trailing slash;
    /// "" for anything else.
    /// </summary>
    private static string NormalizeBaseUrl(string baseUrl) =>
        Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
        string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment)
            ? uri.AbsoluteUri.TrimEnd('/')
            : "";
}
