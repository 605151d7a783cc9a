/*
 * Defines a plain data holder for one directory user's profile and status, plus an enum of
 * account-control flag bits. Every property except LastModified is left at its default until a
 * caller fills it in.
 */
namespace Prisavel.SharePoint.Jobs
{
    using System;

    public class AdUserInfo
    {

        public AdUserInfo()
        {
            // LastModified starts at the local time the object was built, and callers can
            // overwrite it.
            this.LastModified = DateTime.Now;
        }

        public DateTime LastModified { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public string JobTitle { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string WorkPhone { get; set; }
        public string Office { get; set; }
        public string WorkCity { get; set; }
        public string WorkState { get; set; }
        public string WorkCountry { get; set; }
        public string WorkZip { get; set; }
    }

    //http://support.microsoft.com/kb/305144
    public enum AdUserAccountControl {
        /// <summary>
        /// Each member is a single bit, so a stored value combines them with OR and is tested with
        /// a bitwise AND. For example, 0x0202 holds both NORMAL_ACCOUNT (0x0200) and ACCOUNTDISABLE
        /// (0x0002).
        /// </summary>
        SCRIPT				                         = 0x0001,
        ACCOUNTDISABLE                               = 0x0002,
        HOMEDIR_REQUIRED                             = 0x0008,
        LOCKOUT                                      = 0x0010,
        PASSWD_NOTREQD                               = 0x0020,
        PASSWD_CANT_CHANGE                           = 0x0040,
        ENCRYPTED_TEXT_PWD_ALLOWED                   = 0x0080,
        TEMP_DUPLICATE_ACCOUNT                       = 0x0100,
        NORMAL_ACCOUNT                               = 0x0200,
        INTERDOMAIN_TRUST_ACCOUNT                    = 0x0800,
        WORKSTATION_TRUST_ACCOUNT                    = 0x1000,
        SERVER_TRUST_ACCOUNT                         = 0x2000,
        DONT_EXPIRE_PASSWORD                         = 0x10000,
        MNS_LOGON_ACCOUNT                            = 0x20000,
        SMARTCARD_REQUIRED                           = 0x40000,
        TRUSTED_FOR_DELEGATION                       = 0x80000,
        NOT_DELEGATED                                = 0x100000,
        USE_DES_KEY_ONLY                             = 0x200000,
        DONT_REQ_PREAUTH                             = 0x400000,
        PASSWORD_EXPIRED                             = 0x800000,
        TRUSTED_TO_AUTH_FOR_DELEGATION               = 0x1000000
    }
}
