// Stand-in for Plugin.Permissions: the phone's permission prompt, answered as a user tapping Allow.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Unknown,
        Location,
        Photos,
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
    public class Permissions
    {
        /// <summary>
        /// Statuses live only in this in-memory map, filled by RequestPermissionsAsync, so they
        /// reset with each process and a permission never requested reads Unknown; the real plugin
        /// reads the platform's permission state instead.
        /// </summary>
        readonly Dictionary<Permission, PermissionStatus> statuses = new Dictionary<Permission, PermissionStatus>();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            lock (statuses) return Task.FromResult(statuses.TryGetValue(permission, out PermissionStatus status) ? status : PermissionStatus.Unknown);
        }

        // The rationale is shown only after a denial, and this prompt never denies.
        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            lock (statuses) return Task.FromResult(statuses.TryGetValue(permission, out PermissionStatus status) && status == PermissionStatus.Denied);
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            lock (statuses)
            {
                foreach (Permission permission in permissions)
                {
                    Console.WriteLine("PERMISSION " + permission + ": Allow");
                    results[permission] = statuses[permission] = PermissionStatus.Granted;
                }
            }
            return Task.FromResult(results);
        }
    }

    public static class CrossPermissions
    {
        public static Permissions Current { get; } = new Permissions();
    }
}
