/*
 * Immutable migration outcome: a message plus an optional free-space change value.
 */
namespace CPanCleaner.Models;

public sealed record AppDataMigrationResult(
    string Message,
    long? SourceFreeChange);
