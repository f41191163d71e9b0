/*
 * Turns a saved last-session XML document into a reconnect target: a lobby argument with a numeric
 * lobby id, or a direct connect argument with a checked host and port. Null is returned when the
 * session was not online, when the data does not form a valid address, or when the XML is
 * malformed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace TorpedoControl;

public sealed record ReconnectTarget(string Name, string Argument, string Address);

public static class ServerReconnect
{
    public static ReconnectTarget FromLastSession(string xml)
    {
        try
        {
            // DTDs are prohibited, so a document carrying one throws XmlException and yields null.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            var root = XDocument.Load(reader).Root;
            // Reads the root's first child element with that local name, trimmed, or an empty
            // string when it is missing.
            string value(string key) => root?.Elements().FirstOrDefault(e => e.Name.LocalName == key)?.Value.Trim() ?? "";

            if (!bool.TryParse(value("IsOnline"), out var online) || !online) return null;
            var name = value("GameName");
            var address = value("ConnectionString");
            if (bool.TryParse(value("IsLobby"), out var lobby) && lobby)
                return ulong.TryParse(value("ServerIP"), out var id) && id > 0
                    ? new ReconnectTarget(name, "+connect_lobby", id.ToString(CultureInfo.InvariantCulture))
                    : null;
            // ConnectionString wins; otherwise ServerIP and ServerPort are joined, bracketing IPv6
            // hosts, so "::1" with 27016 becomes "[::1]:27016".
            if (address.Length == 0 && int.TryParse(value("ServerPort"), out var port) && port is > 0 and <= 65535)
            {
                var ip = value("ServerIP");
                address = ip.Contains(':') && !ip.StartsWith('[') ? $"[{ip}]:{port}" : $"{ip}:{port}";
            }
            if (address.Any(char.IsWhiteSpace)) return null;
            // The address is parsed as a steam URI only to check it; it must be a bare host and
            // port with no user info, query, fragment or path, and the unmodified string is what
            // gets returned.
            if (!Uri.TryCreate(address.Contains("://") ? address : "steam://" + address, UriKind.Absolute, out var uri)
                || uri.Scheme != "steam" || uri.Host.Length == 0 || uri.Port is < 1 or > 65535
                || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
                || uri.AbsolutePath.Length > 1) return null;
            return new ReconnectTarget(name, "+connect", address);
        }
        catch (XmlException) { return null; }
    }
}
