namespace Caldevel.Recording;

/// <summary>Where the recorder is, from picking the area to the written file.</summary>
public enum RecordingStage
{
    Idle,
    /// <summary>The area is being picked, or the recording bar waits for Record.</summary>
    Selecting,
    /// <summary>The short countdown between Record and the first frame.</summary>
    Countdown,
    Recording,
    Paused,
    /// <summary>The file is being closed.</summary>
    Finishing
}
