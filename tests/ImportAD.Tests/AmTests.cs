/*
 * Imports OUs, users and computers with the matching flags and checks the nodes, their parents and
 * their properties in tblNode and tblProperty. Node finds a node id by name, and Property reads
 * one value of a given kind. The tests also cover finding a node again by key, flat import under a
 * given parent, error flags and a refused run.
 */
namespace ImportAD.Tests;

public class AmTests
{
  /// <summary>
  /// Scalar gives null when no row matches, and Convert.ToInt32(null) returns 0, so an unknown name
  /// yields 0 instead of throwing.
  /// </summary>
  private static int Node(string db, string name) => Convert.ToInt32(Run.Scalar(db, $"select intNodeId from tblNode where txtName='{name}'"));

  /// <summary>
  /// The as cast gives null both when there is no such property and when the value is not text.
  /// </summary>
  private static string Property(string db, string name, int kind) =>
    Run.Scalar(db, $"select txtValue from tblProperty p join tblNode n on n.intNodeId=p.lintNodeId where n.txtName='{name}' and p.lintKindId={kind}") as string;

  [Fact]
  public void OusBecomeNestedFolders()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-ou", Run.Domain).Code);
    // Each OU becomes a class-30 node. EMEA sits under Sales, and Sales, at the top of the domain,
    // has parent 1.
    Assert.Equal(30L, Run.Scalar(db, "select lintClassId from tblNode where txtName='EMEA'"));
    Assert.Equal((long)Node(db, "Sales"), Run.Scalar(db, "select lintParentId from tblNode where txtName='EMEA'"));
    Assert.Equal(1L, Run.Scalar(db, "select lintParentId from tblNode where txtName='Sales'"));
  }

  [Fact]
  public void UsersGetTheirPropertiesAndAreFoundAgain()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-users", Run.Domain).Code);
    Assert.Equal(7L, Run.Scalar(db, "select lintClassId from tblNode where txtName='Ann Smith'"));
    Assert.StartsWith("S-1-5-21-1111-2222-3333-", Property(db, "Ann Smith", 3));
    Assert.True(DateTime.Parse(Property(db, "Ann Smith", 4)) > new DateTime(2020, 1, 1));
    // A multi-valued attribute is stored as one string joined with "; ".
    Assert.Equal("111; 222", Property(db, "Ann Smith", 5));
    // Unlike the -admin import, -users does not write Eve Gone at all.
    Assert.Null(Run.Scalar(db, "select intNodeId from tblNode where txtName='Eve Gone'"));
    // No property row may be left on node id 0.
    Assert.Equal(0L, Run.Scalar(db, "select count(*) from tblProperty where lintNodeId=0"));

    // Bob's node loses its GUID and a property changes: the next run finds it by key and mends both.
    object nodes = Run.Scalar(db, "select count(*) from tblNode");
    // Clears Bob's GUID and sets every kind-2 property to 'old', so the next run has to match Bob
    // by key and rewrite both.
    Run.Execute(db, $"update tblNode set txtLDAPGUID=null where intNodeId={Node(db, "Bob Lead")}; update tblProperty set txtValue='old' where lintKindId=2");
    Assert.Equal(0, Run.Import(db, "-users", Run.Domain).Code);
    // An unchanged node count shows that Bob was found again and not added as a new node.
    Assert.Equal(nodes, Run.Scalar(db, "select count(*) from tblNode"));
    Assert.Equal("bob@corp.local", Property(db, "Bob Lead", 2));
    Assert.NotNull(Run.Scalar(db, "select txtLDAPGUID from tblNode where txtName='Bob Lead'"));
  }

  [Fact]
  public void ComputersBecomeComputerNodes()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-computers", Run.Domain).Code);
    Assert.Equal(5L, Run.Scalar(db, "select lintClassId from tblNode where txtName='PC1'"));
    Assert.Equal("srv1.corp.local", Property(db, "SRV1", 10));
    Assert.Null(Run.Scalar(db, "select intNodeId from tblNode where txtName='Ann Smith'"));
    // OLD1 is not imported.
    Assert.Null(Run.Scalar(db, "select intNodeId from tblNode where txtName='OLD1'"));
    Assert.Equal(0L, Run.Scalar(db, "select count(*) from tblProperty where lintNodeId=0"));
  }

  [Fact]
  public void FlatImportTakesOneLevelUnderTheGivenParent()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-ou", "LDAP://localhost/OU=IT,DC=corp,DC=local").Code);
    int it = Node(db, "IT");
    // Carol White lives one level deeper, in OU=EMEA, so a flat import of Sales places only Ann
    // and Bob under IT.
    Assert.Equal(0, Run.Import(db, "-users", "-flat", "-parent", it.ToString(), Run.Sales).Code);
    Assert.Equal(new object[] { "Ann Smith", "Bob Lead" },
      Run.Query(db, $"select txtName from tblNode where lintParentId={it} order by txtName").Select(r => r[0]));
  }

  [Fact]
  public void NodesMissingAMandatoryPropertyAreInError()
  {
    string db = Run.NewDb();
    Assert.Equal(0, Run.Import(db, "-ou", "-computers", Run.Domain).Code);
    // Exactly EMEA and SRV1 are flagged with bError after this import.
    Assert.Equal(new object[] { "EMEA", "SRV1" }, Run.Query(db, "select txtName from tblNode where bError=1 order by txtName").Select(r => r[0]));
  }

  [Fact]
  public void AnAdClassMissingFromTheMapIsRefused()
  {
    // Removing the map row for computer makes the run fail with exit code 1.
    string db = Run.NewDb("delete from tblAdMap where txtAdClass='computer';");
    var run = Run.Import(db, "-computers", Run.Domain);
    Assert.Equal(1, run.Code);
    Assert.Contains("AdMap: no key AD attribute for AdClass: computer", run.Output);
  }
}
