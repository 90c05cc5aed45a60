namespace CalvaZa;

/// <summary>The sync engine's state as the tray and the fonts window show it.</summary>
internal sealed record SyncStatus(SyncPhase Phase, string Text);
