namespace Caldevel.Editor.Emoji;

/// <summary>Emoji skin tones; the numbers are the tone keys of emoji.json.</summary>
public enum SkinTone { Default, Light, MediumLight, Medium, MediumDark, Dark }
