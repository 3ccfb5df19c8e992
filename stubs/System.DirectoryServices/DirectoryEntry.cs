// Stand-in for Windows' ADSI-backed System.DirectoryServices: DirectoryEntry with its property cache,
// binding paths LDAP://host[:port]/DN, LDAP://host/RootDSE and LDAP://DN, handing the LDAP work on to
// System.DirectoryServices.Protocols. Only the members that ImportAD calls are here.
namespace System.DirectoryServices
{
  using System.Collections.Generic;
  using System.DirectoryServices.ActiveDirectory;
  using System.DirectoryServices.Protocols;
  using System.Linq;

  [Flags]
  public enum AuthenticationTypes { None = 0, Encryption = 2 }

  public class DirectoryServicesCOMException : System.Runtime.InteropServices.COMException
  {
    public DirectoryServicesCOMException(string message, int extendedError, Exception inner) : base(message, inner)
    {
      ExtendedError = extendedError;
    }

    public int ExtendedError { get; }
  }

  /// <summary>
  /// Dispose and Invoke do less than the real DirectoryEntry, and AuthenticationType starts from a
  /// different default.
  /// </summary>
  public class DirectoryEntry : IDisposable
  {
    private readonly string username, password;
    private PropertyCollection properties;

    public DirectoryEntry(string path, string username, string password)
    {
      Path = path;
      this.username = username;
      this.password = password;
    }

    public string Path { get; }
    /// <summary>
    /// This property starts as None in this stub, while the real DirectoryEntry defaults to Secure.
    /// </summary>
    public AuthenticationTypes AuthenticationType { get; set; }

    public PropertyCollection Properties => properties ??= Load(null);

    public Guid Guid => new Guid((byte[])Properties["objectGUID"].Value);

    public string SchemaClassName
    {
      get
      {
        var classes = Properties["objectClass"];
        return (string)classes[classes.Count - 1];
      }
    }

    public string Name => LdapPath.Rdns(Address.Dn).FirstOrDefault();

    public DirectoryEntry Parent
    {
      get
      {
        var address = Address;
        var rdns = LdapPath.Rdns(address.Dn);
        if (rdns.Count < 2)
          return null;
        return new DirectoryEntry(address.PathOf(string.Join(",", rdns.Skip(1))), username, password)
          { AuthenticationType = AuthenticationType };
      }
    }

    /// <summary>GetInfoEx(names, 0) reloads those attributes; Get(name) returns one, throwing when absent.</summary>
    public object Invoke(string methodName, params object[] args)
    {
      // This stub supports only GetInfoEx and Get and throws NotSupportedException for any other
      // name, unlike the real Invoke, which calls whatever method the ADSI object exposes.
      switch (methodName)
      {
        case "GetInfoEx":
          foreach (var reloaded in Load(((object[])args[0]).Cast<string>().ToArray()).Items)
            Properties.Set(reloaded.Key, reloaded.Value);
          return null;
        case "Get":
          var values = Properties[(string)args[0]];
          if (values.Count == 0)
            throw new DirectoryServicesCOMException($"The directory property {args[0]} cannot be found in the cache.", 0, null);
          return values.Value;
        default:
          throw new NotSupportedException(methodName);
      }
    }

    /// <summary>
    /// Dispose does nothing in this stub, while the real DirectoryEntry releases its underlying
    /// ADSI object here.
    /// </summary>
    public void Dispose()
    {
    }

    internal LdapPath Address => new LdapPath(Path, (AuthenticationType & AuthenticationTypes.Encryption) != 0);

    internal LdapConnection Connect() => Ldap.Connect(Address, username, password);

    private PropertyCollection Load(string[] attributes)
    {
      var connection = Connect();
      var entry = Ldap.Search(connection, Address.Dn, "(objectClass=*)", SearchScope.Base, attributes, 0).FirstOrDefault();
      if (entry == null)
        throw new DirectoryServicesCOMException($"There is no such object on the server: {Path}", 8240, null);
      return Ldap.Properties(connection, entry);
    }
  }

  /// <summary>Attribute values by name, case-insensitive; a missing name gives an empty collection.</summary>
  public class PropertyCollection
  {
    private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

    public PropertyValueCollection this[string name] => values.TryGetValue(name, out var v) ? v : new PropertyValueCollection();

    public bool Contains(string name) => values.ContainsKey(name);

    internal void Set(string name, PropertyValueCollection value) => values[name] = value;

    internal IEnumerable<KeyValuePair<string, PropertyValueCollection>> Items => values;
  }

  /// <summary>Value is null, the one value, or object[] for several; [i] throws when there is no such value.</summary>
  public class PropertyValueCollection : List<object>
  {
    public object Value => Count == 0 ? null : Count == 1 ? this[0] : ToArray();
  }

  /// <summary>An Int64-syntax value as ADSI's IADsLargeInteger gives it.</summary>
  public class LargeInteger
  {
    public LargeInteger(long value)
    {
      HighPart = (int)(value >> 32);
      LowPart = (int)value;
    }

    public int HighPart { get; }
    public int LowPart { get; }
  }

  /// <summary>An ADSI path taken apart: host and port (the DN's DC= parts when serverless) and the DN.</summary>
  internal class LdapPath
  {
    public readonly string HostPart, Host, Dn;
    public readonly int Port;
    public readonly bool Ssl;

    public LdapPath(string path, bool ssl)
    {
      string rest = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
      int slash = -1;
      for (int i = 0; i < rest.Length && slash < 0; i++)
        if (rest[i] == '\\') i++;
        else if (rest[i] == '/') slash = i;
      if (slash >= 0)
      {
        HostPart = rest.Substring(0, slash);
        Dn = rest.Substring(slash + 1);
      }
      else if (rest.Contains('='))
        Dn = rest;
      else
      {
        HostPart = rest;
        Dn = "";
      }
      Dn = Dn.Replace("\\/", "/");
      if (Dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
        Dn = "";
      Ssl = ssl;
      Port = ssl ? 636 : 389;
      Host = HostPart ?? string.Join(".", Rdns(Dn).Where(r => r.StartsWith("dc=", StringComparison.OrdinalIgnoreCase)).Select(r => r.Substring(3)));
      int colon = Host.LastIndexOf(':');
      if (colon >= 0)
      {
        Port = int.Parse(Host.Substring(colon + 1));
        Host = Host.Substring(0, colon);
      }
    }

    /// <summary>The ADSI path of another DN on the same server.</summary>
    public string PathOf(string dn) => "LDAP://" + (HostPart == null ? "" : HostPart + "/") + dn.Replace("/", "\\/");

    /// <summary>The RDNs of a DN, split at commas that are not escaped.</summary>
    public static List<string> Rdns(string dn)
    {
      var rdns = new List<string>();
      int start = 0;
      for (int i = 0; i < dn.Length; i++)
        if (dn[i] == '\\') i++;
        else if (dn[i] == ',')
        {
          rdns.Add(dn.Substring(start, i - start).Trim());
          start = i + 1;
        }
      if (dn.Length > 0)
        rdns.Add(dn.Substring(start).Trim());
      return rdns;
    }
  }
}
