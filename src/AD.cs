/*
 * Reads Active Directory entries and turns their attributes into import values: strings, numbers,
 * booleans, dates and images, with DBNull where a value is missing or cannot be parsed.
 * ParamStringOrNull looks up each attribute's schema syntax, caching the schema and each syntax in
 * static fields. It then hands octet strings, large integers and SIDs to SidToString and the
 * large-integer converters. Other helpers turn distinguished names into domain names and paths,
 * find the NetBIOS domain name in the configuration partition, walk up to the domain root, and
 * list the member paths of groups with paged and ranged searches. The static credentials must be
 * set before any method that binds.
 */
namespace Mimerex.ImportAD
{
  using System;
  using System.Collections.Generic;
  using System.DirectoryServices;
  using System.DirectoryServices.ActiveDirectory;
  using System.Reflection;

  internal class AD
  {
    #region AD import class

    // UserName and UserPswd are used when binding AD

    public static string UserName = null;
    public static string UserPswd = null;
    public static string DateTimeFormat = null;

    // - cached values (assuming that the domain will be always the same)
    private static Tuple<string,string> NetBiosNameCache = new Tuple<string, string>(string.Empty, string.Empty);
    /// <summary>
    /// Syntaxes are keyed by the attribute name as the caller spelled it. Only names found in the
    /// schema are stored, so an unknown name queries the schema again on every call.
    /// </summary>
    private static Dictionary<string, ActiveDirectorySyntax> AdPropSyntax = new Dictionary<string, ActiveDirectorySyntax>();
    /// <summary>
    /// Loaded on the first syntax lookup that misses the cache and reused afterwards, whatever
    /// domain later entries come from.
    /// </summary>
    private static ActiveDirectorySchema AdSchema = null;

    private static void Log(string text, params object[] args)
    {
      Program.Log(text, args);
    }

    private static void Log(string text)
    {
      Program.Log(text);
    }


    /// <summary>
    /// Turns a DN into a domain-first path. For example, "CN=Ann\, Lee,OU=Sales,DC=corp,DC=com"
    /// becomes "corp.com/Sales/Ann, Lee". Escaped commas come back as plain commas, not escaped
    /// ones.
    /// </summary>
    public static string DNtoPath(string DN) 
    {
      string domain = "";
      string OUs = "";

      // Replace escaped commas with a temporary replacement char
      //   Escaped commas will be then reverted back to normal commas after concatenation
      string[] dnm = DN.Replace("\\,", "\uFFFF").Split(',');

      // Components shorter than three characters, and prefixes other than DC, CN and OU (for
      // example O= or L=), are skipped.
      foreach (string item in dnm)
      {
        // check DN strings with length of 1 or 2
        if (item.Trim().Length >= 3)
          switch (item.Trim().ToLower().Substring(0,3)) 
          {
            // domain name reconstruction
            case "dc=":
              // DC labels are joined with dots in DN order, so DC=corp,DC=com gives corp.com.
              if (domain.Length > 0)
                domain = domain + "." + item.Trim().Substring(3);
              else
                domain = item.Trim().Substring(3);
              break;            
            case "cn=":
              // CN and OU names are prepended, so the leaf ends up last: CN=u,OU=Sales gives
              // /Sales/u.
              OUs = '/' + item.Trim().Substring(3)+OUs;
              break;
            case "ou=":
              OUs = '/' + item.Trim().Substring(3)+OUs;
              break;
          }
      }

      // Construct proper ADsPath
      domain = domain + OUs;
      // Replace the temporary replacement char with a regular comma
      domain = domain.Replace("\uffff", ",");
      return domain;
    }

