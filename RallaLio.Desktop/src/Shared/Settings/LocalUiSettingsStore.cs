using System.Text.Json;
using RallaLio.Platform.Abstractions;

namespace RallaLio.Desktop.Shared.Settings;

/// <summary>
/// Every read and write of the settings file happens under one lock, so a Save cannot interleave
/// with a Load or another Save in this process.
/// </summary>
public sealed class LocalUiSettingsStore
{
    private readonly object sync = new();
    private readonly string path;
    private readonly Func<string, string> readAllText;
    private readonly string defaultInterfaceLanguage;
    private int saveOperationCount;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    internal static LocalUiSettings CreateDefaults(bool isMacOS) => isMacOS
        ? new LocalUiSettings(0.77, 14, "Cmd+Alt+Left", "Cmd+Alt+Right", "Cmd+Alt+Up", "Cmd+Alt+Down", "Cmd+Alt+B", "Cmd+Alt+S", "Cmd+Alt+F", "Cmd+Alt+Back", "Cmd+Alt+C", false, null, "auto", "ru", "Cmd+Alt+R", AudioCaptureSource.SystemAudio, null, "ru", "Cmd+Alt+Enter", "Cmd+Alt+1", "Cmd+Alt+2", "Cmd+Alt+3")
        : new LocalUiSettings(0.77, 14, "Ctrl+Left", "Ctrl+Right", "Ctrl+Up", "Ctrl+Down", "Ctrl+B", "Ctrl+Shift+S", "Ctrl+Shift+F", "Ctrl+Shift+Delete", "Ctrl+Shift+B", true, null, "auto", "ru", "Ctrl+Shift+R", AudioCaptureSource.SystemAudio, null, "ru", "Ctrl+Enter", "Ctrl+1", "Ctrl+2", "Ctrl+3");

    public LocalUiSettingsStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RallaLioAI", "ui-settings.json"))
    {
    }

    public LocalUiSettingsStore(string path) : this(path, File.ReadAllText)
    {
    }

    internal LocalUiSettingsStore(string path, Func<string, string> readAllText, string? defaultInterfaceLanguage = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(readAllText);
        // Null means the packaged default. Any explicit value other than "ru" or "en" is rejected
        // here rather than silently replaced.
        if (defaultInterfaceLanguage is not null && defaultInterfaceLanguage is not "ru" and not "en")
        {
            throw new ArgumentException("The default interface language must be ru or en.", nameof(defaultInterfaceLanguage));
        }

        // The path is made absolute so Path.GetDirectoryName in SaveCore always yields a folder,
        // even for a bare file name.
        this.path = Path.GetFullPath(path);
        this.readAllText = readAllText;
        this.defaultInterfaceLanguage = defaultInterfaceLanguage
            ?? PackagedInterfaceLanguage.Default;
    }

    public LocalUiSettings Load()
    {
        lock (sync)
        {
            // Only a missing file gets the packaged language. An unreadable or corrupt file falls
            // back to the plain platform defaults below, which use "ru".
            if (!File.Exists(path))
            {
                return CreateFirstRunDefaults();
            }

            try
            {
                var defaults = CreateDefaults(OperatingSystem.IsMacOS());
                // A JSON literal null yields the defaults. Properties absent from an older file
                // arrive as null strings or zero and are repaired field by field below.
                var loaded = JsonSerializer.Deserialize<LocalUiSettings>(readAllText(path), Options) ?? defaults;
                return loaded with
                {
                    MoveLeftShortcut = ValueOrDefault(loaded.MoveLeftShortcut, defaults.MoveLeftShortcut),
                    MoveRightShortcut = ValueOrDefault(loaded.MoveRightShortcut, defaults.MoveRightShortcut),
                    MoveUpShortcut = ValueOrDefault(loaded.MoveUpShortcut, defaults.MoveUpShortcut),
                    MoveDownShortcut = ValueOrDefault(loaded.MoveDownShortcut, defaults.MoveDownShortcut),
                    ToggleWindowShortcut = ValueOrDefault(loaded.ToggleWindowShortcut, defaults.ToggleWindowShortcut),
                    CaptureRegionShortcut = ValueOrDefault(loaded.CaptureRegionShortcut, defaults.CaptureRegionShortcut),
                    CaptureScreenShortcut = ValueOrDefault(loaded.CaptureScreenShortcut, defaults.CaptureScreenShortcut),
                    ClearContextShortcut = ValueOrDefault(loaded.ClearContextShortcut, defaults.ClearContextShortcut),
                    ToggleChatsShortcut = ValueOrDefault(loaded.ToggleChatsShortcut, defaults.ToggleChatsShortcut),
                    ToggleVoiceRecordingShortcut = ValueOrDefault(loaded.ToggleVoiceRecordingShortcut, defaults.ToggleVoiceRecordingShortcut),
                    SendMessageShortcut = ValueOrDefault(loaded.SendMessageShortcut, defaults.SendMessageShortcut),
                    QuickSayShortcut = ValueOrDefault(loaded.QuickSayShortcut, defaults.QuickSayShortcut),
                    QuickScreenAnalysisShortcut = ValueOrDefault(loaded.QuickScreenAnalysisShortcut, defaults.QuickScreenAnalysisShortcut),
                    QuickSolveTaskShortcut = ValueOrDefault(loaded.QuickSolveTaskShortcut, defaults.QuickSolveTaskShortcut),
                    MicrophoneInputDeviceId = NullIfWhiteSpace(loaded.MicrophoneInputDeviceId),
                    SystemAudioOutputDeviceId = NullIfWhiteSpace(loaded.SystemAudioOutputDeviceId),
                    RecordingSource = Enum.IsDefined(loaded.RecordingSource) ? loaded.RecordingSource : defaults.RecordingSource,
                    DefaultModel = NormalizeDefaultModel(loaded.DefaultModel),
                    AnswerLanguage = loaded.AnswerLanguage is "ru" or "en" ? loaded.AnswerLanguage : defaults.AnswerLanguage,
                    InterfaceLanguage = loaded.InterfaceLanguage is "ru" or "en" ? loaded.InterfaceLanguage : defaults.InterfaceLanguage
                };
            }
            catch (JsonException)
            {
                // Broken JSON is not rewritten here. The next Save overwrites it.
                return CreateDefaults(OperatingSystem.IsMacOS());
            }
            catch (IOException)
            {
                return CreateDefaults(OperatingSystem.IsMacOS());
            }
            catch (UnauthorizedAccessException)
            {
                return CreateDefaults(OperatingSystem.IsMacOS());
            }
        }
    }

