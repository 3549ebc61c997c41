/*
 * An immutable record carrying update status values.
 */
namespace CustomizationApp.Updates;

public sealed record UpdateStatusInfo(string State, string Current, string Latest,
	string Notes, string Message, int? Progress, DateTimeOffset? LastCheck);
