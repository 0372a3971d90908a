// Stand-in for System.DirectoryServices.DirectorySearcher and its results (ADSI, Windows only):
// a subtree search under the search root, paged when PageSize is set.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, null, null)
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter) : this(searchRoot, filter, null)
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad)
        {
            _searchRoot = searchRoot;
            Filter = filter ?? "(objectClass=*)";
            if (propertiesToLoad != null)
                PropertiesToLoad.AddRange(propertiesToLoad);
        }

        public string Filter { get; set; }

        public int PageSize { get; set; }

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Find(0));
        }

        public SearchResult FindOne()
        {
            return Find(1).FirstOrDefault();
        }

        List<SearchResult> Find(int sizeLimit)
        {
            var results = new List<SearchResult>();
            using (var connection = _searchRoot.Connect())
            {
                var request = new SearchRequest(_searchRoot.DistinguishedName, Filter, SearchScope.Subtree, PropertiesToLoad.Cast<string>().ToArray()) { SizeLimit = sizeLimit };
                var paging = new PageResultRequestControl(PageSize);
                if (PageSize > 0)
                    request.Controls.Add(paging);

                while (true)
                {
                    SearchResponse response;
                    try
                    {
                        response = (SearchResponse) connection.SendRequest(request);
                    }
                    catch (DirectoryOperationException ex) when (ex.Response.ResultCode == ResultCode.SizeLimitExceeded)
                    {
                        response = (SearchResponse) ex.Response;
                    }
                    // Each result keeps only the entry's distinguished name and binds again on
                    // GetDirectoryEntry. The real SearchResult also carries Path and the loaded
                    // PropertiesToLoad values in Properties.
                    results.AddRange(response.Entries.Cast<SearchResultEntry>().Select(entry => new SearchResult(() => _searchRoot.CreateEntry(entry.DistinguishedName))));

                    var pageResponse = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                    if (PageSize <= 0 || pageResponse == null || pageResponse.Cookie.Length == 0)
                        return results;
                    paging.Cookie = pageResponse.Cookie;
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            _results = results;
        }

        public IEnumerator GetEnumerator() => _results.GetEnumerator();

        /// <summary>
        /// Does nothing in this stub; the real SearchResultCollection frees its unmanaged search
        /// handle here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        readonly Func<DirectoryEntry> _createEntry;

        internal SearchResult(Func<DirectoryEntry> createEntry)
        {
            _createEntry = createEntry;
        }

        public DirectoryEntry GetDirectoryEntry() => _createEntry();
    }
}