    /// <summary>
    /// Expects the binary objectSid as a byte array, and the cast throws for any other type. Byte 0
    /// is the revision. Byte 1, the sub-authority count, is not read, because the loop simply runs
    /// to the end of the array. Example: 1,1,0,0,0,0,0,5,32,2,0,0 gives S-1-5-544.
    /// </summary>
    public static string SidToString(object obj) 
    {

      byte[] octet;
      string SID = "";

      octet = (byte[]) obj; 

      SID = "S-" + (octet[0]).ToString();

      long value = 0;

      // Next 6 bytes are SID authority value 
      for (int i = 2; i <= 7; i++) 
      {
        // The six authority bytes are big-endian: each step shifts the running value left by 8 and
        // adds the next byte.
        value = octet[i] + (value << 8);
      }

      SID = SID+"-" + value.ToString();

      // Get sub-authorities 
      for (int i = 8; i < octet.Length; i += 4) 
      {
        value = 0;
        // Each sub-authority is four little-endian bytes, so the highest byte is read first. For
        // example, 32,2,0,0 gives 2*256+32 = 544. A trailing group shorter than four bytes throws
        // IndexOutOfRangeException.
        for (int j = 3; j >= 0; j--) 
        {
          value = octet[i + j] + (value << 8);
        }        
        SID = SID+"-" + value.ToString();
      }

      return SID;
    }

    /// <summary>
    /// Example: "CN=A/B,OU=x" becomes "CN=A\/B,OU=x". A slash that is already escaped gets a second
    /// backslash.
    /// </summary>
    public static string CorrectLdapString(string str)
    {
      // Some group members contain slash (/) in their names. This will cause
      //  problems when creating valid ADs path which later form part of a valid LDAP query.
      //  The next line resolves this situation
      str = str.Replace("/", "\\/");
      return str;
    }

    /// <summary>
    /// Finds the domain's crossRef object in the configuration partition and returns its
    /// netBIOSName, or an empty string when none matches.
    /// </summary>
    public static string GetNetbiosDomainName(AdObject de) 
    {
      string dnsDomain = GetFQDN(de);
      // A single-entry cache keyed by DNS domain name, replaced whenever a name is found for a
      // different domain.
      if(dnsDomain == NetBiosNameCache.Item1){
        return NetBiosNameCache.Item2;
      }
      
      Log("DnsDomainName = {0}", new object[] { dnsDomain });

      Log("Connecting to RootDSE");
      string netBiosDomain = string.Empty;
      // Binds to the entry's own server and port when it has one, otherwise to the DNS domain
      // name.
      var hostname = de.HostnameWithPort == null ? dnsDomain : de.HostnameWithPort;
      using AdObject RootDSE = new AdObject(string.Format("LDAP://{0}/RootDSE", hostname), UserName, UserPswd);
      Log("Connected to RootDSE");

      string configurationNamingContext = RootDSE.Properties["configurationNamingContext"][0].ToString();
      Log("ConfigurationNamingContext={0}", new object[] { configurationNamingContext });

      using AdObject configurationEntry =
        new AdObject(string.Format("LDAP://{0}/cn=Partitions,{1}", hostname, configurationNamingContext), UserName, UserPswd);
      Log("Connected to Partitions, starting DS...");

      using DirectorySearcher ds = new DirectorySearcher(configurationEntry);
      ds.SearchScope = SearchScope.OneLevel;
      ds.PropertiesToLoad.Add("netbiosname");
      // A one-level search under Partitions with dnsRoot equal to the domain selects that domain's
      // crossRef. The netBIOSName=* term drops crossRefs that have no NetBIOS name.
      ds.Filter = string.Format("(&(objectcategory=Crossref)(dnsRoot={0})(netBIOSName=*))", dnsDomain);
      Log("Executing DS");
      SearchResult sr = ds.FindOne();
      if (sr!=null) 
      {
        Log("DS result: {0}", new object[] { sr });
        netBiosDomain = sr.Properties["netbiosname"][0].ToString();
        Log("NetBiosDomainName = {0}", new object[] { netBiosDomain });
        if (dnsDomain != NetBiosNameCache.Item1) 
        {
          NetBiosNameCache = new Tuple<string, string>(dnsDomain, netBiosDomain);
        }
      } 
      else 
      {
        Log("DS result: NULL");
      }
      // An empty result is not cached, so the next call for the same domain searches again.
      return netBiosDomain;
    }


    #region GetFQDN

