// Replaces the Windows-only System.DirectoryServices API (ADSI) over System.DirectoryServices.Protocols:
// DirectorySearcher and its results.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, null) { }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            SearchRoot = searchRoot;
            if (filter != null) Filter = filter;
        }

        public DirectoryEntry SearchRoot { get; }
        public string Filter { get; set; } = "(objectClass=*)";
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        // Empty: all attributes.
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        // > 0: FindAll pages through the results with the paged results control.
        public int PageSize { get; set; }

        public SearchResult FindOne() => Find(1).FirstOrDefault();

        public SearchResultCollection FindAll() => new SearchResultCollection(Find(0));

        List<SearchResult> Find(int sizeLimit)
        {
            var root = SearchRoot.Target;
            string[] attributes = PropertiesToLoad.Count == 0 ? null : PropertiesToLoad.Cast<string>().ToArray();
            return Ldap.Search(root, SearchRoot.User, SearchRoot.Pswd, Filter, SearchScope, attributes, sizeLimit > 0 ? 0 : PageSize, sizeLimit)
                .Select(e => new SearchResult(root.Of(e.DistinguishedName),
                    new ResultPropertyCollection(Ldap.Values(e, root, SearchRoot.User, SearchRoot.Pswd, true))))
                .ToList();
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(string path, ResultPropertyCollection properties)
        {
            Path = path;
            Properties = properties;
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }
        public override string ToString() => Path;
    }

    /// <summary>
    /// FindAll fills this list before returning and Dispose does nothing, whereas the library's
    /// SearchResultCollection reads results from the server as it is enumerated and its Dispose
    /// frees the search handle.
    /// </summary>
    public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
    {
        internal SearchResultCollection(IList<SearchResult> results) : base(results) { }
        public void Dispose() { }
    }

    // Names are case-insensitive and kept as the server sends them (e.g. "member;range=0-*").
    public class ResultPropertyCollection
    {
        readonly Dictionary<string, object[]> values;
        internal ResultPropertyCollection(Dictionary<string, object[]> values) { this.values = values; }

        public ResultPropertyValueCollection this[string name] =>
            new ResultPropertyValueCollection(values.TryGetValue(name, out var v) ? v : new object[0]);

        public bool Contains(string propertyName) => values.ContainsKey(propertyName);
    }

    public class ResultPropertyValueCollection : ReadOnlyCollection<object>
    {
        internal ResultPropertyValueCollection(IList<object> values) : base(values) { }
    }
}
