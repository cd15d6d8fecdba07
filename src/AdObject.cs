/*
 * Extends DirectoryEntry with values computed on first read and cached per instance: SID string,
 * distinguished name, language code and portrait. A person name is built from a database pattern
 * that all instances share. Class maps the schema class name to an enum that group member
 * processing switches on. Parent returns a new AdObject bound with AD.UserName and AD.UserPswd.
 * Getters cache what they read, so one instance does not see later directory changes.
 */
using System;
using System.DirectoryServices;

namespace Mimerex.ImportAD
{
    public class AdObject : DirectoryEntry
    {
        // AD cache for 'PersonNamePattern' setting from database
        private static string[] _PersonNamePattern = null;

        /// <summary>
        /// Null means not yet computed; SID and DistinguishedName fill these on first read.
        /// </summary>
        private string _SID = null;
        private string _DN = null;

        // Language ID code
        private int _Lcid = -1;

        // AdUser Portrait
        private ImportPortraitsFiles.Person _Portrait = new ImportPortraitsFiles.Person();

        // Portrait already tried sign
        private bool _portraitTried = false;

        // Person language    
        public string PreferredLanguage;
        /// <summary>
        /// Set by LCID to a boxed int or DBNull.Value, and null until LCID is read.
        /// </summary>
        public object CountryCode;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="path"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public AdObject(string path, string username, string password)
            : base(path, username, password)
        {

        }



        /// <summary>
        /// Object type general classification
        /// </summary>
        public enum AdClass { User, Group, ForeignSecurityPrincipal, Container, OrganizationalUnit, Computer, Unknown }
        public AdClass Class
        {
            get
            {
                // Matching on the schema class name ignores case; any class not listed maps to
                // Unknown.
                switch (SchemaClassName.ToLower())
                {
                    case "user": return AdClass.User;
                    case "group": return AdClass.Group;
                    case "foreignsecurityprincipal": return AdClass.ForeignSecurityPrincipal;
                    case "organizationalunit": return AdClass.OrganizationalUnit;
                    case "computer": return AdClass.Computer;
                    case "container": return AdClass.Container;                        
                    default: return AdClass.Unknown;                        
                }
            }
        }

        public int RID
        {
            get
            {
                int ret =0;
                // The RID is the last SID component, so "...-1105" gives 1105, and a component
                // that does not parse gives 0. Reading SID throws when objectSid is missing.
                int.TryParse(SID.Substring(SID.LastIndexOf('-') + 1), out ret);
                return ret;
            }
        }

        public string[] PersonNamePattern
        {
            get
            {
                // Static: loaded from Db once and shared by all AdObject instances.
                if (_PersonNamePattern == null)
                {
                    _PersonNamePattern = Db.GetPersonNamePattern();
                }
                return _PersonNamePattern;
            }
        }

        /// <summary>
        /// Convert and return from raw Object based 'objectSid'
        /// </summary>
        public string SID
        {
            get
            {
                if (_SID == null)
                {
                    // objectSid is read only once per instance; a missing value makes SidToString
                    // throw and nothing is cached.
                    _SID = SidToString(this.Properties["objectSid"].Value);
                }
                return _SID;
            }
        }

        /// <summary>
        /// Gets distinguishedName parameter. Cache value stored in _DN
        /// </summary>
        public string DistinguishedName
        {
            get
            {
                if (_DN == null)
                {
                    // A missing distinguishedName throws NullReferenceException here, and nothing
                    // is cached.
                    _DN = this.Properties["distinguishedName"].Value.ToString();
                }
                return _DN;
            }
        }

        /// <summary>
        /// Can return user, group or another object class cause of well known SID
        /// (actually that means "domain-specific SID" eg. S-1-5-21-162793860-1320061347-2381951964-1640)
        /// see also https://technet.microsoft.com/en-us/library/cc961747.aspx
        /// </summary>
        public bool IsResolvableObject
        {
            get
            {
                // Accepts only SIDs shaped S-1-5-21-a-b-c-RID, meaning the prefix plus exactly
                // seven dashes. A bare domain SID has six dashes and is rejected, and S-1-5-18
                // fails the prefix.
                if (!SID.StartsWith("S-1-5-21-")) { return false; }
                int dashCount = 0;
                foreach (char c in SID)
                {
                    if (c == '-') { ++dashCount; }
                }
                if (dashCount != 7) { return false; }

                return true;
            }
        }

        /// <summary>
        /// Determines whether this account is disabled
        /// </summary>
        public bool AccountIsDisabled
        {
            get
            {
                bool accountDisabled = false;
                try
                {
                    // 0x0002 is the ACCOUNTDISABLE bit of userAccountControl. A missing or non-int
                    // value lands in the catch and reports false.
                    accountDisabled = ((int)Properties["userAccountControl"].Value & 0x0002) == 0x0002;
                }
                catch (Exception)
                {
                    Log("Getting userAccountControl value failed.");
                }
                Log($"accountDisabled={accountDisabled}");
                return accountDisabled;
            }
        }

