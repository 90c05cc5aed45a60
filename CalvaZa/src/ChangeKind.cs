/*
 * Four kinds of change: created, changed, deleted and renamed.
 */
namespace CalvaZa;

internal enum ChangeKind { Created, Changed, Deleted, Renamed }
