/*
 * Three states a connection check can report: not found, unreachable, connected.
 */
namespace CalvaZa;

internal enum SyncthingStatus { NotFound, Unreachable, Connected }