        /// <summary>
        /// Gets the parent object (not name!) of this object.
        /// </summary>
        public new AdObject Parent
        {
            get
            {
                // The base parent is disposed once its path is copied, so the returned AdObject is
                // a separate binding the caller owns. A null base parent gives null.
                using (DirectoryEntry parent = base.Parent) // CAUTION: Base reference
                {
                    return (parent == null) ? null : new AdObject(parent.Path, AD.UserName, AD.UserPswd);
                }
            }
        }

        public int LCID
        {
            get
            {
                // Get cached value
                if (_Lcid >= 0) { return _Lcid; }

                // Read before preferredLanguage because the catch falls back to it.
                CountryCode = AD.ParamIntOrNull(this, "CountryCode");

                // Preferred language
                try
                {
                    // When GetInfoEx throws, control goes to the country-code fallback. A language
                    // that is set but not listed gives 0 with no fallback.
                    PreferredLanguage = AD.GetInfoEx(this, "preferredLanguage");

                    switch (PreferredLanguage)
                    {
                        // English
                        case "en":                        
                            // The values are Windows LCIDs, for example 1033 for English (United
                            // States).
                            _Lcid = 1033; break;
                        // Czech
                        case "cs":
                            _Lcid = 1029; break;
                        // German
                        case "de":
                            _Lcid = 1031; break;
                        // Hungarian
                        case "hu":
                            _Lcid = 1038; break;
                        // Italian
                        case "it":
                            _Lcid = 1040; break;
                        // Slovak
                        case "sk":
                            _Lcid = 1051; break;
                        default:                        
                            _Lcid = 0; break;
                    }
                    Log("GetInfoEx succeded...");
                }
                catch (Exception)
                {
                    Log("GetInfoEx failed, trying CountryCode...");
                    // No "preferredLanguage" exists
                    if (CountryCode != null && CountryCode is int)
                    {
                        // Only these two codes map; any other int gives 0. A DBNull.Value
                        // CountryCode (missing or unparsable) takes the else branch.
                        switch ((int)CountryCode)
                        {
                            case 203: _Lcid = 1029; break;  // Czech
                            case 703: _Lcid = 1051; break;  // Slovak
                            default: _Lcid = 0; break;      // unknown
                        }
                    }
                    // Nothing, unknown language
                    else
                    {
                        _Lcid = 0;
                    }
                }

                Log($"_Lcid={_Lcid}");
                return _Lcid;
            }
        }

        /// <summary>
        /// Gets or sets the portrait picture
        /// </summary>
        public byte[] Portrait
        {
            get
            {
                // Return cached data                
                if (_portraitTried) { return _Portrait.Portrait; }

                // Real gettting portrait
                try
                {
                    // Windows Server 2008 "thumbnailPhoto"
                    // Older Windows Server "jpegPhoto"
                    _Portrait.Portrait = Properties["thumbnailPhoto"][0] as byte[];
                }
                catch (Exception) { _Portrait.Portrait = null; }

                // jpegPhoto is tried only when thumbnailPhoto gave nothing.
                if (_Portrait.Portrait == null)
                {
                    try { _Portrait.Portrait = Properties["jpegPhoto"][0] as byte[]; }
                    catch (Exception) { _Portrait.Portrait = null; }
                }

                // Set even when both reads failed, so an absent portrait is remembered as null and
                // not fetched again.
                _portraitTried = true;
                return _Portrait.Portrait;
            }
        }

        /// <summary>
        /// Returns hash of Portrait bytes or null if Portrait cannot be get
        /// </summary>
        public string PortraitHash
        {
            get
            {
                // _Portrait is set at construction, so this reads Hash from the same Person that
                // Portrait fills, without running the Portrait getter.
                if (_Portrait != null)
                {
                    return _Portrait.Hash;
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the person's name based on 'PersonNamePattern' setting from database
        /// </summary>
        public string PersonName
        {
            get
            {
                string personName = string.Empty;
                                 
                // Values join with single spaces in pattern order. A missing attribute throws
                // inside the try and is skipped with no extra space, so pattern {"givenName","sn"}
                // with only givenName set gives just that value.
                foreach(string attribute in PersonNamePattern)
                {
                    try
                    {
                        string attrValue = Properties[attribute].Value.ToString();
                        if (personName.Length > 0) { personName += " "; }
                        personName += attrValue;
                    }
                    catch (Exception) { }
                }

                return personName;
            }
        }

        /// <summary>
        /// Convert bytearray to SID
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>(string)SID</returns>
        static string SidToString(object obj)
        {
            byte[] sid;
            string strSid = "";

            // Same decoding as AD.SidToString: the revision, a big-endian 48-bit authority from
            // bytes 2–7, then little-endian 32-bit sub-authorities.
            sid = (byte[])obj;

            strSid = "S-" + sid[0];

            Int64 i64Value = 0;
            for (int index = 2; index <= 7; index++)
                i64Value = i64Value * 256 + sid[index];
            strSid = strSid + "-" + i64Value;
            for (int index = 8; index < sid.Length; index += 4)
            {
                i64Value = 0;
                for (int j = 3; j >= 0; j--)
                    i64Value = i64Value * 256 + sid[index + j];
                strSid = strSid + "-" + i64Value;
            }
            return strSid;
        }

        

        /// <summary>
        /// Both overloads forward to Program.Log.
        /// </summary>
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
