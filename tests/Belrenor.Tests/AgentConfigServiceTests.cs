/*
 * Tests the console's configuration service against its real files under the machine-wide
 * application-data and program folders. They also cover the password-record parser, the IP-rule
 * check and the pipe envelope's JSON round trip. xUnit makes a new instance for each test, so the
 * constructor and Dispose clear both files around every test, and WriteFile puts in a file's
 * content when a case needs one. The setter tests store one value, change another, and check that
 * the first survived.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Belrenor.AgentConfig;
using Belrenor.AgentHelper.Input;
using Belrenor.AgentHelper.Pipes;
using Belrenor.Protocol;
using Xunit;

namespace Belrenor.Tests;

/// <summary>
/// The console's jobs, through AgentConfigService and the files it uses. One class, so that the
/// tests sharing those files run one at a time.
/// </summary>
public sealed class AgentConfigServiceTests : IDisposable
{
    /// <summary>
    /// Test 175 checks that this plain text never appears in the stored file.
    /// </summary>
    private const string Password = "correct horse battery";

    /// <summary>
    /// The tests write and delete these paths directly, so they must be the files the service
    /// reads.
    /// </summary>
    private static readonly string DirectAccessPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belrenor", "direct-access.json");
    private static readonly string AppSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Belrenor", "Agent", "appsettings.json");

    private readonly AgentConfigService _service = new();

    /// <summary>
    /// The folders are created first because File.Delete throws when the folder is missing but not
    /// when only the file is. Calling Dispose then removes files left by an earlier run.
    /// </summary>
    public AgentConfigServiceTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DirectAccessPath)!);
        Directory.CreateDirectory(Path.GetFullPath(Path.GetDirectoryName(AppSettingsPath)!));
        Dispose();
    }

    public void Dispose()
    {
        File.Delete(DirectAccessPath);
        File.Delete(AppSettingsPath);
    }

    [Fact]
    public void SetPassword_StoresUsableHashedRecord_AndKeepsAllowedList()
    {
        // The list is stored before the password so the test can show that SetPassword keeps it.
        _service.SetAllowedIps(["10.0.0.1"]);

        _service.SetPassword(Password, allowInput: false);

        var settings = _service.LoadDirectAccess();
        Assert.True(settings.Enabled);
        Assert.True(settings.IsUsable);
        Assert.False(settings.AllowInput);
        Assert.Equal(["10.0.0.1"], settings.AllowedViewerIps);
        Assert.True(DirectAccessAuth.TryParseRecord(settings.PasswordRecord, out var iterations, out var salt, out var hash));
        // Deriving the hash again from the parsed salt and iteration count proves that the record
        // can verify the password.
        Assert.Equal(hash, Rfc2898DeriveBytes.Pbkdf2(Password, salt, iterations, HashAlgorithmName.SHA256, hash.Length));
        Assert.DoesNotContain(Password, File.ReadAllText(DirectAccessPath));
    }

    [Fact]
    public void Disable_TurnsAccessOff_AndKeepsRecordAndList()
    {
        _service.SetAllowedIps(["10.0.0.0/8"]);
        _service.SetPassword(Password, allowInput: true);
        // The record is taken before Disable so the test can show that Disable leaves it
        // unchanged.
        var record = _service.LoadDirectAccess().PasswordRecord;

        _service.Disable();

        var settings = _service.LoadDirectAccess();
        Assert.False(settings.Enabled);
        Assert.False(settings.IsUsable);
        Assert.Equal(record, settings.PasswordRecord);
        Assert.Equal(["10.0.0.0/8"], settings.AllowedViewerIps);
    }

    [Fact]
    public void SetAllowedIps_TrimsAndDropsEmptiesAndDuplicates_AndKeepsPassword()
    {
        _service.SetPassword(Password, allowInput: true);
        var record = _service.LoadDirectAccess().PasswordRecord;

        _service.SetAllowedIps([" 10.0.0.1 ", "", "   ", "FE80::1", "fe80::1", "10.0.0.1"]);

        var settings = _service.LoadDirectAccess();
        Assert.Equal(["10.0.0.1", "FE80::1"], settings.AllowedViewerIps);
        Assert.True(settings.IsUsable);
        Assert.Equal(record, settings.PasswordRecord);
    }

    [Fact]
    public void SetPassword_WhileTheFileCannotBeRead_FailsAndKeepsStoredSettings()
    {
        _service.SetAllowedIps(["10.0.0.1"]);

        // FileMode.Open needs the file that SetAllowedIps created above. FileShare.None then
        // blocks all other access until the using block ends.
        using (new FileStream(DirectAccessPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.ThrowsAny<IOException>(() => _service.SetPassword(Password, allowInput: true));
        }

        // The unchanged list shows that the failed SetPassword wrote nothing.
        Assert.Equal(["10.0.0.1"], _service.LoadDirectAccess().AllowedViewerIps);
    }

    [Theory]
    [InlineData("192.168.1.10", true)]
    [InlineData("::1", true)]
    [InlineData("192.168.1.0/24", true)]
    [InlineData("0.0.0.0/0", true)]
    [InlineData("fe80::/10", true)]
    [InlineData("2001:db8::/128", true)]
    [InlineData("", false)]
    [InlineData("office", false)]
    [InlineData("192.168.1", false)]
    [InlineData("192.168.1.0/33", false)]
    [InlineData("fe80::/129", false)]
    [InlineData("192.168.1.0/", false)]
    [InlineData("192.168.1.0/x", false)]
    [InlineData("/24", false)]
    public void IsValidIpRule_TakesAddressesAndRanges_AndRefusesBadForms(string rule, bool valid)
    {
        Assert.Equal(valid, AgentConfigService.IsValidIpRule(rule));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void LoadDirectAccess_GivesDefaults_ForMissingInvalidOrNullFile(string? content)
    {
        // A null case writes nothing, which leaves the file missing. The JSON literal "null" reads
        // as no object.
        WriteFile(DirectAccessPath, content);

        var settings = _service.LoadDirectAccess();

        Assert.False(settings.Enabled);
        Assert.Equal(string.Empty, settings.PasswordRecord);
        Assert.True(settings.AllowInput);
        Assert.Empty(settings.AllowedViewerIps);
    }

    [Fact]
    public void LoadDirectAccess_EnabledWithMalformedRecord_IsNotUsable()
    {
        // The record has the right scheme and four parts, but "plain" is five characters and not
        // valid base64. The test expects that to leave the settings not usable even while Enabled
        // is true.
        WriteFile(DirectAccessPath, """{ "Enabled": true, "PasswordRecord": "pbkdf2-sha256$1000$plain$text" }""");

        var settings = _service.LoadDirectAccess();

        Assert.True(settings.Enabled);
        Assert.False(settings.IsUsable);
    }

    /// <summary>
    /// The camelCase keys and the quoted port both fall back to 5959. This shows that names must
    /// match exactly and the port must be a JSON number.
    /// </summary>
    [Theory]
    [InlineData(null, 5959)]
    [InlineData("""{ "RemoteSession": { "ListenPort": 6100 } }""", 6100)]
    [InlineData("""{ "Logging": {} }""", 5959)]
    [InlineData("""{ "remoteSession": { "listenPort": 6100 } }""", 5959)]
    [InlineData("""{ "RemoteSession": { "ListenPort": "6100" } }""", 5959)]
    [InlineData("{ not json", 5959)]
    public void GetListenPort_ReadsRemoteSessionListenPort_ElseDefault(string? content, int expected)
    {
        WriteFile(AppSettingsPath, content);

        Assert.Equal(expected, _service.GetListenPort());
    }

    [Fact]
    public void CreatePasswordRecord_UsesFreshSaltEachTime()
    {
        // Each call draws a new random salt, so the same password gives different records.
        Assert.NotEqual(DirectAccessAuth.CreatePasswordRecord(Password), DirectAccessAuth.CreatePasswordRecord(Password));
    }

    /// <summary>
    /// The cases are, in order: null, empty, another scheme, three parts, an empty salt, a zero
    /// count, a negative count (NumberStyles.None refuses the sign), a non-numeric count, and bad
    /// base64.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("pbkdf2-sha1$1000$AAAAAAAA$AAAAAAAA")]
    [InlineData("pbkdf2-sha256$1000$AAAAAAAA")]
    [InlineData("pbkdf2-sha256$1000$$AAAAAAAA")]
    [InlineData("pbkdf2-sha256$0$AAAAAAAA$AAAAAAAA")]
    [InlineData("pbkdf2-sha256$-5$AAAAAAAA$AAAAAAAA")]
    [InlineData("pbkdf2-sha256$many$AAAAAAAA$AAAAAAAA")]
    [InlineData("pbkdf2-sha256$1000$not base64!$AAAAAAAA")]
    public void TryParseRecord_RefusesMalformedRecords(string? record)
    {
        Assert.False(DirectAccessAuth.TryParseRecord(record, out _, out _, out _));
    }

    [Fact]
    public void PipeEnvelope_CarriesLocalInputBlockResult_ThroughJson()
    {
        var envelope = new PipeEnvelope
        {
            Type = "local-input-block",
            CorrelationId = "42",
            Payload = JsonSerializer.SerializeToElement(new LocalInputBlockResult(false, "blocked")),
        };

        var readBack = JsonSerializer.Deserialize<PipeEnvelope>(JsonSerializer.Serialize(envelope))!;

        Assert.Equal("local-input-block", readBack.Type);
        Assert.Equal("42", readBack.CorrelationId);
        // This equality check against a new instance expects the result to compare by value.
        Assert.Equal(new LocalInputBlockResult(false, "blocked"), readBack.Payload.Deserialize<LocalInputBlockResult>());
    }

    private static void WriteFile(string path, string? content)
    {
        if (content is not null)
        {
            File.WriteAllText(path, content);
        }
    }
}
