using AbDefault;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EasyBackup.Helper
{
    public static class PermissionHandler
    {
        /// <summary>
        ///     gives the current user full control of the folder and, through inheritance, of what it holds
        /// </summary>
        public static void AdjustRules(string folder)
        {
            try
            {
                var security = Directory.GetAccessControl(folder);
                security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(folder, security);
            }
            catch (Exception e)
            {
                // The callers go on and retry their move or delete, which then reports the failure.
                AbstractApplication.Log?.Warn("Could not adjust access rules of " + folder + ": " + e.Message);
            }
        }
    }
}
