/*
 * Wraps a directory entry with cached, converted views of its attributes: SID text and RID,
 * distinguished name, schema class, disabled flag, locale id, portrait bytes, and a display name
 * built from a pattern held in Db. The constructor parses host and port from the LDAP path and
 * turns on encryption for port 636. Several getters read an attribute once, cache the result in a
 * field, and on a read failure return a fallback instead of throwing. Parent re-opens the parent
 * entry as a new AdObject with the credentials held by AD.
 */
using System;
using System.Linq;
using System.DirectoryServices;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// Each instance caches its own SID, DN, LCID and portrait; only the name pattern cache is
    /// shared by all instances.
    /// </summary>
    public class AdObject : DirectoryEntry
    {
        private const int LdapSslPort = 636;
        /// <summary>
        /// AuthenticationType is replaced, not combined, when the path's port is 636; a path
        /// without a port keeps the base setting.
        /// </summary>
        public AdObject(string path, string username, string password)
                            : base(path, username, password)
        {
            // get hostname and port from path
            DecodeHostnameAndPort(path);
            // if port is LdapSslPort set encryption to the authentication
            if (Port == LdapSslPort)
                AuthenticationType = AuthenticationTypes.Encryption;
        }

        private void DecodeHostnameAndPort(string path)
        {
            Regex reg = new Regex(@"LDAP://(?<hostname>[^:/]*)[:]*(?<port>[0-9]*)/");
            Match m = reg.Match(path);
            if (m.Success)
            {
                Hostname = m.Groups["hostname"].Value;
                int port;
                if (int.TryParse(m.Groups["port"].Value, out port))
                    Port = port;
            }
        }

        #region Properties
        public string Hostname { set; get; }
        public int? Port { set; get; }
        /// <summary>
        /// Gives dc1:636 when both parts are known, dc1 when there is no port, and null when no
        /// host was parsed.
        /// </summary>
        public string HostnameWithPort
        {
            get
            {
                if (Hostname == null)
                    return null;
                if (Port == null)
                    return Hostname;
                return String.Format("{0}:{1}",Hostname, Port);
            }
        }
        public AdClass Class
        {
            get
            {
                // Compares in lower case, so the match ignores case; any schema class not listed
                // gives Unknown.
                switch (SchemaClassName.ToLower())
                {
                    case "user": return AdClass.User;
                    case "group": return AdClass.Group;
                    case "foreignsecurityprincipal": return AdClass.ForeignSecurityPrincipal;
                    case "organizationalunit": return AdClass.OrganizationalUnit;
                    case "computer": return AdClass.Computer;
                    case "container": return AdClass.Container;
                }
                return AdClass.Unknown;
            }
        }
        public int RID
        {
            get
            {
                // Takes the text after the last dash of SID, so S-1-5-21-1-2-3-1104 gives 1104; if
                // that text does not parse, the result is 0.
                int rid = 0;
				int.TryParse(SID.Substring(SID.LastIndexOf('-')+1), out rid);
                return rid;
            }
        }

        /// <summary>
        /// Static, so the pattern is read from Db once and shared by every instance; a null result
        /// is fetched again on the next read.
        /// </summary>
        private static string[] _PersonNamePattern;
        public string[] PersonNamePattern
        {
            get
            {
                if (_PersonNamePattern == null)
                    _PersonNamePattern = Db.GetPersonNamePattern();
                return _PersonNamePattern;
            }
        }
        #endregion

        #region SID
        private string _SID;
        /// <summary>
        /// Converted from the binary objectSid on first read and cached for the life of this
        /// instance.
        /// </summary>
        public string SID
        {
            get
            {
                if (_SID == null)
                {
                    _SID = SidToString(Properties["objectSid"].Value);
                }
                return _SID;
            }
        }
        #endregion

        #region DistinguishedName
        private string _DN;
        public string DistinguishedName
        {
            get
            {
                if (_DN == null)
                {
                    _DN = Properties["distinguishedName"].Value.ToString();
                }
                return _DN;
            }
        }
        #endregion

        /// <summary>
        /// True only for SIDs that start with S-1-5-21- and contain exactly seven dashes, such as
        /// S-1-5-21-a-b-c-d, which has three sub-authorities after 21 followed by the RID.
        /// </summary>
        public bool IsResolvableObject
        {
            get
            {
                if (!SID.StartsWith("S-1-5-21-"))
                    return false;
                int c = 0;
                foreach (char ch in SID)
                    if (ch == '-')
                        c++;
                if (c != 7)
                    return false;
                return true;
            }
        }

        public enum AdClass
        {
            User = 0,
            Group,
            ForeignSecurityPrincipal,
            Container,
            OrganizationalUnit,
            Computer,
            Unknown
        }
        
        /// <summary>
        /// Reads bit value 2 of userAccountControl on every access, with no caching; a missing or
        /// non-int value is logged and yields false.
        /// </summary>
        public bool AccountIsDisabled
        {
            get
            {
                bool accountIsDisabled = false;
                try
                {
                    // 2 = ACCOUNTDISABLE flag
                    accountIsDisabled = ((int)Properties["userAccountControl"].Value & 2) == 2;
                }
                catch (System.Exception)
                {
                    Log("Getting userAccountControl value failed.");
                }
                Log(string.Format("accountDisabled={0}", accountIsDisabled));
                return accountIsDisabled;
            }
        }

        /// <summary>
        /// Each read opens the base parent, copies only its path and disposes it. It returns a new
        /// AdObject, or null at the top of the tree. Nothing is cached, so each read opens a new
        /// entry.
        /// </summary>
        public AdObject Parent
        {
            get
            {
                using (var de = base.Parent)
                {
                    if (de == null)
                        return null;
                    return new AdObject(de.Path, AD.UserName, AD.UserPswd);
                }
            }
        }

        /// <summary>
        /// -1 marks a value not yet computed; 0 means unspecified and is cached like any other
        /// result.
        /// </summary>
        private int _Lcid = -1;
        public int LCID
        {
            get
            {
                if (_Lcid >= 0)
                    return _Lcid; // used cached value if possible

                // As a side effect this fills the public PreferredLanguage and CountryCode fields,
                // which stay unset until LCID is first read.
                CountryCode = AD.ParamIntOrNull(this, "CountryCode");
                try
                {
                    // When GetInfoEx succeeds, its language code alone decides the result, and an
                    // unlisted code gives 0. CountryCode is used only when GetInfoEx throws; if it
                    // throws and CountryCode is 703, the result is 1051.
                    PreferredLanguage = AD.GetInfoEx(this, "preferredLanguage");
                    switch (PreferredLanguage)
                    {
                        case "en": _Lcid = 1033; break;
                        case "cs": _Lcid = 1029; break;
                        case "de": _Lcid = 1031; break;
                        case "hu": _Lcid = 1038; break;
                        case "pl": _Lcid = 1045; break;
                        case "it": _Lcid = 1040; break;
                        case "sk": _Lcid = 1051; break;
                        case "hr": _Lcid = 1050; break;
                        case "sr": _Lcid = 2074; break; // sr-Latn-CS
                        default: _Lcid = 0; break; // unspecified
                    }
                    Log("GetInfoEx succeded...");
                }
                catch (System.Exception)
                {
                    Log("GetInfoEx failed, trying CountryCode...");
                    if (CountryCode is int)
                    {
                        switch ((int)CountryCode)
                        {
                            case 840: _Lcid = 1033; break; // United States
                            case 826: _Lcid = 1033; break; // UK
                            case 203: _Lcid = 1029; break; // Czech
                            case 703: _Lcid = 1051; break; // Slovak
                            case 276: _Lcid = 1031; break; // Germany
                            case 616: _Lcid = 1045; break; // Poland
                            case 348: _Lcid = 1038; break; // Hungary
                            case 191: _Lcid = 1050; break; // Croatia
                            case 688: _Lcid = 2074; break; // Serbia (sr-Latn-CS)
                            default: _Lcid = 0; break; // unspecified
                        }
                    }
                    else
                        _Lcid = 0; // unspecified
                }
                Log(string.Format("_Lcid={0}", _Lcid));

                return _Lcid;
            }
        }

        public string PreferredLanguage;
        public object CountryCode;

        private bool _portraitTried;
        private Person _Portrait = new Person();
        public byte[] Portrait
        {
            get
            {
                // _portraitTried caches the attempt itself, so an entry with no photo is not read
                // again and keeps returning null.
                if (_portraitTried)
                    return _Portrait.Portrait;
                try
                {
                    // thumbnailPhoto is preferred, and jpegPhoto is tried only when it gives
                    // nothing; a value that is not a byte array counts as nothing.
                    _Portrait.Portrait = Properties["thumbnailPhoto"][0] as byte[];
                }
                catch (System.Exception)
                {
                    _Portrait.Portrait = null;
                }

                if (_Portrait.Portrait == null)
                {
                    try
                    {
                        _Portrait.Portrait = Properties["jpegPhoto"][0] as byte[];
                    }
                    catch (System.Exception)
                    {
                        _Portrait.Portrait = null;
                    }
                }
                _portraitTried = true;
                return _Portrait.Portrait;
            }
        }

        public string PortraitHash
        {
            get
            {
                // Reads Hash from the holder that Portrait fills, without starting the photo load
                // itself.
                if (_Portrait != null)
                    return _Portrait.Hash;
                return null;
            }
        }

        public string PersonName
        {
            get
            {
                string pn = string.Empty;
                // Joins attribute values with single spaces in pattern order; an attribute that is
                // missing or fails to read is skipped and leaves no extra space.
                foreach(string a in PersonNamePattern)
                {
                    try
                    {
                        string r = Properties[a].Value.ToString();
                        if (pn.Length > 0)
                            pn += " ";
                        pn += r;
                    }
                    catch(System.Exception)
                    {
                    }

                }
                return pn;
            }
        }


        /// <summary>
        /// Byte 0 becomes the first number and byte 1 is skipped. Bytes 2 to 7 form one big-endian
        /// number, and each following 4-byte group is read little-endian. For example, a first byte
        /// of 1 followed by bytes 2 to 7 of 0,0,0,0,0,5 gives S-1-5.
        /// </summary>
        private static string SidToString(object obj)
        {
            Byte[] octet;
            string sid = "";
            octet = (Byte[])obj;
            sid = "S-" + octet[0].ToString();
            long value = 0;
            for (int i = 2; i <= 7; i++)
            {
                value = value * 256 + octet[i];
            }
            sid = sid + "-" + value.ToString();
            for (int i = 8; i < octet.Length; i += 4)
            {
                //read 4 bytes into long
                value = 0;
                for (int j = 3; j >= 0; j--)
                {
                    value = value * 256 + octet[i + j];
                }
                sid = sid + "-" + value.ToString();
            }
            return sid;
        }

        private static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }

        private static void Log(string text)
        {
            Program.Log(text);
        }
    }
}
