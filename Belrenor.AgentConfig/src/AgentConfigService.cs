using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using Belrenor.Protocol;

namespace Belrenor.AgentConfig;

public sealed class DirectAccessSettings
{
    public bool Enabled { get; set; }
    public string PasswordRecord { get; set; } = string.Empty;
    public bool AllowInput { get; set; } = true;

    /// IPs/CIDR ranges allowed to connect. Empty = any address may connect.
    public List<string> AllowedViewerIps { get; set; } = new();

    /// <summary>
    /// Enabled alone is not enough: a record that DirectAccessAuth.TryParseRecord rejects also
    /// counts as unusable.
    /// </summary>
    public bool IsUsable
    {
        get
        {
            return Enabled && DirectAccessAuth.TryParseRecord(PasswordRecord, out _, out _, out _);
        }
    }
}

/// Backend for the agent administration console. Persistent config lives in
/// %ProgramData%\Belrenor\direct-access.json.
public sealed class AgentConfigService
{
    private const string ServiceName = "Belrenor.AgentService";
    private const int DefaultListenPort = 5959;

    /// <summary>
    /// Web defaults write camelCase names. Case-insensitive reading also accepts PascalCase names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private static readonly string RootDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belrenor");
    private static readonly string DirectAccessPath = Path.Combine(RootDir, "direct-access.json");
    private static readonly string AppSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Belrenor", "Agent", "appsettings.json");

    /// <summary>
    /// Returns defaults (disabled, empty record, input allowed, empty list) when the file is
    /// missing, unreadable or not valid JSON, or holds the literal null. With
    /// <paramref name="forUpdate"/>, an unreadable file throws instead, so that a setter does not
    /// save defaults over it. Other exception types propagate to the caller.
    /// </summary>
    public DirectAccessSettings LoadDirectAccess(bool forUpdate = false)
    {
        try
        {
            if (File.Exists(DirectAccessPath))
            {
                var parsed = JsonSerializer.Deserialize<DirectAccessSettings>(File.ReadAllText(DirectAccessPath), JsonOptions);
                if (parsed is not null)
                {
                    return parsed;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException || (!forUpdate && exception is IOException or UnauthorizedAccessException))
        {
        }

        return new DirectAccessSettings();
    }

    /// <summary>
    /// Each setter reloads the file and changes only its own fields, so the other settings survive
    /// the save. A file that cannot be read makes the setter throw and stays as it was.
    /// </summary>
    public void SetPassword(string password, bool allowInput)
    {
        var settings = LoadDirectAccess(forUpdate: true);
        settings.Enabled = true;
        settings.PasswordRecord = DirectAccessAuth.CreatePasswordRecord(password);
        settings.AllowInput = allowInput;
        Save(settings);
    }

    public void Disable()
    {
        var settings = LoadDirectAccess(forUpdate: true);
        settings.Enabled = false;
        Save(settings);
    }

    public void SetAllowedIps(IEnumerable<string> ips)
    {
        var settings = LoadDirectAccess(forUpdate: true);
        settings.AllowedViewerIps = ips.Select(static x => x.Trim()).Where(static x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Save(settings);
    }

    public static bool IsValidIpRule(string rule) => DirectAccessFilter.IsValidRule(rule);

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so the JSON file is only replaced
    /// once the new content has been fully written. If serialising or writing throws, the previous
    /// file stays as it was.
    /// </summary>
    private void Save(DirectAccessSettings settings)
    {
        Directory.CreateDirectory(RootDir);

        var tempPath = DirectAccessPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(tempPath, DirectAccessPath, overwrite: true);
    }

    /// <summary>
    /// Constructing a ServiceController for an unknown name does not throw. Reading Status does,
    /// with InvalidOperationException, and that is the "not installed" signal.
    /// </summary>
    public (bool installed, bool running) GetServiceStatus()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            return (true, controller.Status == ServiceControllerStatus.Running);
        }
        catch (InvalidOperationException)
        {
            return (false, false);
        }
    }

    public bool TryStartService()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            // A service that is already starting counts as success, so Start is not called on it a
            // second time.
            if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
            {
                return true;
            }

            controller.Start();
            // If the service is not running after 15 s, WaitForStatus throws. The catch turns
            // that, and an access-denied failure on Start, into false.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public int GetListenPort()
    {
        try
        {
            if (File.Exists(AppSettingsPath))
            {
                // The RemoteSession.ListenPort lookup is case-sensitive. A missing section, a
                // non-integer value or an unreadable file all yield 5959.
                using var document = JsonDocument.Parse(File.ReadAllText(AppSettingsPath));
                if (document.RootElement.TryGetProperty("RemoteSession", out var remoteSession) &&
                    remoteSession.TryGetProperty("ListenPort", out var listenPort) &&
                    listenPort.ValueKind == JsonValueKind.Number && listenPort.TryGetInt32(out var port))
                {
                    return port;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        return DefaultListenPort;
    }
}
