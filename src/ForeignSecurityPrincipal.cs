namespace Mimerex.ImportAD
{
  /// <summary>
  /// Resolves a foreign security principal to the object it stands for, through the foreign domains
  /// configured in the database.
  /// </summary>
  public static class ForeignSecurityPrincipal
  {
    public enum ResolveResult { Resolved, Skipped, NotFound, UnknownDomain, Ignored }

    public static ResolveResult Resolve(AdObject fsp, out AdObject member)
    {
      member = null;
      if (!fsp.IsResolvableObject)
        return ResolveResult.Ignored;

      string path;
      bool enabled;
      if (!Db.GetForeignDomain(AD.DomainSidFromObjectSid(fsp.SID), out path, out enabled))
        return ResolveResult.UnknownDomain;
      if (!enabled)
        return ResolveResult.Skipped;

      var found = AD.SearchObjects(new AdObject(path, AD.UserName, AD.UserPswd), string.Format("(objectSid={0})", fsp.SID));
      if (found.Count == 0)
        return ResolveResult.NotFound;
      member = new AdObject(found[0], AD.UserName, AD.UserPswd);
      return ResolveResult.Resolved;
    }
  }
}
