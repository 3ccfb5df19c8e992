// Part of the stand-in for Windows' System.DirectoryServices: the LDAP work behind it, through
// System.DirectoryServices.Protocols. Connections are reused per server and credentials; values are
// typed by the attribute's syntax in the server's schema, as ADSI types them.
namespace System.DirectoryServices
{
  using System.Collections.Generic;
  using System.DirectoryServices.ActiveDirectory;
  using System.DirectoryServices.Protocols;
  using System.Globalization;
  using System.Linq;
  using System.Net;
  using System.Text;

  internal static class Ldap
  {
    private const int ReferralError = 8235;
    private static readonly Dictionary<string, LdapConnection> Connections = new Dictionary<string, LdapConnection>();
    private static readonly Dictionary<LdapConnection, ActiveDirectorySchema> Schemas = new Dictionary<LdapConnection, ActiveDirectorySchema>();

    public static LdapConnection Connect(LdapPath address, string username, string password)
    {
      string key = string.Join("\n", address.Host, address.Port, address.Ssl, username, password);
      if (Connections.TryGetValue(key, out var connection))
        return connection;
      connection = new LdapConnection(new LdapDirectoryIdentifier(address.Host, address.Port));
      connection.SessionOptions.ProtocolVersion = 3;
      // The library's searcher chases external referrals by default; here none are chased, and a
      // referral answer fails with ReferralError.
      connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
      if (address.Ssl)
        connection.SessionOptions.SecureSocketLayer = true;
      // The library's DirectoryEntry binds with Secure authentication by default; here a user name
      // gives a simple bind, and no user gives an anonymous bind.
      connection.AuthType = username == null ? AuthType.Anonymous : AuthType.Basic;
      try
      {
        connection.Bind(username == null ? null : new NetworkCredential(username, password));
      }
      catch (Exception ex) when (ex is LdapException || ex is DirectoryOperationException)
      {
        connection.Dispose();
        throw new DirectoryServicesCOMException($"Binding {address.Host}:{address.Port} failed: {ex.Message}", 0, ex);
      }
      Connections[key] = connection;
      return connection;
    }

    /// <summary>Searches, paged when pageSize is above 0; continuation references are skipped.</summary>
    public static IEnumerable<SearchResultEntry> Search(LdapConnection connection, string dn, string filter, SearchScope scope, string[] attributes, int pageSize)
    {
      var request = new SearchRequest(dn, filter, (Protocols.SearchScope)scope, attributes);
      var page = new PageResultRequestControl(pageSize);
      if (pageSize > 0)
        request.Controls.Add(page);
      while (true)
      {
        var response = Send(connection, request);
        foreach (SearchResultEntry entry in response.Entries)
          yield return entry;
        var cookie = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
        if (pageSize <= 0 || cookie == null || cookie.Length == 0)
          yield break;
        page.Cookie = cookie;
      }
    }

    private static SearchResponse Send(LdapConnection connection, SearchRequest request)
    {
      try
      {
        return (SearchResponse)connection.SendRequest(request);
      }
      catch (DirectoryOperationException ex)
      {
        var code = ex.Response?.ResultCode ?? ResultCode.Other;
        throw new DirectoryServicesCOMException($"{ex.Message} ({request.DistinguishedName})",
          code == ResultCode.Referral ? ReferralError : (int)code, ex);
      }
      catch (LdapException ex)
      {
        throw new DirectoryServicesCOMException($"{ex.Message} ({request.DistinguishedName})", ex.ErrorCode, ex);
      }
    }

    /// <summary>The attributes of an entry, each value typed by its schema syntax.</summary>
    public static PropertyCollection Properties(LdapConnection connection, SearchResultEntry entry)
    {
      if (!Schemas.TryGetValue(connection, out var schema))
        Schemas[connection] = schema = new ActiveDirectorySchema(connection);
      var properties = new PropertyCollection();
      foreach (DirectoryAttribute attribute in entry.Attributes.Values)
      {
        var syntax = schema.FindProperty(attribute.Name.Split(';')[0])?.Syntax ?? ActiveDirectorySyntax.DirectoryString;
        var values = new PropertyValueCollection();
        foreach (byte[] raw in attribute.GetValues(typeof(byte[])))
          values.Add(Typed(raw, syntax));
        properties.Set(attribute.Name, values);
      }
      return properties;
    }

    private static object Typed(byte[] raw, ActiveDirectorySyntax syntax)
    {
      if (syntax == ActiveDirectorySyntax.OctetString || syntax == ActiveDirectorySyntax.Sid)
        return raw;
      string text = Encoding.UTF8.GetString(raw);
      switch (syntax)
      {
        case ActiveDirectorySyntax.Int: return int.Parse(text, CultureInfo.InvariantCulture);
        // Large integers become LargeInteger here, even in search results, where the library's
        // searcher gives a long.
        case ActiveDirectorySyntax.Int64: return new LargeInteger(long.Parse(text, CultureInfo.InvariantCulture));
        case ActiveDirectorySyntax.Bool: return text == "TRUE";
        case ActiveDirectorySyntax.GeneralizedTime:
        case ActiveDirectorySyntax.UtcTime:
          return DateTime.ParseExact(text, new[] { "yyyyMMddHHmmss.fZ", "yyyyMMddHHmmssZ", "yyMMddHHmmssZ" }, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        default: return text;
      }
    }

    /// <summary>The string values of one attribute of the first entry found, for the stand-in's own reads.</summary>
    public static string Read(LdapConnection connection, string dn, string attribute) =>
      Search(connection, dn, "(objectClass=*)", SearchScope.Base, new[] { attribute }, 0)
        .Select(e => e.Attributes.Contains(attribute) ? (string)e.Attributes[attribute][0] : null).FirstOrDefault();
  }
}
