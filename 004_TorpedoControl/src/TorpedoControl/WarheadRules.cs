/*
 * A definition counts as a warhead when its type or subtype id contains "Warhead", ignoring case;
 * null ids never match.
 */
using System;

namespace TorpedoControl;

public static class WarheadRules
{
    public static bool IsDefinition(string? typeId, string? subtypeId) =>
        typeId?.Contains("Warhead", StringComparison.OrdinalIgnoreCase) == true ||
        subtypeId?.Contains("Warhead", StringComparison.OrdinalIgnoreCase) == true;
}
