/*
 * Static helpers read Active Directory objects through System.DirectoryServices and turn their
 * attributes into strings, numbers, dates and paths for the import. ParamStringOrNull resolves
 * each attribute's schema syntax on first need and caches both the schema and the per-attribute
 * syntax in static fields. It then formats binary, SID and multi-valued data according to that
 * syntax. Path helpers convert between distinguished names, ADsPaths, DNS domain names and server
 * hostnames. The search helpers return ADsPaths, paging large results and reading group membership
 * in ranges. Every DirectoryEntry and DirectoryContext created here is bound with UserName and
 * UserPswd, so set them before any call that binds.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text.RegularExpressions;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// Holds only static state, so the schema, syntax and NetBIOS caches last for the whole process
    /// and are shared by every caller.
    /// </summary>
    class AD
    {
        // Credentials
        public static String UserName = null;      // eg. DOMAIN\user
        /// <summary>
        /// Paired with UserName in every DirectoryEntry and DirectoryContext built by this class
        /// and by AdObject.Parent.
        /// </summary>
        public static String UserPswd = null;

        // File date time format
        public static String DateTimeFormat = null;

        // NetBios domain name cache, holds only latest domain
        static Tuple<string, string> NetBiosNameCache = new Tuple<string, string>(string.Empty, string.Empty);

        /// <summary>
        /// Maps an attribute name to its schema syntax. Only attributes the schema knows are added,
        /// and keys compare case-sensitively, so differently cased names get separate entries.
        /// </summary>
        static Dictionary<string, ActiveDirectorySyntax> AdPropSyntax = new Dictionary<string, ActiveDirectorySyntax>();
        /// <summary>
        /// Loaded once, from the domain of the first entry that needs it, and then reused for every
        /// later attribute whatever its domain.
        /// </summary>
        static ActiveDirectorySchema AdSchema = null;

        /// <summary>
        /// Values count from 0 in declared order; Invalid is the default until something sets
        /// another value.
        /// </summary>
        public enum ImportType { Group=0, Ou, Dc, User, Computer, Invalid }
        /// <summary>
        /// Admin checks this for Ou to decide whether members outside the starting OU are skipped.
        /// </summary>
        public static ImportType SelectedPathType = ImportType.Invalid;

        /// <summary>
        /// Converts distinguished name lading dn=*, cn=*, ou=* to 'AD backslash path'
        /// </summary>
        /// <param name="DN"></param>
        /// <returns></returns>
        public static string DNtoPath(string DN)
        {
            string ret = "";
            string path = "";
            // Escaped commas "\," are swapped for U+FFFF before splitting so they are not treated
            // as separators, then turned back into plain commas at the end.
            foreach(var item  in DN.Replace(@"\,", '\uFFFF'.ToString()).Split(','))
            {
                // A trimmed part shorter than three characters cannot carry a "xx=" prefix and is
                // skipped.
                if (item.Trim().Length < 3) continue;
                // Any attribute type other than dc, cn and ou falls through the switch and is
                // dropped.
                switch (item.Trim().ToLower().Substring(0, 3))
                {
                    // DC parts join with dots in their given order, while CN and OU parts are
                    // prepended so the leaf comes last. For example, "CN=Sales\,
                    // East,OU=Staff,DC=corp,DC=example" gives "corp.example/Staff/Sales, East".
                    case "dc=":
                        if (ret.Length > 0) { ret += "." + item.Trim().Substring(3); break; }
                        else { ret = item.Trim().Substring(3); break; }                        
                    case "cn=":
                        path = "/" + item.Trim().Substring(3) + path;
                        break;
                    case "ou=":
                        path = "/" + item.Trim().Substring(3) + path;
                        break;                    
                }
            }
            ret += path;
            ret = ret.Replace('\uFFFF'.ToString(), ",");
            return ret;
        }

        /// <summary>
        /// Converts objectSid (in object format) to string
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string SidToString(object obj)
        {
            byte[] sid;
            string strSid = "";

            // Binary SID layout: byte 0 is the revision, byte 1 the sub-authority count (not read
            // here), bytes 2–7 a big-endian 48-bit identifier authority, then 32-bit little-endian
            // sub-authorities. A non-byte[] input makes the cast throw.
            sid = (byte[])obj;

            strSid = "S-" + sid[0];

            long i64Value = 0;
            // Authority bytes 00 00 00 00 00 05 fold to 5, so revision byte 1 gives "S-1-5".
            for (int index = 2; index <= 7; index++)
                i64Value = i64Value * 256 + sid[index];
            strSid = strSid + "-" + i64Value;
            for (int index = 8; index < sid.Length; index += 4)
            {
                i64Value = 0;
                // j runs from 3 down to 0, so the highest byte is folded first and each
                // sub-authority is read as little-endian. Bytes 15 00 00 00 give 21, and the long
                // keeps values above 2^31 positive.
                for (int j = 3; j >= 0; j--)
                    i64Value = i64Value * 256 + sid[index + j];
                strSid = strSid + "-" + i64Value;
            }
            return strSid;
        }

        /// <summary>
        /// Replace spacial chars in path to AD card style (eg. LDAP://cn=some/thing,... -> LDAP://cn=some\/thing,...
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string CorrectLdapString(string str)
        {
            str = str.Replace("/", @"\/");
            return str;
        }

        /// <summary>
        /// Gets Netbios name of the domain from the ADS object.
        /// </summary>
        /// <param name="de"></param>
        /// <returns></returns>
        public static string GetNetbiosDomainName(AdObject de)
        {
            // One-entry cache: a hit needs the same DNS name as the last successful lookup, and a
            // different domain replaces the entry.
            string dnsDomainName = GetFQDN(de);
            if (dnsDomainName == NetBiosNameCache.Item1) return NetBiosNameCache.Item2;
            
            // Ok obtaining new value..            
            Log("DnsDomainName = {0}", dnsDomainName);
            Log("Connecting to RootDSE");

            string netBiosDomainName = string.Empty;
            string serverHostname = GetServerHostname(de);
            // Binds to the server named in the object's path when there is one, otherwise to the
            // DNS domain name.
            string hostPart = (serverHostname.Length > 0) ? serverHostname : dnsDomainName;
            string rootDseUrl = string.Format("LDAP://{0}/RootDSE", hostPart);
            using DirectoryEntry rootDseDe = new DirectoryEntry(rootDseUrl, UserName, UserPswd);
            Log("Connected to RootDSE");
            // RootDSE's configurationNamingContext gives the configuration partition DN. Its
            // cn=Partitions container holds one crossRef object per naming context.
            string configNc = rootDseDe.Properties["configurationNamingContext"][0].ToString();
            Log("ConfigurationNamingContext={0}", configNc);

            // Get Partitions container
            using DirectoryEntry partitionDe = new DirectoryEntry(string.Format("LDAP://{0}/cn=Partitions,", hostPart) + configNc, UserName, UserPswd);
            Log("Connected to Partitions, starting DS...");
            using DirectorySearcher ds = new DirectorySearcher(partitionDe);
            ds.SearchScope = SearchScope.OneLevel;
            ds.PropertiesToLoad.Add("netbiosname");
            // Matches the crossRef whose dnsRoot equals the domain and which has a netBIOSName.
            // OneLevel limits the search to direct children of Partitions.
            ds.Filter = $"(&(objectcategory=Crossref)(dnsRoot={dnsDomainName})(netBIOSName=*))";

            Log("Executing DS");
            SearchResult res = ds.FindOne();

            // When nothing matches, an empty string is returned and the cache is left unchanged,
            // so the next call for this domain queries again.
            if (res != null)
            {
                Log("DS result: {0}", res);
                netBiosDomainName = res.Properties["netbiosname"][0].ToString();
                Log("NetBiosDomainName = {0}", netBiosDomainName);

                if (dnsDomainName != NetBiosNameCache.Item1)
                {
                    NetBiosNameCache = new Tuple<string, string>(dnsDomainName, netBiosDomainName);
                }                
            }
            else { Log("DS result: NULL"); }
            
            return netBiosDomainName;
        }

        /// <summary>
        /// Gets full qualified domain name. Based on path.
        /// </summary>
        /// <param name="de"></param>
        /// <param name="onlyLastLevel">If true, only last level of domain will be returned, eg. usa.example.com -> com.</param>
        /// <returns></returns>
        public static string GetFQDN(DirectoryEntry de, bool onlyLastLevel)
        {
            // A path containing "dc=" is parsed directly. Otherwise the distinguishedName
            // attribute is read, which throws NullReferenceException when it has no value.
            string objectPath = 
                (de.Path.ToLower().Contains("dc=")) ? 
                    de.Path : 
                    de.Properties["DistinguishedName"].Value.ToString();            
            string fqdn = "";
            // Splitting also on '/' separates "LDAP:" and the server from the DN, so only dc=
            // parts contribute.
            string[] parts = objectPath.Split(',', '/');            
            foreach (string part in parts)
            {
                if (part.Length > 2 && part.ToLower().StartsWith("dc="))
                {
                    // With onlyLastLevel the method returns on reaching the second DC part, so
                    // "DC=usa,DC=example,DC=com" gives "usa". Without it all parts join as
                    // "usa.example.com". Values are lowercased.
                    if (fqdn.Length > 0)
                        if (!onlyLastLevel)
                            fqdn += ".";
                        else
                            return fqdn;
                    fqdn += part.ToLower().Substring(3);
                }
            }
            return fqdn;
        }

        /// <summary>
        /// Returns the full dotted name, all DC parts joined.
        /// </summary>
        public static string GetFQDN(DirectoryEntry de)
        {
            return GetFQDN(de, false);
        }

        /// <summary>
        /// Returns ldap parameter string or DBNull.Value if is not possible
        /// </summary>
        /// <param name="user"></param>
        /// <param name="paramName"></param>
        /// <returns>String or DBNull.Value</returns>
        public static object ParamStringOrNull(DirectoryEntry de, string paramName)
        {
            string str = "";

            try
            {
                if (de.Properties[paramName] == null)
                {
                    Log("Attribute '{0}' not found in collection, returning NULL", paramName);
                    return DBNull.Value;
                }

                // Get property
                var val = de.Properties[paramName].Value;

                Log("Attr. value: {0}", val ?? "NULL");

                // A missing attribute has a null Value and returns DBNull.Value before any schema
                // work.
                if (val == null) return DBNull.Value;
                
                // Offer some type customizations. Property syntax defines value type.
                var syntax = ActiveDirectorySyntax.DirectoryString;
                if (AdPropSyntax.ContainsKey(paramName))
                {
                    syntax = AdPropSyntax[paramName];
                }
                else
                {
                    // On first use this locates a domain controller for the entry's domain and
                    // loads the schema from it.
                    if (AdSchema == null)
                    {
                        Log("AdSchema == NULL");
                        DirectoryContext context = null;
                        try
                        {
                            // Initiate new active directory schema context
                            DirectoryContext domainContext = new DirectoryContext(DirectoryContextType.Domain, GetFQDN(de), UserName, UserPswd);
                            Log("DirectoryContext (domainContext) acquired");
                            Domain domain = Domain.GetDomain(domainContext);
                            Log("Domain = {0}", domain.Name);
                            DomainController dc = domain.FindDomainController();
                            Log("DomainController = {0}", dc.Name);
                            context = new DirectoryContext(DirectoryContextType.DirectoryServer, dc.Name, UserName, UserPswd);
                            Log("DirectoryContext (dc) acquired");
                        }
                        catch (ActiveDirectoryObjectNotFoundException)
                        {
                            // If the domain cannot be located, the server named in the entry's
                            // path is used instead. With a serverless path the exception is
                            // rethrown, and the outer catch wraps it.
                            Log("ActiveDirectoryObjectNotFoundException thrown");
                            var serverName = GetServerHostname(de);
                            Log("Server naame = {0}", serverName);
                            if (serverName.Length > 0)
                            {
                                context = new DirectoryContext(DirectoryContextType.DirectoryServer, serverName, UserName, UserPswd);
                                Log("DirectoryContext (dc) acquired");
                            }
                            else
                            {
                                Log("ServerName.Length=0 throwing ActiveDirectoryObjectNotFoundException");
                                throw;
                            }
                        }
                        Log("Getting AdSchema...");
                        AdSchema = ActiveDirectorySchema.GetSchema(context);
                        Log("AdSchema acquired");
                    }
                    // Attributes the schema does not know are not cached, so every call for them
                    // asks the schema again.
                    var prop = AdSchema.FindProperty(paramName);
                    if (prop != null)
                    {
                        Log("AdSchema.FindProperty('{0}').Syntax", paramName);
                        syntax = prop.Syntax;
                        Log("AdSyntax acquired");
                        AdPropSyntax[paramName] = syntax;
                        Log("AdSyntax for param '{0}' = {1}", paramName, syntax);
                    }
                    else { Log("AdSchema.FindProperty('{0}') returns NULL", paramName); }
                }

                // Binary syntax, convert to hexa chars on the ouput
                if (syntax == ActiveDirectorySyntax.OctetString || syntax == ActiveDirectorySyntax.Sid)
                {
                    if (syntax == ActiveDirectorySyntax.OctetString)
                    {
                        // objectGUID returns the entry's own Guid in dashed form instead of
                        // formatting val.
                        if (paramName.ToLower() == "objectguid")
                        {
                            var guid = de.Guid;
                            str = guid.ToString();
                        }
                        else
                        {
                            // Other octet strings become comma-separated hex without zero padding:
                            // bytes 0A FF give "0xA,0xFF", and an empty array gives "".
                            foreach (var b in (byte[])val) { str += string.Format("0x{0:X},", b); }
                            str = str.TrimEnd(',');
                        }
                    }
                    else if (syntax == ActiveDirectorySyntax.Sid)
                    {
                        str = SidToString(val);
                    }
                }
                // Normal syntax, (Directory string, Large Integer) convert to simple string
                else
                {
                    // Multiple values
                    var multiple = val as object[];
                    // Multi-valued attributes arrive as object[] and are joined with "; ", so
                    // {"a","b"} becomes "a; b" once the trailing separator is trimmed.
                    if (multiple != null)
                    {
                        // "; " separator
                        foreach (var item in multiple)
                            str += string.Format("{0}; ", item);
                        str = str.TrimEnd(new char[] { ';', ' ' });
                    }
                    else
                        str = val.ToString();
                }
                Log("return");
                return str;
            }
            catch (NullReferenceException ex)
            {
                // Only NullReferenceException maps to DBNull.Value.
                Log(string.Format("Error geting value of param '{0}':\n{1}", paramName, ex));
                return DBNull.Value;
            }
            catch (Exception ex)
            {
                // Every other failure, including domain controller or schema lookup errors, is
                // rethrown wrapped, with the original as the inner exception.
                throw new Exception("Error getting AD prop syntax", ex);
            }
        }

        /// <summary>
        /// Returns ldap parameter string or empty string if is not possible
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="paramName"></param>
        /// <returns>String or empty string</returns>
        public static string ParamStringOrEmpty(DirectoryEntry de, string paramName)
        {
            // Turns DBNull.Value into "", but the wrapped exceptions from ParamStringOrNull still
            // propagate.
            object o = ParamStringOrNull(de, paramName);
            if (o != DBNull.Value) { return o.ToString(); }
            return "";
        }

        /// <summary>
        /// Returns ldap parameter integer or DBNull.Value if is not possible
        /// </summary>
        /// <param name="user"></param>
        /// <param name="paramName"></param>
        /// <returns>Integer or DBNull.Value</returns>
        public static object ParamIntOrNull(DirectoryEntry de, string paramName)
        {
            // Any failure returns DBNull.Value: a missing value (NullReferenceException),
            // non-numeric text or overflow. Parsing uses the current culture.
            try { return int.Parse(de.Properties[paramName].Value.ToString()); }
            catch (Exception) { return DBNull.Value; }
        }

        /// <summary>
        /// Returns ldap parameter float or DBNull.Value if is not possible
        /// </summary>
        /// <param name="user"></param>
        /// <param name="paramName"></param>
        /// <returns>Float or DBNull.Value</returns>
        public static object ParamFloatOrNull(DirectoryEntry de, string paramName)
        {
            // double.Parse uses the current culture, so the decimal separator follows machine
            // settings; failures return DBNull.Value.
            try { return double.Parse(de.Properties[paramName].Value.ToString()); }
            catch (Exception) { return DBNull.Value; }
        }

        /// <summary>
        /// Returns ldap parameter boolean or DBNull.Value if is not possible
        /// </summary>
        /// <param name="user"></param>
        /// <param name="paramName"></param>
        /// <returns>Boolean or DBNull.Value</returns>
        public static object ParamBoolOrNull(DirectoryEntry de, string paramName)
        {
            int i = 0;
            try
            {
                i = int.Parse(de.Properties[paramName].Value.ToString());
                // Only 0 and 1 map to false and true; any other integer, such as 2, returns
                // DBNull.Value.
                return (i == 1 || i == 0) ? i == 1 : (object)DBNull.Value;
            }
            catch (Exception) { return DBNull.Value; }
        }

        /// <summary>
        /// Returns ldap parameter DateTime or DBNull.Value if is not possible
        /// </summary>
        /// <param name="user"></param>
        /// <param name="paramName"></param>
        /// <returns>DateTime or DBNull.Value</returns>
        public static object ParamDateTimeOrNull(DirectoryEntry de, string paramName, string dateTimeFormat = null)
        {
            try
            {
                // With a format the text must match it exactly under the invariant culture.
                // Without one, DateTime.Parse uses the current culture.
                if (dateTimeFormat != null)
                    return DateTime.ParseExact(de.Properties[paramName].Value.ToString(), dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                else
                    return DateTime.Parse(de.Properties[paramName].Value.ToString());
            }
            catch (Exception) { return DBNull.Value; }
        }

        public static object ParamDateTimeOrNullLargeInteger(DirectoryEntry de, string paramName)
        {
            // The value is read as a file time, counted in 100-nanosecond intervals since 1601
            // UTC. Values FromFileTimeUtc rejects, such as negatives, return DBNull.Value.
            try { return DateTime.FromFileTimeUtc(ConvertADSLargeIntegerToInt64(de.Properties[paramName].Value)); }
            catch (Exception) { return DBNull.Value; }
        }

        public static long ConvertADSLargeIntegerToInt64(object adsLargeInteger)
        {
            // The COM Large Integer exposes HighPart and LowPart only through late binding, so
            // reflection reads them. HighPart is the signed upper 32 bits: HighPart 1 with LowPart
            // 0 gives 4294967296.
            long value = (int)adsLargeInteger.GetType().InvokeMember("HighPart", System.Reflection.BindingFlags.GetProperty, null, adsLargeInteger, null);
            value <<= 32;
            // LowPart is the unsigned low 32 bits: taken as uint so that a set top bit does not
            // subtract 2^32, e.g. HighPart 0, LowPart -1 gives 4294967295.
            value += (uint)(int)adsLargeInteger.GetType().InvokeMember("LowPart", System.Reflection.BindingFlags.GetProperty, null, adsLargeInteger, null);
            return value;
        }

        /// <summary>
        /// Returns ldap parameter byte array of image (JPG) or DBNull.Value if is not possible
        /// </summary>
        /// <param name="user"></param>
        /// <param name="paramName"></param>
        /// <returns>byte array or DBNull.Value</returns>
        public static object ParamImgOrNull(DirectoryEntry de, string paramName)
        {
            // A first value that is not a byte[] returns null rather than DBNull.Value. An
            // exception, for example when there are no values, returns DBNull.Value.
            try { return de.Properties[paramName][0] as byte[]; }// thumbnailPhoto
            catch (Exception) { return DBNull.Value; }
        }

        public static string GetInfoEx(DirectoryEntry de, string attribute)
        {
            // ADSI GetInfoEx loads the named attribute into the property cache so that Get can
            // read attributes not fetched by default. Errors propagate to the caller, and
            // AdObject.LCID relies on catching them.
            de.Invoke("GetInfoEx", new object[] { new object[] { attribute }, 0 });
            return de.Invoke("Get", attribute).ToString();
        }

        public static int GetSinkLevel(DirectoryEntry de)
        {
            int sinkLevel = 0;
            while (!de.Path.Substring(de.Path.LastIndexOf('/') + 1).ToLower().StartsWith("dc="))
            {
                sinkLevel++;
                de = de.Parent;
            }
            return sinkLevel;
        }

        public static string DomainSidFromObjectSid(string sid)
        {
            // Drops the last dash-separated component, the RID: "S-1-5-21-a-b-c-1105" gives
            // "S-1-5-21-a-b-c". A string without '-' makes Substring throw.
            return sid.Substring(0, sid.LastIndexOf('-'));
        }

        public static string GetServerHostname(DirectoryEntry de)
        {
            var path = de.Path;
            string hostname = path.Substring(path.ToLower().IndexOf("ldap://")+7);
                        
            // 1. Get everything before first '='
            if (hostname.IndexOf('=') > 0)
            {
                hostname = hostname.Substring(0, hostname.IndexOf("=") + 1);
            }

            // 2. Get everything before first '/'
            if (hostname.IndexOf('/') >= 0)
            {
                hostname = hostname.Substring(0, hostname.IndexOf('/'));
            }
            else if (hostname.IndexOf('=') >= 0)
            {
                hostname = "";
            }

            return hostname;
        }

        public static AdObject GetAdRoot(AdObject obj)
        {
            AdObject ret = obj;
            // Climbs through AdObject.Parent, each step a new AdObject bound with UserName and
            // UserPswd, until the DN starts with "dc=". A missing distinguishedName throws
            // NullReferenceException.
            string dn = obj.Properties["distinguishedName"].Value.ToString();
            while (!dn.ToLower().StartsWith("dc="))
            {
                ret = ret.Parent;
                dn = ret.Properties["distinguishedName"].Value.ToString();
            }
            return ret;
        }

        public static string GetAdRootPath(AdObject obj)
        {
            // ret is typed DirectoryEntry, so ret.Parent calls the base property, not AdObject's
            // hiding Parent. A missing DN reads as "" through ParamStringOrEmpty, and the climb
            // continues.
            DirectoryEntry ret = obj;
            string dn = obj.Properties["distinguishedName"].Value.ToString();
            while (!dn.ToLower().StartsWith("dc="))
            {
                ret = ret.Parent;
                dn = AD.ParamStringOrEmpty(ret, "distinguishedName");
            }
            return ret.Path;
        }

        public static List<string> SearchObjects(AdObject adObj, string filter)
        {
            var sr = new List<string>();
            using (var ds = new DirectorySearcher(adObj, filter))
            {
                // Setting PageSize makes the search paged, 1000 per page, so results beyond the
                // server's per-query limit still come back. Scope is the default subtree.
                ds.PageSize = 1000;
                Log("Starting directory searcher...");
                using (SearchResultCollection results = ds.FindAll())
                    foreach (SearchResult item in results)
                    {
                        // Only ADsPaths are kept, so callers bind each result anew.
                        sr.Add(item.Path);
                    }
            }
            return sr;
        }

        public static List<string> GetGroupMembers(AdObject group)
        {
            var ret = new List<string>();
            string serverHostname = GetServerHostname(group);            
            using (var ds = new DirectorySearcher(group))
            {
                ds.Filter = "(objectClass=*)";
                // Range retrieval: member values are requested in windows of 1000
                // ("member;range=0-999", then "1000-1999" and so on), because a large multi-valued
                // attribute is not returned whole in one read.
                uint rangeStep = 1000;
                uint rangeLow = 0;
                uint rangeHigh = rangeLow + (rangeStep - 1);
                bool endResults = false;
                bool finished = false;

                Log("Starting directory searcher (DS)...");

                do
                {
                    string rangedMember;
                    if (!endResults)
                    {
                        rangedMember = string.Format("member;range={0}-{1}", rangeLow, rangeHigh);
                    }
                    else
                    {
                        // After a window's exact name was missing, the rest is requested as the
                        // open range "low-*".
                        rangedMember = string.Format("member;range={0}-*", rangeLow);
                    }

                    // Prepare search
                    ds.PropertiesToLoad.Clear();
                    ds.PropertiesToLoad.Add(rangedMember);

                    var adSearchResult = ds.FindOne();

                    // The server names the last window "low-*", so the requested name is missing
                    // and the loop switches to the open range. For 1500 members: 0-999 returns
                    // 1000 values, 1000-1999 is not found, then 1000-* returns the last 500 and
                    // finishes.
                    if (adSearchResult.Properties.Contains(rangedMember))
                    {
                        foreach (object member in adSearchResult.Properties[rangedMember])
                        {
                            string strMember = "";

                            // Unpack query results
                            if (serverHostname.Length == 0)
                            {
                                // Member DNs get '/' escaped and are prefixed with the group's
                                // server when its path named one.
                                strMember = string.Format("LDAP://{0}", CorrectLdapString(member.ToString()));
                            }
                            else
                            {
                                strMember = string.Format("LDAP://{0}/{1}", serverHostname, CorrectLdapString(member.ToString()));
                            }
                            Log(string.Format("DS found member: {0}", strMember));
                            ret.Add(strMember);
                        }
                        if (endResults) finished = true;

                    }
                    // Last range found
                    else
                    {
                        // A group with no members misses both "0-999" and "0-*", so the loop ends
                        // after two requests with an empty list.
                        if (endResults) finished = true;
                        endResults = true;
                    }

                    // Prepare nex loop for rest of results
                    if (!endResults)
                    {
                        // The window advances only while still windowed, so after the switch the
                        // open request starts where the last full window ended.
                        rangeLow = rangeHigh + 1;
                        rangeHigh = rangeLow + (rangeStep - 1);
                    }

                } while (!finished);
            }
            return ret;
        }
        /// <summary>
        /// Both overloads forward to Program.Log.
        /// </summary>
        private static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }
        private static void Log(string text)
        {
            Program.Log(text);
        }
    }
}
