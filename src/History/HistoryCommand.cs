using System;

namespace Caldevel.History;

/// <summary>One command of a history entry's context menu.</summary>
public sealed record HistoryCommand(string Label, string Glyph, bool Enabled, Action Run);
