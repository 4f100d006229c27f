namespace Caldevel.Recording;

/// <summary>What a screencast is recorded for; a GIF is recorded as an MP4 without sound.</summary>
public enum ScreencastFormat
{
    Mp4,
    Gif
}
