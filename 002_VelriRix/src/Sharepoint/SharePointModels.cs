/*
 * Plain data shapes with no behaviour: a connection-test outcome with its auth mode and granted
 * app roles, a file or folder entry, and a drive entry. Size and LastModified are nullable, so an
 * entry can leave them unset.
 */
using System;
using System.Collections.Generic;

namespace VelriRix.Sharepoint
{
    public class SharePointConnectionTestResult
    {
        public bool Success { get; set; }

        public string AuthMode { get; set; }

        public string Message { get; set; }

        public List<string> GrantedAppRoles { get; set; }
    }

    public class SharePointItemInfo
    {
        public string Name { get; set; }

        public bool IsFolder { get; set; }

        public long? Size { get; set; }

        public DateTime? LastModified { get; set; }
    }

    public class SharePointDriveInfo
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }
    }
}
