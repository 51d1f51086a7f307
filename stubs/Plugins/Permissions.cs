// Stands in for Plugin.Permissions (+ .Abstractions): the user's answers to permission requests, setting
// PHONE_REFUSE (comma list of the permissions refused: Location, Storage, Camera; the others are granted).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        Location,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
        Unknown
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }

    public class PermissionsImplementation
    {
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(Status(permission));
        }

        /// <summary>
        /// No dialog is shown: each status is read at once from the setting and is never Unknown,
        /// whereas the plugin asks the user about permissions not yet decided.
        /// </summary>
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            return Task.FromResult(permissions.Distinct().ToDictionary(p => p, Status));
        }

        static PermissionStatus Status(Permission permission)
        {
            var refused = (Environment.GetEnvironmentVariable("PHONE_REFUSE") ?? "").Split(',')
                .Any(r => string.Equals(r.Trim(), permission.ToString(), StringComparison.OrdinalIgnoreCase));
            return refused ? PermissionStatus.Denied : PermissionStatus.Granted;
        }
    }
}
