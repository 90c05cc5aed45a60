/*
 * Uninstall results; SyncEngine queues PendingDelete paths and does not count Skipped as removed.
 */
namespace CalvaZa;

internal enum UninstallOutcome { Removed, PendingDelete, Skipped }