    public static string GetFQDN(DirectoryEntry de, bool onlyLastLevel)
    {
      string path;

      if (de.Path.ToLower().Contains("dc="))
        path = de.Path;
      else
        path = de.Properties["DistinguishedName"].Value.ToString();

      string domain = "";
      // Splitting on '/' as well as ',' separates the server part from the first DN component.
      foreach (string element in path.Split(new char[] { ',', '/' }))
        if (element.Length > 2 && element.ToLower().StartsWith("dc="))
        {
          // With onlyLastLevel, the method returns at the second DC label, so only the first label
          // is kept.
          if (domain.Length > 0)
            if(!onlyLastLevel)
            domain += ".";
            else return domain;
          domain += element.ToLower().Substring(3);
        }

      return domain;
    }

    public static string GetFQDN(AdObject de)
    {
      return GetFQDN(de, false);
    }

    #endregion

    #region ParamStringOrNull

    // for OctetString: returns octets delimited with commas
    public static object ParamStringOrNull(AdObject de, string paramName)
    {
      // Returns a string, or DBNull when the property is absent or its value is null. The form of
      // the string depends on the attribute's schema syntax, which is resolved once per attribute
      // name and cached.
      string str = "";

      try
      {
        if (de.Properties[paramName] == null)
        {
          Log("Attribute '{0}' not found in collection, returning NULL",
            new object[] { paramName });
          return DBNull.Value;
        }

        object value = de.Properties[paramName].Value;
        Log("Attr. value: {0}", new object[] { value != null ? value : "NULL" });

        if (value == null)
          return DBNull.Value;

        // Use AD MetaData to get property syntax
        ActiveDirectorySyntax adSyntax = ActiveDirectorySyntax.DirectoryString;

        if (AdPropSyntax.ContainsKey(paramName))
        {
          adSyntax = AdPropSyntax[paramName];
        }
        else
        {
          if (AdSchema == null)
          {
            Log("AdSchema == NULL");
            DirectoryContext context = null;
            try
            {
              // Finds the schema through a domain context built from the entry's FQDN, then
              // through a server context on a domain controller found for that domain.
              DirectoryContext domainContext = new DirectoryContext(DirectoryContextType.Domain, GetFQDN(de), UserName, UserPswd);
              Log(@"DirectoryContext (domainContext) acquired");
              Domain domain = Domain.GetDomain(domainContext);
              Log("Domain = {0}", new object[] { domain.Name });
              DomainController domainController = domain.FindDomainController();
              Log("DomainController = {0}", new object[] { domainController.Name });
              context = new DirectoryContext(DirectoryContextType.DirectoryServer, domainController.Name, UserName, UserPswd);
              Log(@"DirectoryContext (dc) acquired");
            }

            catch (ActiveDirectoryObjectNotFoundException)
            {
              Log("ActiveDirectoryObjectNotFoundException thrown");
              // If the domain can't be found, the entry's own host is used instead. When that host
              // is empty, the exception is rethrown and the outer catch wraps it.
              string serverName = de.Hostname;
              Log("Server naame = {0}", new object[] { serverName });
              if (serverName.Length > 0)
              {
                context = new DirectoryContext(DirectoryContextType.DirectoryServer, serverName, UserName, UserPswd);
                Log(@"DirectoryContext (dc) acquired");
              }
              else
              {
                Log("ServerName.Length=0 throwing ActiveDirectoryObjectNotFoundException");
                throw;
              }
            }

            Log("Getting AdSchema...");
            AdSchema = ActiveDirectorySchema.GetSchema(context);
            Log("AdSchema acquired");
          }

          ActiveDirectorySchemaProperty adSchemaProp = AdSchema.FindProperty(paramName);

          if (adSchemaProp != null)
          {
            Log("AdSchema.FindProperty('{0}').Syntax", new object[] { paramName });
            adSyntax = adSchemaProp.Syntax;
            Log("AdSyntax acquired");
            AdPropSyntax[paramName] = adSyntax;
            Log("AdSyntax for param '{0}' = {1}", new object[] { paramName, adSyntax });
          }
          else
          {
            Log("AdSchema.FindProperty('{0}') returns NULL", new object[] { paramName });
          }
        }

        switch (adSyntax)
        {
          case ActiveDirectorySyntax.OctetString:
            // objectGUID is read through the entry's Guid property, giving standard GUID text
            // instead of a list of bytes.
            if (paramName.ToLower() == "objectguid")
            {
              Guid guid = de.Guid;
              str = guid.ToString();
              break;
            }
            foreach (byte byt in (byte[])value)
            {
              // Bytes are written in hex without padding, so the bytes 1 and 171 give "0x1,0xAB".
              str += string.Format("0x{0:X},", byt);
            }
            str = str.TrimEnd(new char[] { ',' });
            break;
          case ActiveDirectorySyntax.Int64:
            // Dates are written in the current culture. A zero or negative value yields DBNull,
            // whose ToString is an empty string.
            str = ParamDateTimeOrNullLargeInteger(de, paramName).ToString();
            break;
          case ActiveDirectorySyntax.Sid:
            str = SidToString(value);
            break;
          default:
            // A multi-valued attribute arrives as object[], and its values are joined with "; ",
            // for example "a; b".
            object[] attrArray = value as object[];
            if (attrArray != null)
            {
              string result = "";
              foreach (object oneValue in attrArray)
              {
                result += string.Format("{0}; ", oneValue);
              }
              result = result.TrimEnd(new char[] { ';', ' ' });
              str = result;
            }
            else
            {
              str = value.ToString();
            }
            break;
        }

        Log("return");
        return str;
      }
      catch (NullReferenceException)
      {
        // A NullReferenceException raised anywhere above yields DBNull. Any other exception is
        // wrapped, with the original kept as the inner exception.
        Log("Error geting value of param '" + paramName + "'");
        return DBNull.Value;
      }
      catch (Exception ex)
      {
        throw new Exception("Error getting AD prop syntax", ex);
      }
    }

