/*
 * Binds AdObject straight to sample DNs and checks how values are typed and formatted, how group
 * members, the NetBIOS name and the LCID are read, and how the port in a path is handled. No
 * database is used. The constructor sets the static AD credentials, and xUnit runs it before every
 * test.
 */
using System.DirectoryServices;
using Mimerex.ImportAD;

namespace ImportAD.Tests;

/// <summary>The reading rules of AD and AdObject over the sample directory.</summary>
public class ReadingTests
{
  /// <summary>
  /// Ann's DN is shared by several of the tests.
  /// </summary>
  private const string Ann = "CN=Ann Smith,OU=Sales,DC=corp,DC=local";

  public ReadingTests()
  {
    AD.UserName = Run.Admin;
    AD.UserPswd = Run.Password;
  }

  private static AdObject Bind(string dn) => new AdObject("LDAP://localhost/" + dn, Run.Admin, Run.Password);

  [Fact]
  public void ValuesAreTypedBySchemaAndFormattedByParamStringOrNull()
  {
    var ann = Bind(Ann);
    Assert.IsType<int>(ann.Properties["userAccountControl"].Value);
    Assert.IsType<DateTime>(ann.Properties["whenCreated"].Value);
    Assert.IsType<bool>(Bind("CN=Administrator,CN=Users,DC=corp,DC=local").Properties["isCriticalSystemObject"].Value);

    Assert.Equal(ann.Guid.ToString(), AD.ParamStringOrNull(ann, "objectGUID"));
    // Bytes are written as comma-separated hex with "0x" and no zero padding, so a zero byte shows
    // as 0x0.
    Assert.Equal("0xFF,0xD8,0xFF,0xE0,0x0,0x10,0x4A,0x46,0x49,0x46,0x0,0x1,0x1", AD.ParamStringOrNull(ann, "thumbnailPhoto"));
    Assert.Equal("S-1-5-21-1111-2222-3333-" + ann.RID, AD.ParamStringOrNull(ann, "objectSid"));
    Assert.Equal("111; 222", AD.ParamStringOrNull(ann, "otherTelephone"));
    var pwdLastSet = DateTime.Parse((string)AD.ParamStringOrNull(ann, "pwdLastSet"));
    // pwdLastSet must parse as a date between one minute before whenCreated and now.
    Assert.InRange(pwdLastSet, ((DateTime)ann.Properties["whenCreated"].Value).AddMinutes(-1), DateTime.UtcNow);
    // An attribute with no value gives DBNull.Value, not null.
    Assert.Equal(DBNull.Value, AD.ParamStringOrNull(ann, "jpegPhoto"));
  }

  [Fact]
  public void LargeIntegerLowWordIsUnsigned()
  {
    // LowPart -1 counts as 0xFFFFFFFF, so 1 * 2^32 + 0xFFFFFFFF = 0x1FFFFFFFF.
    Assert.Equal(0x1FFFFFFFFL, AD.ConvertADSLargeIntegerToInt64(new { HighPart = 1, LowPart = -1 }));
  }

  [Fact]
  public void GroupMembersComeFromTheRangedRead()
  {
    Assert.Equal(new[] { "LDAP://localhost/" + Ann, "LDAP://localhost/CN=Eve Gone,OU=IT,DC=corp,DC=local" },
      AD.GetGroupMembers(Bind("CN=IT Staff,OU=IT,DC=corp,DC=local")).OrderBy(m => m));
  }

  [Fact]
  public void NetbiosNameComesFromThePartitions()
  {
    Assert.Equal("CORP", AD.GetNetbiosDomainName(Bind(Ann)));
  }

  [Fact]
  public void LcidComesFromPreferredLanguageElseCountryCode()
  {
    Assert.Equal(1031, Bind(Ann).LCID);
    Assert.Equal(1029, Bind("CN=Bob Lead,OU=Sales,DC=corp,DC=local").LCID);
    // Carol gets 0 as her LCID.
    Assert.Equal(0, Bind("CN=Carol White,OU=EMEA,OU=Sales,DC=corp,DC=local").LCID);
  }

  [Fact]
  public void PathGivesHostAndPortAndPort636UsesLdaps()
  {
    var plain = Bind(Ann);
    Assert.Equal("localhost", plain.HostnameWithPort);
    // With no port in the path, Port is null and the host stands alone.
    Assert.Null(plain.Port);

    var ssl = new AdObject("LDAP://localhost:636/" + Ann, Run.Admin, Run.Password);
    Assert.Equal("localhost:636", ssl.HostnameWithPort);
    // Port 636 switches the binding to encryption, and attributes can still be read over it.
    Assert.Equal(AuthenticationTypes.Encryption, ssl.AuthenticationType);
    Assert.Equal("ann", ssl.Properties["sAMAccountName"].Value);
  }
}
