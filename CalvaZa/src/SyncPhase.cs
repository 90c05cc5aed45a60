/*
 * Sync pass phases; TrayIcons colours each, with Idle drawn grey.
 */
namespace CalvaZa;

internal enum SyncPhase { Idle, Syncing, Ok, Error }
