/*
 * Checks the exit codes and messages for bad input: 2 with usage text when the LDAP path is
 * missing, 1 for an object that does not exist, and 1 for an unsupported object class.
 */
namespace ImportAD.Tests;

public class StartTests
{
  [Fact]
  public void RefusesBadArgumentsAndMissingOrUnsupportedObjects()
  {
    string db = Run.NewDb();
    var usage = Run.Import(db, "-users");
    Assert.Equal(2, usage.Code);
    Assert.Contains("Usage:", usage.Output);

    var missing = Run.Import(db, "-users", "LDAP://localhost/CN=Nobody,DC=corp,DC=local");
    Assert.Equal(1, missing.Code);
    Assert.Contains("does not exist", missing.Output);

    var unsupported = Run.Import(db, "-users", "LDAP://localhost/CN=Partitions,CN=Configuration,DC=corp,DC=local");
    Assert.Equal(1, unsupported.Code);
    Assert.Contains("Unsupported object class 'crossRefContainer'", unsupported.Output);
  }
}
