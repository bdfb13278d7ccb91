/*
 * Declares plain enums for install, update, license tier, error, result and playback states, plus
 * one byte-count constant.
 */
namespace Activation;

internal enum InstallStage
{
    None = 0,
    Pending = 1,
    Ready = 2,
    Failed = 3,
}

internal enum UpdateStage
{
    Idle = 0,
    Queued = 1,
    Working = 2,
    Paused = 3,
    Done = 4,
}

internal enum LicenseTier
{
    Off = 0,
    Basic = 1,
    Pro = 2,
}

internal static class HashSizes
{
    /// <summary>
    /// This is the same 16-byte slice length MachineIdentity takes from its SHA-256 hash.
    /// </summary>
    public const int TruncatedHashBytes = 16;
}

internal enum ErrorKind
{
    Ok = 0,
    Warning = 1,
}

internal enum ResultKind
{
    Stopped = 0,
    Started = 1,
}

internal enum PlaybackMode
{
    Default = 0,
    Custom = 1,
    Max = 2,
    Min = 3,
}
