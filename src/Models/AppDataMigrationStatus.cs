/*
 * Immutable status text and destination, with move, restore and recover flags defaulting to false.
 */
namespace CPanCleaner.Models;

public sealed record AppDataMigrationStatus(
    string Text,
    string Destination = "",
    bool CanMove = false,
    bool CanRestore = false,
    bool CanRecover = false);