    /// <summary>
    /// Same lookup as ParamStringOrNull, with DBNull mapped to an empty string.
    /// </summary>
    public static string ParamStringOrEmpty(AdObject de, string paramName)
    {
      object rtn = ParamStringOrNull(de, paramName);
      if (rtn != DBNull.Value)
      {
        return rtn.ToString();
      }
      else
      {
        return "";
      }
    }

    #endregion

    #region ParamIntOrNull

    /// <summary>
    /// Any failure, whether the property is missing, the value is null, the text is not numeric or
    /// the number overflows, gives DBNull. Parsing uses the current culture.
    /// </summary>
    public static object ParamIntOrNull(DirectoryEntry de, string paramName)
    {
      try
      {
        return int.Parse(de.Properties[paramName].Value.ToString());
      }
      catch (Exception)
      {
        return DBNull.Value;
      }
    }

    #endregion

    #region ParamFloatOrNull
    
    /// <summary>
    /// Parsing uses the current culture's decimal separator, so "1.5" may fail, and return DBNull,
    /// under a comma-decimal culture.
    /// </summary>
    public static object ParamFloatOrNull(DirectoryEntry de, string paramName)
    {
      try
      {
        return double.Parse(de.Properties[paramName].Value.ToString());
      }
      catch (Exception)
      {
        return DBNull.Value;
      }
    }

    #endregion


    #region ParamBoolOrNull

    /// <summary>
    /// Only the integers 1 and 0 map to true and false. Any other number, or any failure, gives
    /// DBNull.
    /// </summary>
    public static object ParamBoolOrNull(DirectoryEntry de, string paramName)
    {
      int pValue = 0;

      try
      {
        pValue = int.Parse(de.Properties[paramName].Value.ToString());
        if (pValue == 1 || pValue == 0)
          return pValue == 1;
        else
          return DBNull.Value;
      }
      catch (Exception)
      {
        return DBNull.Value;
      }
    }
    #endregion

    #region ParamDateTimeOrNull

    /// <summary>
    /// With a format, the value must match it exactly under the invariant culture. Without one, it
    /// is parsed in the current culture.
    /// </summary>
    public static object ParamDateTimeOrNull(DirectoryEntry de, string paramName, string dateTimeFormat = null)
    {
      try
      {
        if (dateTimeFormat != null)
          return DateTime.ParseExact( de.Properties[paramName].Value.ToString(), dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture );
        else
          return DateTime.Parse(de.Properties[paramName].Value.ToString());
      }
      catch (Exception)
      {
        return DBNull.Value;
      }
    }
    #endregion

    #region ParamDateOrNull

