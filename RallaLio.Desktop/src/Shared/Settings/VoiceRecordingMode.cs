/*
 * Sets whether voice recording runs in manual or automatic mode.
 */
namespace RallaLio.Desktop.Shared.Settings;

public enum VoiceRecordingMode { Manual, Automatic }
