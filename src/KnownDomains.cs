using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// The domains whose principals can be resolved: the start path's own domain and the domains
    /// it trusts, each by its domain SID with an LDAP path to its root.
    /// </summary>
    static class KnownDomains
    {
        static Dictionary<string, string> DomainPaths = new Dictionary<string, string>();

        public static void Init(string path, string user, string pswd)
        {
            using (var start = new AdObject(path, user, pswd))
            {
                AdObject root = AD.GetAdRoot(start);
                DomainPaths[root.SID] = root.Path;
                Log("Domain {0}: {1}", root.SID, root.Path);

                // Trusts are trustedDomain objects in the domain's System container
                string host = AD.GetServerHostname(root);
                string systemPath = (host.Length > 0 ? "LDAP://" + host + "/" : "LDAP://") + "CN=System," + root.DistinguishedName;
                using (var ds = new DirectorySearcher(new DirectoryEntry(systemPath, user, pswd), "(objectClass=trustedDomain)"))
                {
                    ds.SearchScope = SearchScope.OneLevel;
                    foreach (SearchResult trust in ds.FindAll())
                    {
                        if (!trust.Properties.Contains("securityIdentifier")) continue;
                        string partner = trust.Properties["trustPartner"][0].ToString();
                        string sid = AD.SidToString(trust.Properties["securityIdentifier"][0]);
                        DomainPaths[sid] = string.Format("LDAP://{0}/DC={1}", partner, partner.Replace(".", ",DC="));
                        Log("Trusted domain {0} ({1}): {2}", trust.Properties["flatName"][0], sid, DomainPaths[sid]);
                    }
                }
            }
        }

        /// <summary>
        /// The LDAP path of the domain with this SID, null when the domain is not known.
        /// </summary>
        public static string GetDomainPath(string domainSid)
        {
            string path;
            return DomainPaths.TryGetValue(domainSid, out path) ? path : null;
        }

        private static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }
    }
}
