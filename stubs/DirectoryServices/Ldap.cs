// Replaces the Windows-only System.DirectoryServices API (ADSI) over System.DirectoryServices.Protocols:
// path parsing, shared connections, searches, schema typing of values and error mapping.
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using P = System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
    // An ADSI path: LDAP://host/DN, serverless LDAP://DN (host = the DN's domain) or LDAP://host/RootDSE.
    // "\/" in the path is an escaped slash of the DN.
    internal sealed class LdapPath
    {
        public string Host, Dn;
        public bool Serverless, RootDse;

        public static LdapPath Parse(string path)
        {
            if (path == null || !path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                throw new DirectoryServicesCOMException("Unknown ADSI path: " + path, 0);
            string rest = path.Substring(7);
            int slash = 0;
            while ((slash = rest.IndexOf('/', slash)) > 0 && rest[slash - 1] == '\\') slash++;
            var p = new LdapPath();
            if (slash < 0 ? rest.Contains('=') : rest.Substring(0, slash).Contains('='))
            {
                p.Serverless = true;
                p.Dn = rest;
            }
            else
            {
                p.Host = slash < 0 ? rest : rest.Substring(0, slash);
                p.Dn = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            p.Dn = p.Dn.Replace("\\/", "/");
            p.RootDse = p.Dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase);
            if (p.RootDse) p.Dn = "";
            if (p.Serverless) p.Host = Ldap.DnsName(p.Dn);
            return p;
        }

        // The path of another object on the same server, in the same host form as this one.
        public string Of(string dn) => "LDAP://" + (Serverless ? "" : Host + "/") + dn.Replace("/", "\\/");
    }

    internal static class Ldap
    {
        static readonly Dictionary<string, P.LdapConnection> Connections = new Dictionary<string, P.LdapConnection>();
        static readonly Dictionary<string, Dictionary<string, ActiveDirectorySyntax>> Schemas =
            new Dictionary<string, Dictionary<string, ActiveDirectorySyntax>>(StringComparer.OrdinalIgnoreCase);

        // attributeSyntax/oMSyntax pairs of the schema, as in the documented syntax table.
        static readonly Dictionary<string, ActiveDirectorySyntax> Syntaxes = new Dictionary<string, ActiveDirectorySyntax>
        {
            ["2.5.5.1/127"] = ActiveDirectorySyntax.DN, ["2.5.5.2/6"] = ActiveDirectorySyntax.Oid,
            ["2.5.5.3/27"] = ActiveDirectorySyntax.CaseExactString, ["2.5.5.4/20"] = ActiveDirectorySyntax.CaseIgnoreString,
            ["2.5.5.5/19"] = ActiveDirectorySyntax.PrintableString, ["2.5.5.5/22"] = ActiveDirectorySyntax.IA5String,
            ["2.5.5.6/18"] = ActiveDirectorySyntax.NumericString, ["2.5.5.7/127"] = ActiveDirectorySyntax.DNWithBinary,
            ["2.5.5.8/1"] = ActiveDirectorySyntax.Bool, ["2.5.5.9/2"] = ActiveDirectorySyntax.Int,
            ["2.5.5.9/10"] = ActiveDirectorySyntax.Enumeration, ["2.5.5.10/4"] = ActiveDirectorySyntax.OctetString,
            ["2.5.5.10/127"] = ActiveDirectorySyntax.ReplicaLink, ["2.5.5.11/23"] = ActiveDirectorySyntax.UtcTime,
            ["2.5.5.11/24"] = ActiveDirectorySyntax.GeneralizedTime, ["2.5.5.12/64"] = ActiveDirectorySyntax.DirectoryString,
            ["2.5.5.13/127"] = ActiveDirectorySyntax.PresentationAddress, ["2.5.5.14/127"] = ActiveDirectorySyntax.DNWithString,
            ["2.5.5.15/66"] = ActiveDirectorySyntax.SecurityDescriptor, ["2.5.5.16/65"] = ActiveDirectorySyntax.Int64,
            ["2.5.5.17/4"] = ActiveDirectorySyntax.Sid,
        };

        // "DC=corp,DC=example" -> "corp.example"
        public static string DnsName(string dn) => string.Join(".", dn.Split(',').Select(s => s.Trim())
            .Where(s => s.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(s => s.Substring(3)));

        // Index of the comma that ends the first RDN of a DN, or -1.
        public static int RdnEnd(string dn)
        {
            for (int i = 0; i < dn.Length; i++)
                if (dn[i] == '\\') i++;
                else if (dn[i] == ',') return i;
            return -1;
        }

        // One LDAP v3 connection per (host, user, password), bound on first use: simple bind with a
        // user name (a plain name gets "@domain" of the DN), anonymous without one. Port 389, no TLS,
        // no referral chasing.
        static P.LdapConnection Connect(LdapPath p, string user, string pswd, bool fresh)
        {
            string key = p.Host + "\n" + user + "\n" + pswd;
            lock (Connections)
            {
                if (Connections.TryGetValue(key, out var c))
                {
                    if (!fresh) return c;
                    Connections.Remove(key);
                    c.Dispose();
                }
                if (user != null && !user.Contains('\\') && !user.Contains('@') && !user.Contains('=') && DnsName(p.Dn).Length > 0)
                    user += "@" + DnsName(p.Dn);
                // Basic here is an LDAP simple bind, while DirectoryEntry by default authenticates
                // with Negotiate (AuthenticationTypes.Secure).
                c = user == null
                    ? new P.LdapConnection(new P.LdapDirectoryIdentifier(p.Host, 389), null, P.AuthType.Anonymous)
                    : new P.LdapConnection(new P.LdapDirectoryIdentifier(p.Host, 389), new NetworkCredential(user, pswd), P.AuthType.Basic);
                c.SessionOptions.ProtocolVersion = 3;
                c.SessionOptions.ReferralChasing = P.ReferralChasingOptions.None;
                c.Timeout = TimeSpan.FromSeconds(60);
                try { c.Bind(); }
                catch (Exception e) { c.Dispose(); throw Error(e); }
                Connections[key] = c;
                return c;
            }
        }

        // Searches under p's DN, paged when pageSize > 0, at most sizeLimit entries when > 0. A
        // connection the server has dropped is reopened once.
        public static List<P.SearchResultEntry> Search(LdapPath p, string user, string pswd, string filter,
            SearchScope scope, string[] attributes, int pageSize, int sizeLimit)
        {
            var request = new P.SearchRequest(p.Dn, filter, (P.SearchScope)scope, attributes) { SizeLimit = sizeLimit };
            var page = pageSize > 0 ? new P.PageResultRequestControl(pageSize) : null;
            if (page != null) request.Controls.Add(page);
            var entries = new List<P.SearchResultEntry>();
            for (bool retried = false; ;)
            {
                P.SearchResponse response;
                try { response = (P.SearchResponse)Connect(p, user, pswd, false).SendRequest(request); }
                catch (P.LdapException e) when (e.ErrorCode == 81 && !retried)
                {
                    retried = true;
                    Connect(p, user, pswd, true);
                    continue;
                }
                catch (P.DirectoryOperationException e) when (e.Response is P.SearchResponse r && r.ResultCode == P.ResultCode.SizeLimitExceeded)
                {
                    response = r;
                }
                catch (P.DirectoryException e) { throw Error(e); }
                entries.AddRange(response.Entries.Cast<P.SearchResultEntry>());
                var next = response.Controls.OfType<P.PageResultResponseControl>().FirstOrDefault();
                if (page == null || next == null || next.Cookie.Length == 0) return entries;
                page.Cookie = next.Cookie;
            }
        }

        // The entry's attributes as typed value lists; search results get Int64 as long, entries as LargeInteger.
        public static Dictionary<string, object[]> Values(P.SearchResultEntry entry, LdapPath p, string user, string pswd, bool search)
        {
            var values = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            foreach (P.DirectoryAttribute a in entry.Attributes.Values)
            {
                var syntax = p.RootDse ? null : Syntax(p, user, pswd, a.Name.Split(';')[0]);
                values[a.Name] = a.GetValues(typeof(byte[])).Select(v => Value((byte[])v, syntax, search)).ToArray();
            }
            return values;
        }

        static readonly string[] Times = { "yyyyMMddHHmmss.f'Z'", "yyyyMMddHHmmss'Z'", "yyMMddHHmmss'Z'" };

        static object Value(byte[] v, ActiveDirectorySyntax? syntax, bool search)
        {
            string s = Encoding.UTF8.GetString(v);
            switch (syntax)
            {
                case ActiveDirectorySyntax.Int:
                case ActiveDirectorySyntax.Enumeration: return unchecked((int)long.Parse(s, CultureInfo.InvariantCulture));
                case ActiveDirectorySyntax.Bool: return s == "TRUE";
                case ActiveDirectorySyntax.Int64:
                    long l = long.Parse(s, CultureInfo.InvariantCulture);
                    return search ? l : new LargeInteger(l);
                case ActiveDirectorySyntax.GeneralizedTime:
                case ActiveDirectorySyntax.UtcTime:
                    return DateTime.ParseExact(s, Times, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                case ActiveDirectorySyntax.OctetString:
                case ActiveDirectorySyntax.Sid:
                case ActiveDirectorySyntax.SecurityDescriptor:
                case ActiveDirectorySyntax.ReplicaLink: return v;
                case null:
                    // Not in the schema (or the schema is unreadable): text if it is valid UTF-8.
                    try { return new UTF8Encoding(false, true).GetString(v); }
                    catch (ArgumentException) { return v; }
                // DNWithBinary and DNWithString values come back as their text here as well;
                // through DirectoryEntry, ADSI gives COM objects for those two syntaxes.
                default: return s;
            }
        }

        public static ActiveDirectorySyntax? Syntax(LdapPath p, string user, string pswd, string attribute)
        {
            try { return Schema(p.Host, user, pswd).TryGetValue(attribute, out var s) ? s : null; }
            catch (DirectoryServicesCOMException) { return null; }
        }

        // lDAPDisplayName -> syntax of the server's attributeSchema objects, read once per server.
        public static Dictionary<string, ActiveDirectorySyntax> Schema(string host, string user, string pswd)
        {
            lock (Schemas)
                if (Schemas.TryGetValue(host, out var known)) return known;
            var root = new LdapPath { Host = host, Dn = "" };
            var dse = Search(root, user, pswd, "(objectClass=*)", SearchScope.Base, new[] { "schemaNamingContext" }, 0, 0);
            root.Dn = dse[0].Attributes["schemaNamingContext"][0].ToString();
            var schema = new Dictionary<string, ActiveDirectorySyntax>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Search(root, user, pswd, "(objectClass=attributeSchema)", SearchScope.OneLevel,
                new[] { "lDAPDisplayName", "attributeSyntax", "oMSyntax" }, 1000, 0))
            {
                string Get(string name) => e.Attributes.Contains(name) ? e.Attributes[name][0].ToString() : "";
                if (Syntaxes.TryGetValue(Get("attributeSyntax") + "/" + Get("oMSyntax"), out var s))
                    schema[Get("lDAPDisplayName")] = s;
            }
            lock (Schemas) Schemas[host] = schema;
            return schema;
        }

        // An LDAP error as ADSI reports it: ExtendedError is the leading hex code of the server's message.
        public static DirectoryServicesCOMException Error(Exception e)
        {
            string server = (e as P.LdapException)?.ServerErrorMessage ?? (e as P.DirectoryOperationException)?.Response?.ErrorMessage;
            int code = 0;
            if (server != null && server.Length >= 8)
                int.TryParse(server.Substring(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code);
            string message = string.IsNullOrEmpty(server) || e.Message.Contains(server) ? e.Message : e.Message + " " + server;
            return new DirectoryServicesCOMException(message, code, e);
        }
    }

    // The COM large integer of an Int64 attribute: HighPart and LowPart are the signed 32-bit halves.
    internal sealed class LargeInteger
    {
        readonly long value;
        public LargeInteger(long value) { this.value = value; }
        public int HighPart => (int)(value >> 32);
        public int LowPart => unchecked((int)value);
        /// <summary>
        /// ToString gives the decimal value, whereas ADSI's large integer is a COM object whose
        /// ToString gives only its type name.
        /// </summary>
        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }
}
