/*
 * Resolves a foreignSecurityPrincipal to the object it stands for. Resolve stops early for
 * well-known principals or when the database setting is off, then maps the principal's domain SID
 * to a domain path through KnownDomains, which returns null until KnownDomains.Init has run, and
 * searches that domain for the same objectSid.
 */
using System;
using System.DirectoryServices;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// Resolves a foreignSecurityPrincipal to the object it stands for in a known domain.
    /// </summary>
    static class ForeignSecurityPrincipal
    {
        public enum ResolveResult { Resolved, Skipped, NotFound, Ignored, UnknownDomain }

        public static ResolveResult Resolve(AdObject fsp, out AdObject obj)
        {
            // obj stays null for every result except Resolved.
            obj = null;
            // Well-known SIDs (e.g. S-1-5-11) stand for no object
            if (!fsp.IsResolvableObject) return ResolveResult.Ignored;
            // The setting is read from the database on each call.
            if (!Db.IsResolveForeignSecurityPrincipalsEnabled()) return ResolveResult.Skipped;

            string domainPath = KnownDomains.GetDomainPath(AD.DomainSidFromObjectSid(fsp.SID));
            Log("FSP {0}, domain: {1}", fsp.SID, domainPath);
            if (domainPath == null) return ResolveResult.UnknownDomain;

            using (var ds = new DirectorySearcher(new DirectoryEntry(domainPath, AD.UserName, AD.UserPswd), string.Format("(objectSid={0})", fsp.SID)))
            {
                SearchResult res = ds.FindOne();
                if (res == null) return ResolveResult.NotFound;
                obj = new AdObject(res.Path, AD.UserName, AD.UserPswd);
                return ResolveResult.Resolved;
            }
        }

        private static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }
    }
}