    /// <summary>
    /// Returns a formatted string, not a DateTime. dateFormat shapes the output only; the input is
    /// always parsed in the current culture, and "d" is the short date pattern.
    /// </summary>
    public static object ParamDateOrNull(DirectoryEntry de, string paramName, string dateFormat = null)
    {
      try
      {
        if (dateFormat != null)
        {
          DateTime time = DateTime.Parse(de.Properties[paramName].Value.ToString());
          return time.ToString(dateFormat);
        }
        else
        {
          DateTime time = DateTime.Parse(de.Properties[paramName].Value.ToString());
          return time.ToString("d");
        }
      }
      catch (Exception)
      {
        return DBNull.Value;
      }
    }

    #endregion

    #region ParamDateTimeOrNull - Large Integer
    /// <summary>
    /// The value is read as a Windows FILETIME, in 100-nanosecond ticks since 1601 UTC.
    /// </summary>
    public static object ParamDateTimeOrNullLargeInteger(DirectoryEntry de, string paramName)
    {
      try
      {
        Int64 value = ConvertADSLargeIntegerToInt64(de.Properties[paramName].Value);
        // Zero or negative counts give DBNull instead of a date.
        if (value > 0)
          return DateTime.FromFileTimeUtc(value);
        else
          return DBNull.Value;
      }
      catch (Exception)
      {
        return DBNull.Value;
      }
    }
    
