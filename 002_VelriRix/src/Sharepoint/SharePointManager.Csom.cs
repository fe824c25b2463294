using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelriRix.Sharepoint
{
    public partial class SharePointManager
    {
        private List<SharePointItemInfo> CsomListFiles(JObject payload, string siteUrl, string documentLibraryName, string directory, int top)
        {
            using ClientContext context = BuildContext(payload, siteUrl, out _);
            Folder folder = CsomFolder(context, documentLibraryName, directory);
            context.Load(folder.Folders);
            context.Load(folder.Files);
            context.ExecuteQuery();

            return folder.Folders
                .Select(f => new SharePointItemInfo { Name = f.Name, IsFolder = true, LastModified = f.TimeLastModified })
                .Concat(folder.Files.Select(f => new SharePointItemInfo { Name = f.Name, IsFolder = false, Size = f.Length, LastModified = f.TimeLastModified }))
                .Take(top)
                .ToList();
        }

        private bool CsomExists(JObject payload, string siteUrl, string documentLibraryName, string directory, string name)
        {
            using ClientContext context = BuildContext(payload, siteUrl, out _);
            Folder folder = CsomFolder(context, documentLibraryName, directory);
            context.Load(folder.Folders);
            context.Load(folder.Files);
            try
            {
                context.ExecuteQuery();
            }
            catch (ServerException)
            {
                // The library or a folder of the directory is not there.
                return false;
            }

            if (string.IsNullOrEmpty(name))
            {
                return true;
            }

            return folder.Folders.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                || folder.Files.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private List<SharePointDriveInfo> CsomListDrives(JObject payload, string siteUrl)
        {
            using ClientContext context = BuildContext(payload, siteUrl, out _);
            ListCollection lists = context.Web.Lists;
            List defaultLibrary = context.Web.DefaultDocumentLibrary();
            context.Load(lists);
            context.Load(defaultLibrary, l => l.Title);
            context.ExecuteQuery();

            // 101 is the document library template.
            return lists
                .Where(l => l.BaseTemplate == 101)
                .Select(l => new SharePointDriveInfo { Name = l.Title, IsDefault = l.Title == defaultLibrary.Title })
                .ToList();
        }
    }
}
