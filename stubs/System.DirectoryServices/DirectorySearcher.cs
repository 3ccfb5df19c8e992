// Part of the stand-in for Windows' System.DirectoryServices: DirectorySearcher and its results.
namespace System.DirectoryServices
{
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Linq;

  public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

  public class DirectorySearcher : IDisposable
  {
    public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, "(objectClass=*)")
    {
    }

    public DirectorySearcher(DirectoryEntry searchRoot, string filter)
    {
      SearchRoot = searchRoot;
      Filter = filter;
    }

    public DirectoryEntry SearchRoot { get; }
    public string Filter { get; set; }
    public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
    public StringCollection PropertiesToLoad { get; } = new StringCollection();
    public int PageSize { get; set; }

    public SearchResult FindOne() => FindAll().FirstOrDefault();

    public SearchResultCollection FindAll()
    {
      var address = SearchRoot.Address;
      var connection = SearchRoot.Connect();
      var attributes = PropertiesToLoad.Count == 0 ? null : PropertiesToLoad.Cast<string>().ToArray();
      var results = new SearchResultCollection();
      foreach (var entry in Ldap.Search(connection, address.Dn, Filter, SearchScope, attributes, PageSize))
        results.Add(new SearchResult(address.PathOf(entry.DistinguishedName), Ldap.Properties(connection, entry)));
      return results;
    }

    public void Dispose()
    {
    }
  }

  /// <summary>
  /// Unlike the library's read-only SearchResultCollection, this one is a List that can be changed,
  /// and its Dispose does nothing.
  /// </summary>
  public class SearchResultCollection : List<SearchResult>, IDisposable
  {
    public void Dispose()
    {
    }
  }

  public class SearchResult
  {
    internal SearchResult(string path, PropertyCollection properties)
    {
      Path = path;
      Properties = properties;
    }

    public string Path { get; }
    public PropertyCollection Properties { get; }
  }
}
