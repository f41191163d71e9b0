/*
 * Turns a last-session XML document into a ReconnectTarget that holds the game name, a connect
 * switch and its argument. It returns null when the session was offline or any value fails
 * validation. Lobby sessions use the numeric lobby id stored in ServerIP. Other sessions use
 * ConnectionString, or build host:port from ServerIP and ServerPort when that string is empty. The
 * address must then parse as a bare steam URI with a host and a port.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TorpedoControl;

public static class ServerReconnect
{
    public static ReconnectTarget? FromLastSession(string xml)
    {
        try
        {
            // With DTD processing prohibited, a document containing a DOCTYPE throws XmlException,
            // which the catch below turns into null.
            using var reader = XmlReader.Create(new StringReader(xml), new() { DtdProcessing = DtdProcessing.Prohibit });
            var root = XDocument.Load(reader).Root;
            // Root children are matched by local name, so namespaces are ignored. A missing
            // element or root reads as an empty string.
            string read(string key) => root?.Elements().FirstOrDefault(e => e.Name.LocalName == key)?.Value.Trim() ?? "";

            if (!bool.TryParse(read("IsOnline"), out var online) || !online)
                return null;

            var game = read("GameName");
            var address = read("ConnectionString");
            if (bool.TryParse(read("IsLobby"), out var lobby) && lobby)
            {
                // A zero or unparsable lobby id gives null rather than a connect argument.
                if (!ulong.TryParse(read("ServerIP"), out var id) || id == 0)
                    return null;
                
                return new ReconnectTarget(
                    game,
                    "+connect_lobby",
                    id.ToString(CultureInfo.InvariantCulture));
            }

            if (address.Length == 0 && int.TryParse(
                    read("ServerPort"),
                    out var port)
                && port is > 0 and <= 65535)
            {
                var host = read("ServerIP");
                // A host containing a colon is bracketed first, so ::1 with port 27016 becomes
                // [::1]:27016 instead of an ambiguous string.
                address = host.Contains(':') && !host.StartsWith('[')
                    ? $"[{host}]:{port}" : $"{host}:{port}";
            }

            if (address.Any(char.IsWhiteSpace) ||
                !Uri.TryCreate(address.Contains("://") ? address : "steam://" + address, UriKind.Absolute,
                    out var uri)
                || uri.Scheme != "steam" || uri.Host.Length == 0
                || uri.Port is < 1 or > 65535 || uri.UserInfo.Length != 0
                || uri.Query.Length != 0 || uri.Fragment.Length != 0
                || uri.AbsolutePath.Length > 1)
                return null;

            return new ReconnectTarget(game, "+connect", address);
        }
        catch (XmlException)
        {
            return null;
        }
    }
}
