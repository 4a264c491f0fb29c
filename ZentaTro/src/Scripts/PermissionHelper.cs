/*
 * Checks and grants directory access for the built-in Users group on Windows. HasFullPermission
 * reads the directory's access rules and looks for one naming Users that covers a fixed set of
 * rights; WriteFullPermission adds an inheritable Full Control allow rule for Users and writes the
 * ACL back.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Runtime.InteropServices;

namespace ZentaTro.Scripts
{
    public static class PermissionHelper
    {
        /// <summary>
        /// True only if the first rule for Users that contains every required right is an Allow
        /// rule. A matching Deny found first gives false. Inherited rules count, and an unreadable
        /// ACL gives false. Outside Windows there are no ACLs to check, so it gives true.
        /// </summary>
        public static bool HasFullPermission(string directory)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return true;

            try
            {
                var info = new DirectoryInfo(directory);
                var directorySecurity = info.GetAccessControl(AccessControlSections.Access);

                var usersIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                // Not FullControl itself: listing, creating, appending, attribute and extended
                // attribute access, delete, reading permissions and synchronize, so a rule holding
                // just these counts.
                const FileSystemRights requiredRights = FileSystemRights.ListDirectory | FileSystemRights.CreateFiles
                                                        | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes
                                                        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes
                                                        | FileSystemRights.WriteAttributes | FileSystemRights.Delete
                                                        | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;
                // Asking for SecurityIdentifier makes each rule's IdentityReference a SID, so the
                // equality test below can compare it with the Users SID.
                var accessRules = directorySecurity.GetAccessRules(true, true, usersIdentity.GetType());
                foreach (FileSystemAccessRule rule in accessRules)
                {
                    bool isMatch = rule.IdentityReference == usersIdentity;
                    // Extra rights beyond the required set don't matter; lacking any one of them
                    // skips the rule.
                    bool hasRights = (rule.FileSystemRights & requiredRights) == requiredRights;
                    if (isMatch && hasRights)
                    {
                        return rule.AccessControlType == AccessControlType.Allow;
                    }
                }

                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the Windows ACL API with no platform check, and errors propagate to the caller.
        /// </summary>
        public static void WriteFullPermission(string directory)
        {
            var info = new DirectoryInfo(directory);
            var directorySecurity = info.GetAccessControl(AccessControlSections.Access);

            var usersIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // SetAccessRule replaces existing Allow rules for Users rather than adding beside
            // them; the inheritance flags pass the grant to subfolders and files.
            directorySecurity.SetAccessRule(new FileSystemAccessRule(usersIdentity, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(directorySecurity);
        }
    }
}
