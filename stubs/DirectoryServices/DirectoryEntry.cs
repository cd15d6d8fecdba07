// Replaces the Windows-only System.DirectoryServices API (ADSI) over System.DirectoryServices.Protocols:
// DirectoryEntry with its property cache, children and parent, and the COM exception of ADSI.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal readonly LdapPath Target;
        internal readonly string User, Pswd;
        readonly Dictionary<string, object[]> cache = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
        bool loaded;

        // Nothing is sent to the server until the first property read, as in ADSI.
        public DirectoryEntry(string path, string username, string password)
        {
            Path = path;
            Target = LdapPath.Parse(path);
            User = username;
            Pswd = password;
        }

        public string Path { get; }

        // The relative name, e.g. "CN=Ann Lee".
        public string Name
        {
            get
            {
                if (Target.RootDse) return "RootDSE";
                int end = Ldap.RdnEnd(Target.Dn);
                return end < 0 ? Target.Dn : Target.Dn.Substring(0, end);
            }
        }

        // The entry one level up, with the same host form and credentials; null at the top.
        public DirectoryEntry Parent
        {
            get
            {
                int end = Ldap.RdnEnd(Target.Dn);
                return end < 0 ? null : new DirectoryEntry(Target.Of(Target.Dn.Substring(end + 1).TrimStart()), User, Pswd);
            }
        }

        public DirectoryEntries Children => new DirectoryEntries(this);

        public PropertyCollection Properties => new PropertyCollection(this);

        // The most specific class: the last objectClass value.
        public string SchemaClassName
        {
            get
            {
                var classes = Properties["objectClass"];
                return classes.Count == 0 ? null : classes[classes.Count - 1].ToString();
            }
        }

        public Guid Guid => new Guid((byte[])Properties["objectGUID"][0]);

        // The ADSI methods the program calls: GetInfoEx(names, 0) reloads the named attributes,
        // Get(name) returns one and throws when it has no value.
        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName.ToLowerInvariant())
            {
                case "getinfoex":
                    Load(((IEnumerable)args[0]).Cast<object>().Select(a => a.ToString()).ToArray());
                    return null;
                case "get":
                    return Properties[args[0].ToString()].Value ?? throw new DirectoryServicesCOMException(
                        "The directory property cannot be found in the cache: " + args[0], 0);
                default:
                    throw new NotSupportedException("ADSI method " + methodName);
            }
        }

        public void Dispose() { }

        internal object[] Get(string name)
        {
            if (!loaded) Load(null);
            loaded = true;
            return cache.TryGetValue(name, out var v) ? v : new object[0];
        }

        // Reads the entry's attributes (all when names is null) into the cache.
        void Load(string[] names)
        {
            var entries = Ldap.Search(Target, User, Pswd, "(objectClass=*)", SearchScope.Base, names, 0, 0);
            if (entries.Count == 0) throw new DirectoryServicesCOMException("There is no such object on the server: " + Path, 0);
            foreach (var v in Ldap.Values(entries[0], Target, User, Pswd, false)) cache[v.Key] = v.Value;
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry parent;
        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        public IEnumerator GetEnumerator() => Ldap.Search(parent.Target, parent.User, parent.Pswd, "(objectClass=*)",
                SearchScope.OneLevel, new[] { "1.1" }, 1000, 0)
            .Select(e => new DirectoryEntry(parent.Target.Of(e.DistinguishedName), parent.User, parent.Pswd)).GetEnumerator();
    }

    // Property names are case-insensitive; a missing property is an empty collection.
    public class PropertyCollection
    {
        readonly DirectoryEntry entry;
        internal PropertyCollection(DirectoryEntry entry) { this.entry = entry; }
        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(entry.Get(propertyName));
        public bool Contains(string propertyName) => entry.Get(propertyName).Length > 0;
    }

    public class PropertyValueCollection : ReadOnlyCollection<object>
    {
        internal PropertyValueCollection(IList<object> values) : base(values) { }

        // null without values, the value itself for one, object[] for several.
        public object Value => Count == 0 ? null : Count == 1 ? this[0] : this.ToArray();
    }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message, int extendedError, Exception inner = null) : base(message, inner)
        {
            ExtendedError = extendedError;
        }

        public int ExtendedError { get; }
    }
}
