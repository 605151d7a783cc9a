/*
 * Runs as a SharePoint timer job that copies user details from the directory into each site
 * collection's user information list. Execute binds to the computer's domain once, then walks
 * every site collection's root web and each item of its user list. Each item is resolved to an
 * SPUser; for person entries that aren't system accounts, GetUserInfo looks the account up by SID
 * through FindUser and reads its attributes with GetValue. Accounts missing or inactive in the
 * directory get an "XX - " prefix on their job title, and active ones have their fields
 * overwritten when the directory changed after the item did or the item was never updated before.
 * Errors for one user are logged and the loop moves on; errors outside that loop end the run after
 * logging.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using Prisavel.SharePoint.Logging;
using System.Security.Principal;
using System.Diagnostics;

namespace Prisavel.SharePoint.Jobs
{
    public class AdUserInfoUpdateJobDefinition : SPJobDefinition
    {
        /// <summary>
        /// Serves as both the job name and its title, and the feature receiver matches on it to
        /// find and delete existing instances.
        /// </summary>
        internal const string _JOBNAME = "AD User Info Update Job";

        /// <summary>
        /// SharePoint needs a parameterless constructor to rebuild persisted job definitions.
        /// </summary>
        public AdUserInfoUpdateJobDefinition()
        { }

        /// <summary>
        /// Under the ContentDatabase lock type SharePoint calls Execute per content database and
        /// passes that database's id as targetInstanceId; Execute does not use the id and walks all
        /// sites of the web application.
        /// </summary>
        public AdUserInfoUpdateJobDefinition(SPWebApplication webApp)
            : base(_JOBNAME, webApp, null, SPJobLockType.ContentDatabase)
        {
            this.Title = _JOBNAME;
        }

        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                // GetDomainEntry logs its own failure and returns null; throwing here sends
                // control to the outer catch, so no site is processed.
                DirectoryEntry domain = GetDomainEntry();
                if (domain == null) throw new Exception("Domain not found.");

                // for each SPSite in the SPWebApplication
                foreach (SPSite site in base.WebApplication.Sites)
                {
                    // get the root SPWeb
                    using (SPWeb web = site.RootWeb)
                    {
                        // find all people in the site
                        SPListItemCollection people = web.SiteUserInfoList.Items;

                        // update each person's AD info
                        for (int i = 0; i < people.Count; i++)
                        {
                            try
                            {
                                // Progress is per site, since i restarts for each site: with 4
                                // items, index 0 reports 25 and index 3 reports 100.
                                double perc = (double)(i + 1) / people.Count;
                                base.UpdateProgress(Convert.ToInt32(perc * 100));
                                SPListItem spUserItem = people[i];

                                // verify the user exists and is not null
                                SPUser spUser = web.SiteUsers.GetByID(spUserItem.ID);
                                // The exception is caught by the per-item handler below, so only
                                // this user is skipped.
                                if (spUser == null) throw new Exception(
                                    string.Format("User account {0} not found in site {1}.", spUserItem.Name, site.Url));

                                // get the user's current information in the site
                                DateTime spModified = (DateTime)spUserItem["Modified"];

                                // Only items whose content type is named exactly "Person" qualify,
                                // which leaves groups out, and logins that IsSystem flags are
                                // never touched.
                                if (IsPerson(spUserItem) && !IsSystem(spUser))
                                {
                                    // get the user's info in AD
                                    AdUserInfo userInfo = GetUserInfo(spUser, domain);

                                    // Null means no directory object has this SID; IsActive false
                                    // comes from the account flags in GetUserInfo.
                                    if (userInfo == null || !userInfo.IsActive)
                                    {
                                        string title = (string)spUserItem["JobTitle"];
                                        if (string.IsNullOrEmpty(title)) title = string.Empty;
                                        // The prefix check keeps the tag from stacking on later
                                        // runs: "Manager" becomes "XX - Manager" once and then
                                        // stays that way; an empty title becomes "XX - ".
                                        if (!title.StartsWith("XX - "))
                                        {
                                            title = string.Format("XX - {0}", title);
                                            spUserItem["JobTitle"] = title;
                                            spUserItem.Update();
                                        }
                                    }
                                    else
                                    {
                                        // if there is new info, update the site
                                        object updateFlag = spUserItem.Properties["AdUpdateFlag"];
                                        // AdUpdateFlag is absent only before the first update of
                                        // an item, so every item is written at least once. Local
                                        // accounts get LastModified set to the current time, which
                                        // normally beats the item's Modified value, so they are
                                        // rewritten on every run.
                                        if (userInfo.LastModified > spModified || updateFlag == null)
                                        {
                                            // set our custom property to flag the fact that we've updated the item
                                            spUserItem.Properties["AdUpdateFlag"] = 1;

                                            // set the new values
                                            if (userInfo.Email != null)
                                            {
                                                // Email goes to both the list field and the SPUser
                                                // so the two stay in step; both objects are saved at
                                                // the end of this block.
                                                spUserItem["EMail"] = userInfo.Email;
                                                spUser.Email = userInfo.Email;
                                            }

                                            // A null value means the attribute is absent, and the
                                            // existing site value is then kept rather than
                                            // cleared.
                                            if (userInfo.Department != null)
                                                spUserItem["Department"] = userInfo.Department;

                                            if (userInfo.JobTitle != null)
                                                spUserItem["JobTitle"] = userInfo.JobTitle;
                                            else
                                            {
                                                // With no title in the directory, any "XX - " tag
                                                // from an earlier inactive period is removed: "XX -
                                                // Manager" becomes "Manager", 5 being the prefix
                                                // length.
                                                string oldTitle = (string)spUserItem["JobTitle"];
                                                if (oldTitle != null)
                                                {
                                                    if (oldTitle.StartsWith("XX - "))
                                                        spUserItem["JobTitle"] = oldTitle.Substring(5, oldTitle.Length - 5);
                                                }
                                            }


                                            if (userInfo.FirstName != null)
                                                spUserItem["FirstName"] = userInfo.FirstName;

                                            if (userInfo.LastName != null)
                                                spUserItem["LastName"] = userInfo.LastName;

                                            if (userInfo.WorkPhone != null)
                                                spUserItem["WorkPhone"] = userInfo.WorkPhone;

                                            if (userInfo.Office != null)
                                                spUserItem["Office"] = userInfo.Office;

                                            // Location values go into the item's property bag, not
                                            // into list columns.
                                            if (userInfo.WorkZip != null)
                                                spUserItem.Properties["WorkZip"] = userInfo.WorkZip;

                                            if (userInfo.WorkCity != null)
                                                spUserItem.Properties["WorkCity"] = userInfo.WorkCity;

                                            if (userInfo.WorkState != null)
                                                spUserItem.Properties["WorkState"] = userInfo.WorkState;

                                            if (userInfo.WorkCountry != null)
                                                spUserItem.Properties["WorkCountry"] = userInfo.WorkCountry;

                                            // The item is saved before the user; both saves are
                                            // needed because email was set on both objects.
                                            spUserItem.Update();
                                            spUser.Update();
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logging here instead of rethrowing lets the loop continue with
                                // the next user.
                                ServiceLog.LogException(_JOBNAME, ex);
                            }
                        }

                        web.Dispose();
                    }

                    site.Dispose();
                }

                domain.Dispose();
            }
            catch (Exception ex)
            {
                ServiceLog.LogException(_JOBNAME, ex);
            }
        }

        /// <summary>
        /// Treats as system one fixed user ID, a missing login name, and logins that start with "nt
        /// authority" or "system" in any letter case, e.g. "SYSTEM" or "NT AUTHORITY\\LOCAL
        /// SERVICE".
        /// </summary>
        private bool IsSystem(SPUser user)
        {
            if (user.ID.Equals(1073741823)) return true;
            if (user.LoginName == null) return true;
            if (user.LoginName.ToLower().StartsWith("nt authority")) return true;
            if (user.LoginName.ToLower().StartsWith("system")) return true;
            return false;
        }

        private AdUserInfo GetUserInfo(SPUser user, DirectoryEntry domain)
        {
            // find the user in AD
            string sid = user.Sid;
            // A WinNT provider path means a machine-local account store, whose flags are in
            // UserFlags instead of userAccountControl; the same flag test below is applied to
            // both.
            bool isLocal = domain.Path.StartsWith("WinNT");
            string accountProperty = "userAccountControl";
            if (isLocal) accountProperty = "UserFlags";

            DirectoryEntry deUser = FindUser(sid, domain);

            if (deUser != null)
            {
                AdUserInfo ret = new AdUserInfo();
                ret.IsActive = true;

                // if user was found, return the info
                if (isLocal)
                {
                    // Local accounts carry no change time, so the current time is used. FullName
                    // is split on spaces: "Ana Maria Souza" gives first name "Ana" and last name
                    // "Souza", the middle part is dropped, and a single word sets only the first
                    // name.
                    ret.LastModified = DateTime.Now;
                    string fullName = GetValue("FullName", deUser);
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        string[] bits = fullName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (bits.Length > 0) ret.FirstName = bits[0];
                        if (bits.Length > 1) ret.LastName = bits[bits.Length - 1];
                    }

                    // manual geo lookup
                    ret.WorkCity = "Exampleville";
                    // City, state and zip are fixed constants, the same for every local account;
                    // country stays null and is therefore not written.
                    ret.WorkState = "EX";
                    ret.WorkZip = "00000";
                }
                else
                {
                    // if last modified can't be read or parsed, just set now
                    DateTime lastModified = DateTime.Now;
                    // whenChanged is parsed from its string form; when it is missing (GetValue
                    // returns null) or unparseable, TryParse fails and the current time is used,
                    // which makes Execute treat the entry as changed.
                    if (DateTime.TryParse(GetValue("whenChanged", deUser), out lastModified))
                        ret.LastModified = lastModified;
                    else
                        ret.LastModified = DateTime.Now;

                    // Each GetValue yields null when the attribute is absent, and Execute reads
                    // null as "leave the site value alone".
                    ret.LastName = GetValue("sn", deUser);
                    ret.FirstName = GetValue("givenName", deUser);
                    ret.Name = GetValue("sAMAccountName", deUser);
                    ret.Office = GetValue("physicalDeliveryOfficeName", deUser);
                    ret.WorkPhone = GetValue("telephoneNumber", deUser);
                    ret.Department = GetValue("department", deUser);
                    ret.Email = GetValue("mail", deUser);
                    ret.JobTitle = GetValue("title", deUser);

                    // geo stuff
                    ret.WorkCity = GetValue("l", deUser);
                    // Standard LDAP attributes: l is the locality (city), st the state or
                    // province, c the country code.
                    ret.WorkState = GetValue("st", deUser);
                    ret.WorkCountry = GetValue("c", deUser);
                    ret.WorkZip = GetValue("postalCode", deUser);
                }

                // The flags are read before deUser is disposed, because every attribute read needs
                // the entry.
                string accountFlags = GetValue(accountProperty, deUser);
                deUser.Dispose();
                int flagNumber = 0;
                // When the flags are missing or not numeric, IsActive keeps the true set above.
                if (int.TryParse(accountFlags, out flagNumber))
                {
                    try
                    {
                        AdUserAccountControl accountControl = (AdUserAccountControl)flagNumber;
                        // Active requires the disable bit to be clear and the normal-account bit
                        // to be set, so a disabled account or one without the normal-account bit
                        // counts as inactive.
                        ret.IsActive = (
                            (accountControl & AdUserAccountControl.ACCOUNTDISABLE) != AdUserAccountControl.ACCOUNTDISABLE &&
                            (accountControl & AdUserAccountControl.NORMAL_ACCOUNT) == AdUserAccountControl.NORMAL_ACCOUNT);
                    }
                    catch (Exception ex)
                    {
                        ServiceLog.LogException(_JOBNAME, ex);
                    }
                }
                
                return ret;
            }
            else
            {
                // if user was not found, return null
                return null;
            }
        }

        /// <summary>
        /// Returns the first value of a property as a string, or null when the property is absent,
        /// has no values, or its first value is null.
        /// </summary>
        private string GetValue(string propertyName, DirectoryEntry deUser)
        {
            if (deUser.Properties.Contains(propertyName))
            {
                PropertyValueCollection propertyValues = deUser.Properties[propertyName];
                if (propertyValues.Count > 0)
                {
                    object val = propertyValues[0];
                    if (val != null) return val.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// For an LDAP-style domain the lookup is a directory search by objectSid, restricted to
        /// person objects. For a WinNT path the children are scanned, and each binary objectSid is
        /// converted to string form and compared with the SPUser's SID, ignoring case. The entry
        /// returned belongs to the caller, and GetUserInfo disposes it.
        /// </summary>
        private DirectoryEntry FindUser(string id, DirectoryEntry domain)
        {
            if (!domain.Path.StartsWith("WinNT"))
            {
                // ADDS domain (not local)
                using (DirectorySearcher searcher = new DirectorySearcher(domain))
                {
                    searcher.Filter = string.Format("(&(objectClass=person)(objectSid={0}))", id);
                    SearchResult uResult = searcher.FindOne();
                    // GetDirectoryEntry creates a new entry that outlives the searcher disposed by
                    // the using block.
                    if (uResult != null) return uResult.GetDirectoryEntry();
                }
            }
            else
            {
                // local domain
                foreach (DirectoryEntry user in domain.Children)
                {
                    // The binary objectSid is read from offset 0 and turned into its string form
                    // so it can be compared with the SID string held by SharePoint.
                    SecurityIdentifier sid = new SecurityIdentifier((byte[])user.Properties["objectSid"][0], 0);
                    if (string.Compare(sid.Value, id, true) == 0)
                        return user;
                }
            }
            return null;
        }

        /// <summary>
        /// Binds to the domain this server is joined to. Any failure, such as the machine not being
        /// in a domain, is logged and turned into null, which Execute checks.
        /// </summary>
        private DirectoryEntry GetDomainEntry()
        {
            try
            {
                return System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().GetDirectoryEntry();
            }
            catch (Exception ex)
            {
                ServiceLog.LogException(_JOBNAME, ex);
                return null;
            }
        }

        private bool IsPerson(SPListItem userItem)
        {
            // The content type name comparison is exact and case-sensitive.
            string name = userItem.ContentType.Name;
            if (!name.Equals("Person")) return false;
            return true;
        }

        private void Trace(string message)
        {
            // Writes to the System.Diagnostics trace listeners with the job name as the category.
            System.Diagnostics.Trace.WriteLine(message, _JOBNAME);
        }
    }
}
