/*
 * Immutable record holding an app's key, display name, source path and process name.
 */
namespace CPanCleaner.Models;

public sealed record AppDataMigrationApp(
    string Key,
    string Name,
    string SourcePath,
    string ProcessName);