    public LocalUiSettings LoadForStartup()
    {
        lock (sync)
        {
            if (!File.Exists(path))
            {
                try
                {
                    // overwriteExisting is false so a file created by another process in the
                    // meantime is not replaced. The resulting IOException is swallowed.
                    SaveCore(CreateFirstRunDefaults(), overwriteExisting: false);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Settings are optional until the user changes them.
                }
            }

            // The first-run file is read back through Load, so startup sees exactly what a later
            // Load would.
            return Load();
        }
    }

    private LocalUiSettings CreateFirstRunDefaults()
    {
        // Packaged builds set the initial UI/answer language in the executable.
        return CreateDefaults(OperatingSystem.IsMacOS()) with
        {
            InterfaceLanguage = defaultInterfaceLanguage,
            AnswerLanguage = defaultInterfaceLanguage
        };
    }

    /// <summary>
    /// Blank or whitespace-only shortcuts take the default. Non-blank values are kept untrimmed.
    /// </summary>
    private static string ValueOrDefault(string value, string defaultValue) =>
        string.IsNullOrWhiteSpace(value) ? defaultValue : value;

    /// <summary>
    /// Device ids are trimmed, and blank ones become null, meaning the system default device.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The id must be 1 to 80 ASCII letters, digits, '-', '.' or '_'. For example, "model_1.5" is
    /// kept, while "my model", an empty string or null becomes "auto".
    /// </summary>
    internal static string NormalizeDefaultModel(string? value) =>
        value is { Length: > 0 and <= 80 }
             && value.All(static character => char.IsAsciiLetterOrDigit(character)
                 || character is '-' or '.' or '_')
                 ? value
                 : "auto";

    public void Save(LocalUiSettings settings)
    {
        lock (sync)
        {
            SaveCore(settings, overwriteExisting: true);
        }
    }

    /// <summary>
    /// The file is written to a temporary file in the same folder and then renamed over the target,
    /// so a crash leaves either the old file or the complete new one.
    /// </summary>
    private void SaveCore(LocalUiSettings settings, bool overwriteExisting)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The leading dot and the GUID keep temporary names unique. CreateNew fails instead of
        // reusing an existing file.
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, settings, Options);
                // Flush(true) pushes the bytes to disk before the rename makes them visible.
                stream.Flush(true);
            }

            if (overwriteExisting && File.Exists(path))
            {
                // Where File.Replace is not supported, fall back to an overwriting move.
                try { File.Replace(temporaryPath, path, null, ignoreMetadataErrors: true); }
                catch (PlatformNotSupportedException) { File.Move(temporaryPath, path, overwrite: true); }
            }
            else
            {
                // This non-overwriting move throws if the target appeared after the File.Exists
                // check.
                File.Move(temporaryPath, path);
            }
            // The counter only rises once the new file is in place.
            saveOperationCount++;
        }
        finally
        {
            // After a successful rename the temporary file is already gone. This only cleans up
            // after a failed write or move.
            TryDeleteTemporaryFile(temporaryPath);
        }
    }

    private static void TryDeleteTemporaryFile(string temporaryPath)
    {
        try { File.Delete(temporaryPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The successful write wins; a leftover temporary file is ignored.
        }
    }

    /// <summary>
    /// Read under the same lock that Save takes, so it never shows a half-finished save.
    /// </summary>
    internal int SaveOperationCount
    {
        get { lock (sync) return saveOperationCount; }
    }
}

/// <summary>
/// Reads the DefaultInterfaceLanguage assembly metadata once. Only "en" selects English. A missing
/// or other value gives "ru".
/// </summary>
internal static class PackagedInterfaceLanguage
{
    internal const string MetadataKey = "DefaultInterfaceLanguage";
    internal static string Default { get; } = (typeof(PackagedInterfaceLanguage).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == MetadataKey)
            ?.Value) == "en" ? "en" : "ru";
}