    /// <summary>
    /// Reads HighPart and LowPart from the COM large-integer object by late binding. The high part
    /// keeps its sign.
    /// </summary>
    public static Int64 ConvertADSLargeIntegerToInt64(object adsLargeInteger)
    {
      Int64 highPart = (Int32)adsLargeInteger.GetType().InvokeMember("HighPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
      Int64 lowPart = (UInt32)(Int32)adsLargeInteger.GetType().InvokeMember("LowPart", BindingFlags.GetProperty, null, adsLargeInteger, null);
      // lowPart is the unsigned low word, so high 1 and low -1 give 0x1FFFFFFFF.
      return (highPart << 32) + lowPart;
    }

    #endregion

    #region ParamImgOrNull

    /// <summary>
    /// Returns the first value as a byte array, or null when that value is not a byte array. A
    /// failure reading the first value gives DBNull.
    /// </summary>
    public static object ParamImgOrNull(DirectoryEntry de, string paramName)
    {
      try
      {
        return de.Properties[paramName][0] as byte[];
      }
      catch (Exception)
      {
        return DBNull.Value;
      }
    }

    #endregion
      
    #region GetInfoEx

    /// <summary>
    /// The ADSI GetInfoEx call loads this one attribute into the property cache first, so Get can
    /// then return it.
    /// </summary>
    public static string GetInfoEx(DirectoryEntry de, string attribute)
    {
      de.Invoke("GetInfoEx", new object[] { new object[] { attribute }, 0 });
      return de.Invoke("Get", new object[] { attribute }).ToString();
    }

    #endregion

    #region GetSinkLevel

    public static int GetSinkLevel(DirectoryEntry de)
    {
      int level = 0;
      while (!de.Path.Substring(de.Path.LastIndexOf('/') + 1).ToLower().StartsWith("dc="))
      {
        level++;
        var parent = de.Parent;
        // The caller's entry stays open; each parent opened here is disposed once passed.
        if (level > 1)
          de.Dispose();
        de = parent;
      }
      if (level > 0)
        de.Dispose();

      return level;
    }

    #endregion

    #region DomainSidFromObjectSid

    /// <summary>
    /// Drops the last sub-authority: "S-1-5-21-1-2-3-1105" gives "S-1-5-21-1-2-3". A string without
    /// '-' makes Substring throw.
    /// </summary>
    public static string DomainSidFromObjectSid(string sid)
    {
      return sid.Substring(0, sid.LastIndexOf('-'));
    }

    #endregion

    #region GetAdRootPath

    /// <summary>
    /// Walks parents until the distinguishedName starts with "dc=", then returns that object's
    /// path. Parents are read through ParamStringOrEmpty, so their lookups also prime the syntax
    /// cache.
    /// </summary>
    public static string GetAdRootPath(AdObject obj)
    {
      AdObject parentObject = obj;
      string dName = obj.Properties["distinguishedName"].Value.ToString();

      while (!dName.ToLower().StartsWith("dc="))
      {
        parentObject = parentObject.Parent;
        dName = ParamStringOrEmpty(parentObject, "distinguishedName");
      }
      return parentObject.Path;
    }

    /// <summary>
    /// Same walk as GetAdRootPath, but it reads the property directly and returns the root object
    /// itself.
    /// </summary>
    public static AdObject GetAdRoot(AdObject obj)
    { 

      AdObject parentObject = obj;
      string dName = obj.Properties["distinguishedName"].Value.ToString();

      while (!dName.ToLower().StartsWith("dc="))
      {
        parentObject = parentObject.Parent;
        dName = parentObject.Properties["distinguishedName"].Value.ToString();
      }
      return parentObject;
    }

    #endregion

    #region AD object paths from group members

    public static List<string> SearchObjects(AdObject adObj, string filter)
    {
      var results = new List<string>();
      using (var ds = new DirectorySearcher(adObj, filter))
      {
        // Setting PageSize turns on paged search, so FindAll keeps fetching pages of 1000 past the
        // server's size limit.
        ds.PageSize = 1000;
        Log("Starting directory searcher...");
        using var found = ds.FindAll();
        foreach (SearchResult sr in found)
        {
          results.Add(sr.Path);
        }
      }

      return results;
    }

    /// <summary>
    /// Reads the member attribute in ranges of 1000. When a request's range is past the end, the
    /// server names the last chunk "range=N-*", so the exact name is missing. The same start is
    /// then re-requested with "-*". Example with 1500 members: 0-999 returns 1000, 1000-1999
    /// misses, and 1000-* returns 500 and finishes.
    /// </summary>
    public static List<string> GetGroupMembers(AdObject group)
    {
      var members = new List<string>();
      using (var searcher = new DirectorySearcher(group))
      {
        searcher.Filter = "(objectClass=*)";
        uint fetchStep = 1000;
        uint minRange = 0;
        uint maxRange = minRange + (fetchStep - 1);
        bool isGroupBigger = false;
        bool rangingFinished = false;
        Log("Starting directory searcher (DS)...");
        do
        {
          string memberRange;
          if (!isGroupBigger)
          {
            memberRange = $"member;range={minRange}-{maxRange}";
          }
          else
          {
            memberRange = $"member;range={minRange}-*";
          }
          searcher.PropertiesToLoad.Clear();
          searcher.PropertiesToLoad.Add(memberRange);
          // group may be not found due to incorrect bind AND HostnameWithPort == null
          SearchResult sr = searcher.FindOne();
          // With zero members, both 0-999 and 0-* miss, so the loop ends with an empty list.
          if (sr.Properties.Contains(memberRange))
          {
            foreach (var member in sr.Properties[memberRange])
            {
              var m = "";
              // Each DN becomes an LDAP path on the group's own server and port when it has one,
              // otherwise a serverless path, with slashes escaped.
              if (group.HostnameWithPort == null)
              {
                m = "LDAP://" + AD.CorrectLdapString(member.ToString());
              }
              else
              {
                // srver:port bind
                m = "LDAP://" + group.HostnameWithPort + "/" + AD.CorrectLdapString(member.ToString());
              }
              Log($"DS found member: {m}");
              members.Add(m);
            }
            if (isGroupBigger)
            {
              rangingFinished = true;
            }
          }
          else
          {
            if (isGroupBigger)
            {
              rangingFinished = true;
            }
            else
            {
              isGroupBigger = true;
            }
          }
          if (!isGroupBigger)
          {
            minRange = maxRange + 1;
            maxRange = minRange + (fetchStep - 1);
          }
        } while (!rangingFinished);
      }
      return members;
    }

    #endregion

    #endregion

    /// <summary>
    /// Invalid is the starting value of SelectedPathType.
    /// </summary>
    public enum ImportType { Group = 0, Ou = 1, Dc = 2, User = 3, Computer = 4, Invalid = 5 };

    // Current import type
    public static ImportType SelectedPathType = ImportType.Invalid;

  }
}
