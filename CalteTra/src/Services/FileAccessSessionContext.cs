/*
 * Holds one user's file-access session. Identity and permission values are set once through init
 * accessors, the expiry stays mutable, and a thread-safe set lists the allowed request paths.
 * GrantPaths adds paths and CanAccessPath checks them. Both normalize through
 * FileAccessSessionStore.NormalizePath, so stored and queried keys match. An admin passes every
 * path check, whatever has been granted.
 */
namespace CalteTra.Services
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    public sealed class FileAccessSessionContext
    {
        private readonly int _userId;
        private readonly int _permissionId;
        private readonly bool _isAdmin;
        /// <summary>
        /// Used as a concurrent set whose byte values are ignored. Ordinal ignore-case comparison
        /// makes "/Docs/A" and "/docs/a" one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _allowedPaths = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly string _sessionToken = string.Empty;
        private readonly string _userName = string.Empty;
        private readonly long _permissionVersion;
        /// <summary>
        /// The only field that is not readonly, because ExpiresAt can be changed after
        /// construction.
        /// </summary>
        private DateTime _expiresAt;
        public FileAccessSessionContext()
        {
        }

        public string SessionToken
        {
            get
            {
                return _sessionToken;
            }
            init
            {
                _sessionToken = value;
            }
        }

        public int UserId
        {
            get
            {
                return _userId;
            }
            init
            {
                _userId = value;
            }
        }

        public string UserName
        {
            get
            {
                return _userName;
            }
            init
            {
                _userName = value;
            }
        }

        public int PermissionId
        {
            get
            {
                return _permissionId;
            }
            init
            {
                _permissionId = value;
            }
        }

        public bool IsAdmin
        {
            get
            {
                return _isAdmin;
            }
            init
            {
                _isAdmin = value;
            }
        }

        public long PermissionVersion
        {
            get
            {
                return _permissionVersion;
            }
            init
            {
                _permissionVersion = value;
            }
        }

        public DateTime ExpiresAt
        {
            get
            {
                return _expiresAt;
            }
            set
            {
                _expiresAt = value;
            }
        }

        public bool CanAccessPath(string requestPath)
        {
            // IsAdmin short-circuits, so for admins the path is never normalized or looked up.
            return IsAdmin || _allowedPaths.ContainsKey(FileAccessSessionStore.NormalizePath(requestPath));
        }

        public void GrantPaths(IEnumerable<string> paths)
        {
            // A null sequence throws here, because foreach dereferences it.
            foreach (var path in paths)
            {
                string normalizedPath = FileAccessSessionStore.NormalizePath(path);
                // Paths that normalize to null, empty or whitespace are skipped. The indexer
                // assignment makes granting a duplicate path harmless.
                if (!string.IsNullOrWhiteSpace(normalizedPath))
                {
                    _allowedPaths[normalizedPath] = 0;
                }
            }
        }
    }
}
