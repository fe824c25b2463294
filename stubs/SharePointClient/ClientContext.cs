// Stands in for SharePoint's client object model (CSOM, Microsoft.SharePoint.Client), a client of a SharePoint server.
// The stand-in server is a folder: <exe folder>/sharepoint/<host>/<site path>/ holds site.json
// ({ "title": ..., "users": { "<user>": "<password>" }, "defaultLibrary": ... }) and one subfolder per document library.
// As with CSOM, GetBy*/Add/Load only queue work; ExecuteQuery signs in and runs it, throwing for what is missing.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        private readonly List<ClientObject> query = new List<ClientObject>();
        internal readonly string HostFolder;
        internal readonly string SiteFolder;
        internal readonly string Url;
        internal JObject Site;

        public ClientContext(string webFullUrl)
        {
            var uri = new Uri(webFullUrl);
            Url = webFullUrl;
            HostFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sharepoint", uri.Host);
            SiteFolder = System.IO.Path.Combine(HostFolder, uri.AbsolutePath.Trim('/'));
            Web = new Web(this);
        }

        public Web Web { get; }

        public ICredentials Credentials { get; set; }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            Queue(clientObject);
        }

        internal T Queue<T>(T clientObject) where T : ClientObject
        {
            query.Add(clientObject);
            return clientObject;
        }

        public void ExecuteQuery()
        {
            var batch = query.Distinct().ToList();
            query.Clear();
            SignIn();
            foreach (var clientObject in batch)
            {
                clientObject.Execute();
            }
        }

        internal void SignIn()
        {
            var siteFile = System.IO.Path.Combine(SiteFolder, "site.json");
            if (!System.IO.File.Exists(siteFile))
            {
                throw new WebException("The remote server returned an error: (404) Not Found.");
            }
            Site = JObject.Parse(System.IO.File.ReadAllText(siteFile));

            var request = new WebRequestEventArgs();
            ExecutingWebRequest?.Invoke(this, request);
            if (Credentials is SharePointOnlineCredentials credentials)
            {
                if (Site["users"]?[credentials.UserName]?.ToString() != credentials.Password)
                {
                    throw new IdcrlException("The sign-in name or password does not match one in the Microsoft account system.");
                }
            }
            else if (string.IsNullOrEmpty(request.WebRequestExecutor.RequestHeaders["Authorization"]))
            {
                throw new WebException("The remote server returned an error: (401) Unauthorized.");
            }
        }

        internal string UrlOf(string localPath)
        {
            return localPath.Substring(HostFolder.Length).Replace('\\', '/');
        }

        public void Dispose()
        {
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestExecutor WebRequestExecutor { get; } = new WebRequestExecutor();
    }

    public class WebRequestExecutor
    {
        public WebHeaderCollection RequestHeaders { get; } = new WebHeaderCollection();
    }

    public class SharePointOnlineCredentials : ICredentials
    {
        internal readonly string UserName;
        internal readonly string Password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            UserName = username;
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                Password = Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, Password);
        }
    }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }

    public class IdcrlException : Exception
    {
        public IdcrlException(string message) : base(message)
        {
        }
    }
}
