/*
 * An immutable value record holding a name, an argument and an address.
 */
namespace TorpedoControl;

public sealed record ReconnectTarget(string Name, string Argument, string Address);
