/*
 * Runs the importer with "-admin" on fresh databases and checks the roles, persons and links it
 * wrote. Users reads the person nodes linked to a role through tblRoleUser, and Groups reads the
 * member roles linked through tblRoleRole. Counts sums up five tables, so a second run can be
 * checked for leaving the row counts alone. Each test builds its own database with Run.NewDb, so
 * no test sees another's rows.
 */
namespace ImportAD.Tests;

public class AdminTests
{
  /// <summary>
  /// The role name is placed inside quotes in the SQL text, and the names come back sorted so the
  /// array compares in a fixed order.
  /// </summary>
  private static string[] Users(string db, string role) => Run.Query(db,
    $"select n.txtName from tblRoleUser u join tblRole r on r.intRoleId=u.lintRoleId join tblNode n on n.intNodeId=u.lintNodeId where r.txtName='{role}' order by 1")
    .Select(r => (string)r[0]).ToArray();

  /// <summary>
  /// No order by is given here, and every test that uses this expects a single row.
  /// </summary>
  private static string[] Groups(string db, string role) => Run.Query(db,
    $"select m.txtName from tblRoleRole rr join tblRole r on r.intRoleId=rr.lintRoleId join tblRole m on m.intRoleId=rr.lintMemberRoleId where r.txtName='{role}'")
    .Select(r => (string)r[0]).ToArray();

  /// <summary>
  /// Joins the counts in the fixed table order given, for example "2,4,4,2,6", so two equal strings
  /// mean that none of the five tables changed size.
  /// </summary>
  private static string Counts(string db) => string.Join(",", new[] { "tblRole", "tblPerson", "tblRoleUser", "tblRoleRole", "tblNode" }
    .Select(t => Run.Scalar(db, "select count(*) from " + t)));

  [Fact]
  public void GroupBecomesRoleWithItsMembersAsPersons()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-admin", "-i", Run.SalesTeam).Code);
    // Sales Team and Sales Leads each list the other as a member role, so the import has to get
    // through this nesting cycle and still exit with 0.
    Assert.Equal(new[] { "Ann Smith", "Carol White" }, Users(db, "Sales Team"));
    Assert.Equal(new[] { "Sales Leads" }, Groups(db, "Sales Team"));
    Assert.Equal(new[] { "Bob Lead", "Dave Boss" }, Users(db, "Sales Leads"));
    Assert.Equal(new[] { "Sales Team" }, Groups(db, "Sales Leads"));

    // "CORP\\ann" in C# is CORP\ann, the NetBIOS-qualified login, and Single fails the test unless
    // exactly one person matches.
    var ann = Run.Query(db, "select p.txtName, txtLogin, intLCID, txtDN, length(imgPortrait), txtPortraitHash, n.lintClassId from tblPerson p join tblNode n on n.intNodeId=p.lintNodeId where txtLogin='CORP\\ann'").Single();
    // Take(5) compares only the first five columns: name, login, LCID 1031, DN and a 13-byte
    // portrait, the same 13 bytes that ReadingTests reads from thumbnailPhoto.
    Assert.Equal(new object[] { "Ann Smith", "CORP\\ann", 1031L, "CN=Ann Smith,OU=Sales,DC=corp,DC=local", 13L }, ann.Take(5));
    // Only the hash length, 64 characters, is checked, not its value.
    Assert.Equal(64, ((string)ann[5]).Length);
    Assert.Equal(7L, ann[6]);

