/*
 * Checks a runtime permission through Plugin.Permissions and asks the user when it is not already
 * granted, returning the final outcome as a bool.
 */
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using Plugin.Permissions;

namespace VELTAREX.Utils
{
    public static class PermissionsUtils
    {
        [Obsolete]
        public static async Task<bool> CheckPermissions(Permission permission)
        {
            try
            {
                bool isAllowed = false;
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(permission);
                if (status != PermissionStatus.Granted)
                {
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { permission });
                    // The status is replaced only when the results contain the requested
                    // permission; otherwise the earlier status stands.
                    if (results.ContainsKey(permission))
                        status = results[permission];
                }

                // Every status other than Granted, Unknown included, returns false.
                if (status == PermissionStatus.Granted)
                {
                    isAllowed = true;
                }
                else if (status != PermissionStatus.Unknown)
                {
                    isAllowed = false;
                }
                return isAllowed;
            }
            catch (Exception)
            {
                // Any exception from the plugin is reported as not granted.
                return false;
            }

        }
    }
}
