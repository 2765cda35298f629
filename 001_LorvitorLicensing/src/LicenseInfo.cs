/*
 * Holds a license's user name, company and reference as three settable strings and orders licenses
 * by comparing them in that sequence. Both value-taking constructors store their values through
 * Initialize, while the parameterless constructor and Empty start all three as empty strings.
 */
using System;

namespace Lorvitor.Licensing
{
    public class LicenseInfo : IComparable<LicenseInfo>
    {
        #region Data Members

        private string _userName;
        private string _company;
        private string _reference;

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a new instance on every access, so changing one result never alters a later one.
        /// </summary>
        public static LicenseInfo Empty
        {
            get { return new LicenseInfo(); }
        }

        public LicenseInfo(LicenseInfo src)
        {
            // Copies the three field values from src, so src must not be null.
            Initialize(src._userName, src._company, src._reference);
        }

        public LicenseInfo(string userName, string company, string reference)
        {
            Initialize(userName, company, reference);
        }

        private void Initialize(string userName, string company, string reference)
        {
            _userName = userName;
            _company = company;
            _reference = reference;
        }

        #endregion

        #region Public Constructors

        public LicenseInfo() :
            this(string.Empty, string.Empty, string.Empty)
        {
            
        }

        #endregion

        #region Public Methods

        public string UserName
        {
            get
            {
                return _userName;
            }

            set
            {
                _userName = value;
            }
        }

        public string Company
        {
            get
            {
                return _company;
            }

            set
            {
                _company = value;
            }
        }

        public string Reference
        {
            get
            {
                return _reference;
            }

            set
            {
                _reference = value;
            }
        }

        public int CompareTo(LicenseInfo other)
        {
            // Uses culture-sensitive string comparison; company is checked only when user names
            // tie, and reference only when companies also tie. A null field in this instance
            // throws.
            int res = _userName.CompareTo(other._userName);
            if (res == 0)
            {
                res = _company.CompareTo(other._company);
                if (res == 0)
                {
                    res = _reference.CompareTo(other._reference);
                }
            }

            return (res);
        }

        #endregion

        #region Base - Object

        public override string ToString()
        {
            // For "Ann", "Acme", "R1" this yields "Ann - Acme - R1".
            return (string.Format("{0} - {1} - {2}", UserName, Company, Reference));
        }
        #endregion
    }
}