    // This second run has no "-i" flag, and the unchanged counts show that importing again adds
    // and removes no rows.
    string counts = Counts(db);
    Assert.Equal(0, Run.Import(db, "-admin", Run.SalesTeam).Code);
    Assert.Equal(counts, Counts(db));
  }

  [Fact]
  public void OuImportTakesItsGroupsAndSkipsOutsideMembersUnlessAsked()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-admin", "LDAP://localhost/OU=IT,DC=corp,DC=local").Code);
    // Ann's DN lies in OU=Sales, outside OU=IT, so without -outsidegroups she is left out of IT
    // Staff.
    Assert.Equal(new[] { "Dave Boss", "Eve Gone" }, Users(db, "IT Staff"));
    // Eve Gone is still imported here, marked with bDisabled 1.
    Assert.Equal(1L, Run.Scalar(db, "select bDisabled from tblPerson where txtName='Eve Gone'"));

    // This run goes on the same database, and the flag adds the outside member Ann to the role.
    Assert.Equal(0, Run.Import(db, "-admin", "-outsidegroups", "LDAP://localhost/OU=IT,DC=corp,DC=local").Code);
    Assert.Equal(new[] { "Ann Smith", "Dave Boss", "Eve Gone" }, Users(db, "IT Staff"));
  }

  [Fact]
  public void ForeignSecurityPrincipalsResolveThroughTheConfiguredDomains()
  {
    // Two foreign domains are set up, one with 1 in the third column and one with 0; the SID in
    // the FSP at 58 belongs to the domain with 0.
    string db = Run.NewDb(@"insert into tblForeignDomain values ('S-1-5-21-4444-5555-6666', 'LDAP://127.0.0.2/DC=other,DC=local', 1),
      ('S-1-5-21-7-7-7', 'LDAP://127.0.0.2/DC=other,DC=local', 0);");
    // The import runs as the importer account rather than the administrator.
    var run = Run.ImportAs(Run.Importer, db, "-admin", "LDAP://localhost/CN=Partners,CN=Users,DC=corp,DC=local");
    Assert.Equal(0, run.Code);
    Assert.Contains("FSP was ignored", run.Output);
    // Each expected message ends at the first comma of the DN, so the rest of the path is not
    // pinned.
    Assert.Contains("Unknown domain for FSP: LDAP://localhost/CN=S-1-5-21-9-9-9-1001,", run.Output);
    Assert.Contains("Skipped ForeignSecurityPrincipal \"LDAP://localhost/CN=S-1-5-21-7-7-7-1001,", run.Output);
    Assert.Contains("Skipped nonexisting ForeignSecurityPrincipal \"LDAP://localhost/CN=S-1-5-21-4444-5555-6666-9999,", run.Output);
    Assert.Equal(new[] { "Olga Other" }, Users(db, "Partners"));
    // Olga is the only person row, and her login carries the other domain's NetBIOS name.
    Assert.Equal("OTHER\\olga", Run.Scalar(db, "select txtLogin from tblPerson"));
  }

  [Fact]
  public void ManagersAreSetAndCachedUpTheChain()
  {
    // Turns on the PersonManagers setting before the import runs.
    string db = Run.NewDb("update tblSetting set txtValue='1' where txtName='PersonManagers';");
    Assert.Equal(0, Run.Import(db, "-admin", Run.SalesTeam).Code);
    // Each row reads "person>manager:level". Bob manages Ann and Dave manages Bob, so Ann>Dave is
    // stored with level 2, one step further up the chain.
    Assert.Equal(new[] { "Ann Smith>Bob Lead:1", "Ann Smith>Dave Boss:2", "Bob Lead>Dave Boss:1" }, Run.Query(db,
      "select p.txtName || '>' || m.txtName || ':' || intLevel from tblPersonManager c join tblPerson p on p.lintNodeId=c.lintPersonId join tblPerson m on m.lintNodeId=c.lintManagerId order by 1")
      .Select(r => (string)r[0]));
  }

  [Fact]
  public void RemoveUsersRemovesThoseNotMetAndKeepsTheRest()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-admin", Run.SalesTeam).Code);
    // The second run meets only IT Staff: Ann and Dave are members and stay, Eve is added, and Bob
    // and Carol are removed.
    Assert.Equal(0, Run.Import(db, "-admin", "-removeusers", Run.ItStaff).Code);
    Assert.Equal(new object[] { "Ann Smith", "Dave Boss", "Eve Gone" }, Run.Query(db, "select txtName from tblPerson order by 1").Select(r => r[0]));
    // Sales Team keeps only the one of its users who survived the removal.
    Assert.Equal(new[] { "Ann Smith" }, Users(db, "Sales Team"));
  }
}
