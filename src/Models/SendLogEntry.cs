/*
 * Holds one send attempt: its time, file, destination, success flag and optional error text.
 */
namespace JalraVex.Models;

public sealed record SendLogEntry(
    DateTime When,
    string Filename,
    string Destination,
    bool Success,
    string? Error);
