// Stand-in for Windows' System.DirectoryServices.ActiveDirectory: the domain, domain controller and
// schema look-ups that ImportAD calls, read over LDAP through System.DirectoryServices.Protocols.
namespace System.DirectoryServices.ActiveDirectory
{
  using System.Collections.Generic;
  using System.DirectoryServices.Protocols;

  public enum DirectoryContextType { Domain = 0, DirectoryServer = 2 }

  public enum ActiveDirectorySyntax { DirectoryString, OctetString, Sid, Int, Int64, Bool, GeneralizedTime, UtcTime }

  public class ActiveDirectoryObjectNotFoundException : Exception
  {
    public ActiveDirectoryObjectNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }
  }

  public class DirectoryContext
  {
    /// <summary>
    /// contextType is ignored here, and Name is always used as an LDAP host, whereas the library
    /// looks up a controller for the domain named by a Domain context.
    /// </summary>
    public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
    {
      Name = name;
      UserName = username;
      Password = password;
    }

    public string Name { get; }
    internal string UserName { get; }
    internal string Password { get; }

    internal LdapConnection Connect() =>
      System.DirectoryServices.Ldap.Connect(new LdapPath("LDAP://" + Name, false), UserName, Password);
  }

  public class Domain
  {
    private Domain(string name)
    {
      Name = name;
    }

    public string Name { get; }

    /// <summary>Throws ActiveDirectoryObjectNotFoundException when no server for the domain name answers.</summary>
    public static Domain GetDomain(DirectoryContext context)
    {
      try
      {
        context.Connect();
      }
      catch (Exception ex)
      {
        throw new ActiveDirectoryObjectNotFoundException($"No server answers for the domain {context.Name}.", ex);
      }
      return new Domain(context.Name);
    }

    /// <summary>The server that answered for the domain name.</summary>
    public DomainController FindDomainController() => new DomainController(Name);
  }

  public class DomainController
  {
    internal DomainController(string name)
    {
      Name = name;
    }

    public string Name { get; }
  }

  public class ActiveDirectorySchemaProperty
  {
    internal ActiveDirectorySchemaProperty(ActiveDirectorySyntax syntax)
    {
      Syntax = syntax;
    }

    public ActiveDirectorySyntax Syntax { get; }
  }

  /// <summary>The attribute syntaxes of a server's schema naming context.</summary>
  public class ActiveDirectorySchema
  {
    private readonly Dictionary<string, ActiveDirectorySyntax> syntaxes = new Dictionary<string, ActiveDirectorySyntax>(StringComparer.OrdinalIgnoreCase);

    internal ActiveDirectorySchema(LdapConnection connection)
    {
      string schemaDn = System.DirectoryServices.Ldap.Read(connection, "", "schemaNamingContext");
      var attributes = new[] { "lDAPDisplayName", "attributeSyntax", "oMSyntax" };
      foreach (var entry in System.DirectoryServices.Ldap.Search(connection, schemaDn, "(objectClass=attributeSchema)", System.DirectoryServices.SearchScope.OneLevel, attributes, 1000))
        syntaxes[(string)entry.Attributes["lDAPDisplayName"][0]] =
          ToSyntax((string)entry.Attributes["attributeSyntax"][0], (string)entry.Attributes["oMSyntax"][0]);
    }

    public static ActiveDirectorySchema GetSchema(DirectoryContext context) => new ActiveDirectorySchema(context.Connect());

    /// <summary>null for an attribute the schema does not hold.</summary>
    public ActiveDirectorySchemaProperty FindProperty(string ldapDisplayName) =>
      syntaxes.TryGetValue(ldapDisplayName, out var syntax) ? new ActiveDirectorySchemaProperty(syntax) : null;

    private static ActiveDirectorySyntax ToSyntax(string attributeSyntax, string omSyntax)
    {
      switch (attributeSyntax)
      {
        case "2.5.5.8": return ActiveDirectorySyntax.Bool;
        case "2.5.5.9": return ActiveDirectorySyntax.Int;
        case "2.5.5.10": return ActiveDirectorySyntax.OctetString;
        case "2.5.5.11": return omSyntax == "23" ? ActiveDirectorySyntax.UtcTime : ActiveDirectorySyntax.GeneralizedTime;
        // The library reports this syntax as SecurityDescriptor, not OctetString.
        case "2.5.5.15": return ActiveDirectorySyntax.OctetString;
        case "2.5.5.16": return ActiveDirectorySyntax.Int64;
        case "2.5.5.17": return ActiveDirectorySyntax.Sid;
        // Syntaxes not listed become DirectoryString here, whereas the library's enum has its own
        // members for others, such as DN or CaseIgnoreString.
        default: return ActiveDirectorySyntax.DirectoryString;
      }
    }
  }
}
