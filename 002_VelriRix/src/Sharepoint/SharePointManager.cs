/*
 * Moves files between callers and a SharePoint document library through one of two back ends,
 * chosen on each call from the payload. When the payload carries a "sharepointAppAuth" object,
 * requests go to Microsoft Graph with an app-only token; otherwise a CSOM ClientContext is built
 * from username and password. Each public operation reads siteUrl and documentLibraryName, then
 * hands off to a Graph or Csom helper. The Graph helpers first turn the site URL and library name
 * into a token and drive id through GetGraphDriveContext, which caches the MSAL client, site and
 * drive on this instance, and then make blocking calls on one shared HttpClient. Dispose releases
 * that HttpClient, so the instance can't serve Graph calls afterwards.
 */
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;

namespace VelriRix.Sharepoint
{
    public partial class SharePointManager : IDisposable
    {
        /// <summary>
        /// Logger named after this class. It gets upload successes at Debug level, and
        /// connection-test and token-decoding failures at Error level.
        /// </summary>
        private NLog.Logger logger = LogManager.GetCurrentClassLogger();

        // Files at or under this size use a single Graph PUT; larger files use a resumable upload session.
        private const long SimpleUploadMaxBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Prefix for every Graph request URL built below, whether it addresses a drive by id, a
        /// site, or an item by path.
        /// </summary>
        private const string GraphBaseUrl = "https://graph.microsoft.com/v1.0";

        // Shared HTTP client, cached MSAL clients and lookup caches reused across calls.
        private readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();
        /// <summary>
        /// MSAL clients keyed by application id, tenant and secret, so a changed secret builds a
        /// new client. Reusing a client lets AcquireTokenForClient answer from that client's
        /// in-memory token cache instead of asking the token endpoint each time.
        /// </summary>
        private readonly Dictionary<(string AppId, string TenantId, string Secret), IConfidentialClientApplication> _confidentialClients = new Dictionary<(string AppId, string TenantId, string Secret), IConfidentialClientApplication>();
        /// <summary>
        /// Graph site objects keyed by site URL, ignoring case. Entries never expire and the key
        /// holds no credential, so once a site is resolved every later caller of this instance
        /// reuses it.
        /// </summary>
        private readonly Dictionary<string, JObject> _siteCache = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Drive objects keyed by site id and library name, with a null name stored as an empty
        /// string that stands for the site's default drive. The key compares names exactly even
        /// though FindGraphDrive ignores case, so differently cased names get separate entries.
        /// </summary>
        private readonly Dictionary<(string SiteId, string DocLibName), JObject> _driveCache = new Dictionary<(string SiteId, string DocLibName), JObject>();
        /// <summary>
        /// Drive-and-path pairs whose folders are known to exist, letting GraphEnsureFolderPath
        /// skip every POST for a repeated directory. The path is the raw directory string, so "a/b"
        /// and "/a/b/" are tracked as two entries.
        /// </summary>
        private readonly HashSet<(string DriveId, string Path)> _ensuredFolderPaths = new HashSet<(string DriveId, string Path)>();

        /// <summary>
        /// Stores fileStream as directory/fileName, and the helper that handles it disposes the
        /// stream. A "sharepointAppAuth" value that is missing, null or not a JSON object sends the
        /// call down the CSOM path.
        /// </summary>
        public void Upload(JObject payload, string directory, System.IO.Stream fileStream, string fileName)
        {
            string siteUrl = payload["siteUrl"]?.ToString();
            string documentLibraryName = payload["documentLibraryName"]?.ToString();

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                GraphUpload(siteUrl, documentLibraryName, directory, fileStream, fileName, appAuth);
                return;
            }

            CsomUpload(payload, siteUrl, documentLibraryName, directory, fileStream, fileName);
        }

        /// <summary>
        /// Walks the directory one segment at a time from the library root, loading each folder and
        /// creating it when the load fails. It then adds the file to the last folder with Overwrite
        /// set, so a same-named file is replaced. For "a/b" when only "a" exists: "a" loads, the
        /// lookup of "b" throws, and "b" is added under "a".
        /// </summary>
        private void CsomUpload(JObject payload, string siteUrl, string documentLibraryName, string directory, System.IO.Stream fileStream, string fileName)
        {
            // Get the SharePoint site and list
            using ClientContext context = BuildContext(payload, siteUrl, out _);
            // BuildContext returns null only for incomplete app-auth credentials, and it has
            // already logged that, so the upload ends without an exception.
            if (context == null)
            {
                return;
            }
            List oDocumentLibrary = context.Web.Lists.GetByTitle(documentLibraryName);

            // Split directory path into segments e.g. ["parent_folder", "sub_folder", "chapter1"]
            string[] ulDirectory = directory.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // set the library's root as base before start creating folders
            Folder folderDocLibrary = oDocumentLibrary.RootFolder;

            // to keep track of last create directory
            Folder previousFolder = folderDocLibrary;

            // lets create folders if it doesn't exist
            for (int i = 0; i < ulDirectory.Length; i++)
            {
                //check if folder exist, if not create it
                try
                {
                    // GetByUrl only builds a proxy; the ExecuteQuery below is what throws for a
                    // missing folder, which is why both sit in the try. After a throw,
                    // folderDocLibrary points at a folder that isn't there, so the catch adds the
                    // new one under previousFolder, the last folder confirmed on the server. Any
                    // exception from the lookup is treated as a missing folder.
                    folderDocLibrary = folderDocLibrary.Folders.GetByUrl(ulDirectory[i]);
                    context.Load(folderDocLibrary);
                    context.ExecuteQuery();

                    // now it exist, take it as previous folder
                    previousFolder = folderDocLibrary;

                }
                catch (Exception)
                {
                    //folder does not exist, creating folder
                    folderDocLibrary = previousFolder.Folders.Add(ulDirectory[i]);
                    // Executing right away creates the folder on the server now, so the next
                    // segment's lookup or Add has a real parent.
                    context.Load(folderDocLibrary);
                    context.ExecuteQuery();

                    // assign previous folder with the latest created
                    previousFolder = folderDocLibrary;
                }
            }

            // The caller's stream is disposed here once the file is added. The file content and
            // the Add go to the server in the single ExecuteQuery below.
            using (var fs = fileStream)
            {
                var fci = new FileCreationInformation
                {
                    ContentStream = fs,
                    Url = fileName,
                    Overwrite = true
                };

                // With no directory segments the loop never runs, and folderDocLibrary is still
                // the library root, so the file lands there.
                var uploadFile = folderDocLibrary.Files.Add(fci);
                context.Load(uploadFile);
                context.ExecuteQuery();

                logger.Debug($"{directory}/{fileName} uploaded successfully");
            }
        }

        /// <summary>
        /// Resolves the token and drive and makes sure the directory exists, then picks the upload
        /// style by stream length. Up to 4,194,304 bytes goes in one PUT; anything larger goes
        /// through an upload session. Reading Length needs a seekable stream. The stream is
        /// disposed whether the upload finishes or throws.
        /// </summary>
        private void GraphUpload(string siteUrl, string documentLibraryName, string directory, System.IO.Stream fileStream, string fileName, JObject appAuth)
        {
            (string accessToken, string driveId) = GetGraphDriveContext(siteUrl, documentLibraryName, appAuth);
            // The folders must exist before the file request. This call does nothing once this
            // drive and directory string are recorded in _ensuredFolderPaths.
            GraphEnsureFolderPath(accessToken, driveId, directory);

            // Each segment is escaped on its own, so names with spaces or '#' survive in the URL
            // while the '/' separators stay literal.
            string encodedPath = CombineGraphPath(directory, fileName);
            using (var fs = fileStream)
            {
                if (fs.Length <= SimpleUploadMaxBytes)
                {
                    GraphUploadSmall(accessToken, driveId, encodedPath, fs);
                }
                else
                {
                    GraphUploadLarge(accessToken, driveId, encodedPath, fs);
                }
            }

            logger.Debug($"{directory}/{fileName} uploaded successfully");
        }

        /// <summary>
        /// Sends the whole stream as the body of one PUT to the item-path content endpoint, which
        /// needs no prior item lookup. Any non-success status throws, with the status code and
        /// response body in the message.
        /// </summary>
        private void GraphUploadSmall(string accessToken, string driveId, string encodedPath, System.IO.Stream fileStream)
        {
            string url = $"{GraphBaseUrl}/drives/{driveId}/root:/{encodedPath}:/content";

            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            // StreamContent reads from the stream's current position. The stream is disposed by
            // GraphUpload, not here.
            var content = new System.Net.Http.StreamContent(fileStream);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            request.Content = content;

            // Block until Graph returns, mirroring the synchronous CSOM execution model in this connector.
            System.Net.Http.HttpResponseMessage response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                throw new Exception($"Graph upload to {url} failed with {(int)response.StatusCode} {response.StatusCode}: {responseBody}");
            }
        }

        /// <summary>
        /// Opens an upload session with conflictBehavior "replace", which makes an existing item at
        /// the path be overwritten. It then PUTs the stream to the returned uploadUrl in
        /// consecutive chunks, each with a Content-Range header. The chunk requests carry no bearer
        /// header and use the session URL exactly as returned.
        /// </summary>
        private void GraphUploadLarge(string accessToken, string driveId, string encodedPath, System.IO.Stream fileStream)
        {
            string sessionUrl = $"{GraphBaseUrl}/drives/{driveId}/root:/{encodedPath}:/createUploadSession";

            string uploadUrl;
            using (var sessionRequest = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, sessionUrl))
            {
                sessionRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                var body = new JObject
                {
                    ["item"] = new JObject
                    {
                        ["@microsoft.graph.conflictBehavior"] = "replace"
                    }
                };
                sessionRequest.Content = new System.Net.Http.StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");

                System.Net.Http.HttpResponseMessage sessionResponse = _httpClient.SendAsync(sessionRequest).GetAwaiter().GetResult();
                // The body is read before the status check so a failure message can include it; on
                // success it holds the uploadUrl.
                string sessionResponseBody = sessionResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!sessionResponse.IsSuccessStatusCode)
                {
                    throw new Exception($"Graph createUploadSession at {sessionUrl} failed with {(int)sessionResponse.StatusCode} {sessionResponse.StatusCode}: {sessionResponseBody}");
                }

                // If the response has no uploadUrl this is null, and the first chunk PUT fails
                // instead of sending data.
                uploadUrl = JObject.Parse(sessionResponseBody)["uploadUrl"]?.ToString();
            }

            // For a 10,485,760-byte file the loop sends three full chunks of 3,276,800 bytes and a
            // last chunk of 655,360, whose Content-Range is bytes 9830400-10485759/10485760.
            const int chunkSize = 320 * 1024 * 10; // 3.125 MB, a multiple of 320 KiB as Graph requires
            long totalLength = fileStream.Length;
            byte[] buffer = new byte[chunkSize];
            long offset = 0;

            while (offset < totalLength)
            {
                // The last chunk is cut down to what remains, so bytesToRead never exceeds the
                // buffer and the cast to int can't overflow.
                int bytesToRead = (int)Math.Min(chunkSize, totalLength - offset);
                // A single Read may return fewer bytes than asked, so ReadFully keeps reading
                // until the chunk is full or the stream ends.
                int bytesRead = ReadFully(fileStream, buffer, bytesToRead);

                using (var content = new System.Net.Http.ByteArrayContent(buffer, 0, bytesRead))
                {
                    // Content-Range positions are inclusive, hence the -1: the first full chunk is
                    // bytes 0-3276799 of the total.
                    content.Headers.ContentRange = new System.Net.Http.Headers.ContentRangeHeaderValue(offset, offset + bytesRead - 1, totalLength);
                    content.Headers.ContentLength = bytesRead;

                    // A 202 status is not a success here by itself. Completion shows up only on
                    // the last chunk, so each chunk must go out in order with the matching offset.
                    System.Net.Http.HttpResponseMessage chunkResponse = _httpClient.PutAsync(uploadUrl, content).GetAwaiter().GetResult();
                    // 202 just means "accepted, keep sending"; the final 200/201 on the last chunk is the only notable detail.
                    if (!chunkResponse.IsSuccessStatusCode && chunkResponse.StatusCode != HttpStatusCode.Accepted)
                    {
                        string responseBody = chunkResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        throw new Exception($"Graph chunk upload failed at offset {offset} with {(int)chunkResponse.StatusCode} {chunkResponse.StatusCode}: {responseBody}");
                    }
                }

                // Advancing by bytesRead rather than chunkSize keeps the next Content-Range start
                // equal to the bytes already sent.
                offset += bytesRead;
            }
        }

        /// <summary>
        /// Fills the buffer from index 0 with up to count bytes, looping over partial reads, and
        /// returns how many it actually read. It returns less than count only when Read reports end
        /// of stream by returning 0.
        /// </summary>
        private static int ReadFully(System.IO.Stream stream, byte[] buffer, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = stream.Read(buffer, totalRead, count - totalRead);
                if (read == 0)
                {
                    break;
                }
                totalRead += read;
            }
            return totalRead;
        }

        /// <summary>
        /// Lists up to top children of directory, 10 by default. A null or empty directory lists
        /// the library root on the Graph path.
        /// </summary>
        public List<SharePointItemInfo> ListFiles(JObject payload, string directory, int top = 10)
        {
            string siteUrl = payload["siteUrl"]?.ToString();
            string documentLibraryName = payload["documentLibraryName"]?.ToString();

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                return GraphListFiles(siteUrl, documentLibraryName, directory, top, appAuth);
            }

            return CsomListFiles(payload, siteUrl, documentLibraryName, directory, top);
        }

        /// <summary>
        /// Asks Graph for the folder's children with $top and also applies Take(top) locally. For
        /// each item it returns name, a folder flag, size and last-modified time, reading only the
        /// one page that the single GET returns.
        /// </summary>
        private List<SharePointItemInfo> GraphListFiles(string siteUrl, string documentLibraryName, string directory, int top, JObject appAuth)
        {
            (string accessToken, string driveId) = GetGraphDriveContext(siteUrl, documentLibraryName, appAuth);
            // Passing null as the name yields just the escaped directory. That is empty for the
            // root, which selects the root/children URL below.
            string encodedPath = CombineGraphPath(directory, null);

            string requestUrl = string.IsNullOrEmpty(encodedPath)
                ? $"{GraphBaseUrl}/drives/{driveId}/root/children?$top={top}"
                : $"{GraphBaseUrl}/drives/{driveId}/root:/{encodedPath}:/children?$top={top}";

            JObject response = GraphGet(accessToken, requestUrl);
            // A response without a "value" array gives an empty list rather than null. IsFolder is
            // true whenever the item carries a "folder" facet, and size or time come back null
            // when absent.
            return (response["value"] as JArray)
                   ?.OfType<JObject>()
                   .Take(top)
                   .Select(item => new SharePointItemInfo
                   {
                       Name = item["name"]?.ToString(),
                       IsFolder = item["folder"] != null,
                       Size = item["size"]?.ToObject<long?>(),
                       LastModified = item["lastModifiedDateTime"]?.ToObject<DateTime?>()
                   })
                   .ToList()
               ?? new List<SharePointItemInfo>();
        }

        /// <summary>
        /// Returns the whole file as a byte array, so the full content is held in memory on both
        /// paths.
        /// </summary>
        public byte[] Download(JObject payload, string directory, string fileName)
        {
            string siteUrl = payload["siteUrl"]?.ToString();
            string documentLibraryName = payload["documentLibraryName"]?.ToString();

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                return GraphDownload(siteUrl, documentLibraryName, directory, fileName, appAuth);
            }

            return CsomDownload(payload, siteUrl, documentLibraryName, directory, fileName);
        }

        /// <summary>
        /// GETs the item's content by path and reads the entire body into a byte array. A missing
        /// file or any other error status throws, with the status and response body in the message.
        /// </summary>
        private byte[] GraphDownload(string siteUrl, string documentLibraryName, string directory, string fileName, JObject appAuth)
        {
            (string accessToken, string driveId) = GetGraphDriveContext(siteUrl, documentLibraryName, appAuth);
            string encodedPath = CombineGraphPath(directory, fileName);
            string requestUrl = $"{GraphBaseUrl}/drives/{driveId}/root:/{encodedPath}:/content";

            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, requestUrl))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                System.Net.Http.HttpResponseMessage response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new Exception($"Graph download from {requestUrl} failed with {(int)response.StatusCode} {response.StatusCode}: {responseBody}");
                }

                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Resolves the folder proxy, loads only its ServerRelativeUrl in one round trip, and
        /// appends fileName. It then streams the file with OpenBinaryDirect into a MemoryStream.
        /// For a folder at /sites/x/Docs/a and "f.txt", the file URL is /sites/x/Docs/a/f.txt.
        /// </summary>
        private byte[] CsomDownload(JObject payload, string siteUrl, string documentLibraryName, string directory, string fileName)
        {
            using ClientContext context = BuildContext(payload, siteUrl, out _);
            Folder folder = CsomFolder(context, documentLibraryName, directory);

            context.Load(folder, f => f.ServerRelativeUrl);
            // This is the first server contact for the folder chain, so a missing library or
            // folder throws here.
            context.ExecuteQuery();

            // TrimEnd keeps exactly one '/' between folder and file, even when ServerRelativeUrl
            // already ends with one.
            string fileUrl = folder.ServerRelativeUrl.TrimEnd('/') + "/" + fileName;
            using FileInformation fileInfo = File.OpenBinaryDirect(context, fileUrl);

            using (var ms = new System.IO.MemoryStream())
            {
                fileInfo.Stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Chains GetByUrl proxies from the library root through each non-empty segment without
        /// contacting the server. A missing folder shows up only when the caller executes a query
        /// on the result. A null or empty directory returns the root folder.
        /// </summary>
        private static Folder CsomFolder(ClientContext context, string documentLibraryName, string directory)
        {
            Folder folder = context.Web.Lists.GetByTitle(documentLibraryName).RootFolder;
            foreach (string segment in (directory ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.Folders.GetByUrl(segment);
            }

            return folder;
        }

        /// <summary>
        /// Reports whether an item named name exists under directory. On the Graph path the item's
        /// metadata is fetched by path, so a file or a folder both count.
        /// </summary>
        public bool Exists(JObject payload, string directory, string name)
        {
            string siteUrl = payload["siteUrl"]?.ToString();
            string documentLibraryName = payload["documentLibraryName"]?.ToString();

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                return GraphExists(siteUrl, documentLibraryName, directory, name, appAuth);
            }

            return CsomExists(payload, siteUrl, documentLibraryName, directory, name);
        }

        /// <summary>
        /// GETs the item by path: a 404 means false, any other failure throws, and success means
        /// true. With no directory and no name the request targets the drive root, which exists
        /// whenever the drive does.
        /// </summary>
        private bool GraphExists(string siteUrl, string documentLibraryName, string directory, string name, JObject appAuth)
        {
            (string accessToken, string driveId) = GetGraphDriveContext(siteUrl, documentLibraryName, appAuth);
            string encodedPath = CombineGraphPath(directory, name);

            string requestUrl = string.IsNullOrEmpty(encodedPath)
                ? $"{GraphBaseUrl}/drives/{driveId}/root"
                : $"{GraphBaseUrl}/drives/{driveId}/root:/{encodedPath}";

            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, requestUrl))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                System.Net.Http.HttpResponseMessage response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }
                if (!response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new Exception($"Graph request to {requestUrl} failed with {(int)response.StatusCode} {response.StatusCode}: {responseBody}");
                }

                return true;
            }
        }

        /// <summary>
        /// Makes sure every folder along directory exists, creating missing ones from the root
        /// down. On both paths, folders that already exist are left as they are.
        /// </summary>
        public void CreateFolder(JObject payload, string directory)
        {
            string siteUrl = payload["siteUrl"]?.ToString();
            string documentLibraryName = payload["documentLibraryName"]?.ToString();

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                (string accessToken, string driveId) = GetGraphDriveContext(siteUrl, documentLibraryName, appAuth);
                GraphEnsureFolderPath(accessToken, driveId, directory);
                return;
            }

            CsomCreateFolder(payload, siteUrl, documentLibraryName, directory);
        }

        /// <summary>
        /// Uses the same probe-then-create walk as CsomUpload, but currentFolder changes only after
        /// a successful load or add. A failed lookup therefore leaves it on the parent, and no
        /// separate previous-folder variable is needed. A null or empty directory creates nothing.
        /// </summary>
        private void CsomCreateFolder(JObject payload, string siteUrl, string documentLibraryName, string directory)
        {
            using ClientContext context = BuildContext(payload, siteUrl, out _);
            List docLibrary = context.Web.Lists.GetByTitle(documentLibraryName);

            string[] segments = (directory ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Folder currentFolder = docLibrary.RootFolder;
            foreach (string segment in segments)
            {
                try
                {
                    Folder existing = currentFolder.Folders.GetByUrl(segment);
                    context.Load(existing);
                    context.ExecuteQuery();
                    currentFolder = existing;
                }
                catch (Exception)
                {
                    Folder created = currentFolder.Folders.Add(segment);
                    context.Load(created);
                    context.ExecuteQuery();
                    currentFolder = created;
                }
            }
        }

        /// <summary>
        /// Lists the site's document libraries. No library name is read, because all of them are
        /// returned.
        /// </summary>
        public List<SharePointDriveInfo> ListDrives(JObject payload)
        {
            string siteUrl = payload["siteUrl"]?.ToString();

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                return GraphListDrives(siteUrl, appAuth);
            }

            return CsomListDrives(payload, siteUrl);
        }

        /// <summary>
        /// Fetches the default drive through the drive cache, then all drives of the site. The
        /// drive whose id matches the default drive's id, compared ordinally, is marked as default.
        /// </summary>
        private List<SharePointDriveInfo> GraphListDrives(string siteUrl, JObject appAuth)
        {
            (string accessToken, string siteId) = GetGraphSiteContext(siteUrl, appAuth);

            JObject defaultDrive = GetCachedDrive(accessToken, siteId, null);
            string defaultDriveId = defaultDrive["id"]?.ToString();

            JObject response = GraphGet(accessToken, $"{GraphBaseUrl}/sites/{siteId}/drives");
            return (response["value"] as JArray)
                   ?.OfType<JObject>()
                   .Select(d => new SharePointDriveInfo
                   {
                       Name = d["name"]?.ToString(),
                       IsDefault = string.Equals(d["id"]?.ToString(), defaultDriveId, StringComparison.Ordinal)
                   })
                   .ToList()
               ?? new List<SharePointDriveInfo>();
        }

        /// <summary>
        /// Checks credentials, site and library and reports the outcome as a result object. Both
        /// helpers catch exceptions, so failures come back as Success=false carrying the exception
        /// message.
        /// </summary>
        public SharePointConnectionTestResult TestConnection(JObject payload)
        {
            string siteUrl = payload["siteUrl"]?.ToString();
            string documentLibraryName = payload["documentLibraryName"]?.ToString();

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                return TestGraphConnection(siteUrl, documentLibraryName, appAuth);
            }

            return TestCsomConnection(payload, siteUrl, documentLibraryName);
        }

        private SharePointConnectionTestResult TestGraphConnection(string siteUrl, string documentLibraryName, JObject appAuth)
        {
            // Declared outside the try so that a failure after the token was decoded still reports
            // the roles from the catch.
            List<string> grantedRoles = null;
            try
            {
                var applicationId = appAuth["applicationId"]?.ToString();
                var clientSecret = appAuth["clientSecret"]?.ToString();
                var tenantId = appAuth["tenantId"]?.ToString();
                if (string.IsNullOrEmpty(applicationId) || string.IsNullOrEmpty(clientSecret) || string.IsNullOrEmpty(tenantId))
                {
                    return new SharePointConnectionTestResult
                    {
                        Success = false,
                        AuthMode = "AppOnly",
                        Message = "sharepointAppAuth is present but incomplete (applicationId, clientSecret and tenantId are all required)."
                    };
                }

                // The token is fetched here rather than through GetGraphSiteContext because its
                // roles go into every result below.
                string accessToken = AcquireGraphAccessToken(applicationId, clientSecret, tenantId);
                grantedRoles = GetTokenRoles(accessToken);

                // Resolve site first so documentLibraryName stays optional: providing a library validates it;
                // omitting it falls back to the site's default document library.
                JObject site = GetCachedSite(accessToken, siteUrl);
                // displayName is preferred, and name is the fallback when the site object lacks
                // it.
                string siteName = site["displayName"]?.ToString() ?? site["name"]?.ToString();
                string siteId = site["id"]?.ToString();

                if (string.IsNullOrEmpty(documentLibraryName))
                {
                    // documentLibraryName is null or empty here, so GetCachedDrive asks Graph for
                    // the site's default drive.
                    JObject defaultDrive = GetCachedDrive(accessToken, siteId, documentLibraryName);
                    return new SharePointConnectionTestResult
                    {
                        Success = true,
                        AuthMode = "AppOnly",
                        Message = $"Connected to site '{siteName}' via Graph; using default document library '{defaultDrive["name"]}'.",
                        GrantedAppRoles = grantedRoles
                    };
                }

                // A name that matches no drive returns null rather than throwing. The null isn't
                // cached, so a later test queries Graph again.
                JObject drive = GetCachedDrive(accessToken, siteId, documentLibraryName);
                if (drive == null)
                {
                    return new SharePointConnectionTestResult
                    {
                        Success = false,
                        AuthMode = "AppOnly",
                        Message = $"Connected to site '{siteName}', but no document library named '{documentLibraryName}' was found.",
                        GrantedAppRoles = grantedRoles
                    };
                }

                return new SharePointConnectionTestResult
                {
                    Success = true,
                    AuthMode = "AppOnly",
                    Message = $"Connected to site '{siteName}' via Graph; document library '{drive["name"]}' found.",
                    GrantedAppRoles = grantedRoles
                };
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the returned result carries only its
                // message.
                logger.Error(ex, $"SharePoint (Graph) connection test failed for {siteUrl}");
                return new SharePointConnectionTestResult
                {
                    Success = false,
                    AuthMode = "AppOnly",
                    Message = ex.Message,
                    GrantedAppRoles = grantedRoles
                };
            }
        }

        /// <summary>
        /// Makes two round trips. Loading the web's Title checks the credentials and site, and
        /// loading the list's Title checks the library. Any exception becomes a failed result with
        /// AuthMode "Credential".
        /// </summary>
        private SharePointConnectionTestResult TestCsomConnection(JObject payload, string siteUrl, string documentLibraryName)
        {
            try
            {
                using ClientContext context = BuildContext(payload, siteUrl, out _);
                Microsoft.SharePoint.Client.Web web = context.Web;
                context.Load(web, w => w.Title);
                context.ExecuteQuery();

                // GetByTitle doesn't hit the server; a round trip is needed to confirm the library actually exists.
                List list = web.Lists.GetByTitle(documentLibraryName);
                context.Load(list, l => l.Title);
                context.ExecuteQuery();

                return new SharePointConnectionTestResult
                {
                    Success = true,
                    AuthMode = "Credential",
                    Message = $"Connected to site '{web.Title}'; document library '{list.Title}' found."
                };
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"SharePoint connection test failed for {siteUrl}");
                return new SharePointConnectionTestResult
                {
                    Success = false,
                    AuthMode = "Credential",
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Builds a CSOM context in one of two ways. With complete app-auth fields it gets a
        /// SharePoint-resource token once, adds it as a bearer header to each request, and returns
        /// the token's roles through grantedAppRoles; incomplete fields are logged and yield null.
        /// Otherwise it wraps username and password in SharePointOnlineCredentials.
        /// </summary>
        private ClientContext BuildContext(JObject payload, string siteUrl, out List<string> grantedAppRoles)
        {
            grantedAppRoles = null;

            JObject appAuth = payload["sharepointAppAuth"] as JObject;
            if (appAuth != null)
            {
                var applicationId = appAuth["applicationId"]?.ToString();
                var clientSecret = appAuth["clientSecret"]?.ToString();
                var tenantId = appAuth["tenantId"]?.ToString();

                if (string.IsNullOrEmpty(applicationId) || string.IsNullOrEmpty(clientSecret) || string.IsNullOrEmpty(tenantId))
                {
                    logger.Error($"sharepointAppAuth for {siteUrl} is missing applicationId, clientSecret and/or tenantId. Skipping upload.");
                    return null;
                }

                string accessToken = AcquireAppOnlyToken(siteUrl, applicationId, clientSecret, tenantId);
                grantedAppRoles = GetTokenRoles(accessToken);
                var appOnlyContext = new ClientContext(siteUrl);
                // The handler captures this one token, so every query on the context sends the
                // same bearer value for as long as the context lives.
                appOnlyContext.ExecutingWebRequest += (sender, e) =>
                {
                    e.WebRequestExecutor.RequestHeaders["Authorization"] = $"Bearer {accessToken}";
                };
                return appOnlyContext;
            }

            var username = payload["username"]?.ToString();
            var passwordString = payload["password"]?.ToString();
            // SharePointOnlineCredentials takes the password as a SecureString, so the plain
            // string is copied into one character by character.
            var passwordSecure = new SecureString();
            foreach (char passwordChar in passwordString)
            {
                passwordSecure.AppendChar(passwordChar);
            }

            var context = new ClientContext(siteUrl);
            context.Credentials = new SharePointOnlineCredentials(username, passwordSecure);
            return context;
        }

        /// <summary>
        /// Requests a client-credentials token for the SharePoint host itself. The scope keeps only
        /// the scheme and host of the site URL plus "/.default", so any site path is dropped.
        /// Unlike AcquireGraphAccessToken, it builds a new MSAL client on every call.
        /// </summary>
        private string AcquireAppOnlyToken(string siteUrl, string applicationId, string clientSecret, string tenantId)
        {
            Uri siteUri = new Uri(siteUrl);
            string resource = $"{siteUri.Scheme}://{siteUri.Host}/.default";
            string authority = $"https://login.microsoftonline.com/{tenantId}";

            // The second WithAuthority argument turns on validation of the tenant-specific
            // authority URL.
            var cca = ConfidentialClientApplicationBuilder.Create(applicationId)
                .WithClientSecret(clientSecret)
                .WithAuthority(new Uri(authority), true)
                .Build();

            var authResult = cca.AcquireTokenForClient(new[] { resource }).ExecuteAsync().GetAwaiter().GetResult();
            return authResult.AccessToken;
        }

        /// <summary>
        /// Gets a Graph app-only token for the .default scope. It reuses the cached MSAL client for
        /// the same application, tenant and secret, so repeated calls can be answered from that
        /// client's token cache.
        /// </summary>
        private string AcquireGraphAccessToken(string applicationId, string clientSecret, string tenantId)
        {
            var key = (applicationId, tenantId, clientSecret);
            if (!_confidentialClients.TryGetValue(key, out IConfidentialClientApplication cca))
            {
                string authority = $"https://login.microsoftonline.com/{tenantId}";
                cca = ConfidentialClientApplicationBuilder.Create(applicationId)
                    .WithClientSecret(clientSecret)
                    .WithAuthority(new Uri(authority), true)
                    .Build();
                _confidentialClients[key] = cca;
            }

            var authResult = cca.AcquireTokenForClient(new[] { "https://graph.microsoft.com/.default" }).ExecuteAsync().GetAwaiter().GetResult();
            return authResult.AccessToken;
        }

        /// <summary>
        /// Addresses the site by host name and server-relative path in Graph's host:path form. A
        /// site path of "/sites/team/" becomes "sites/{host}:/sites/team" once the trailing slash
        /// is trimmed.
        /// </summary>
        private JObject ResolveGraphSite(string accessToken, string siteUrl)
        {
            Uri siteUri = new Uri(siteUrl);
            string relativePath = siteUri.AbsolutePath.TrimEnd('/');
            string requestUrl = $"{GraphBaseUrl}/sites/{siteUri.Host}:{relativePath}";
            return GraphGet(accessToken, requestUrl);
        }

        /// <summary>
        /// Lists the site's drives and returns the first whose name equals documentLibraryName,
        /// ignoring case. It returns null when none matches or the response has no "value" array.
        /// </summary>
        private JObject FindGraphDrive(string accessToken, string siteId, string documentLibraryName)
        {
            JObject response = GraphGet(accessToken, $"{GraphBaseUrl}/sites/{siteId}/drives");
            return (response["value"] as JArray)
                ?.OfType<JObject>()
                .FirstOrDefault(d => string.Equals(d["name"]?.ToString(), documentLibraryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The singular /drive segment returns the site's default document library.
        /// </summary>
        private JObject GetDefaultGraphDrive(string accessToken, string siteId)
        {
            return GraphGet(accessToken, $"{GraphBaseUrl}/sites/{siteId}/drive");
        }

        /// <summary>
        /// Returns the site from _siteCache, or resolves and stores it. A failed resolve throws
        /// from GraphGet before anything is stored.
        /// </summary>
        private JObject GetCachedSite(string accessToken, string siteUrl)
        {
            if (_siteCache.TryGetValue(siteUrl, out JObject cached))
            {
                return cached;
            }

            JObject resolved = ResolveGraphSite(accessToken, siteUrl);
            _siteCache[siteUrl] = resolved;
            return resolved;
        }

        /// <summary>
        /// A null or empty library name selects the default drive; any other name triggers a
        /// case-insensitive search. Only drives that were found are cached, so a missing library is
        /// looked up again on each call.
        /// </summary>
        private JObject GetCachedDrive(string accessToken, string siteId, string documentLibraryName)
        {
            var key = (siteId, documentLibraryName ?? string.Empty);
            if (_driveCache.TryGetValue(key, out JObject cached))
            {
                return cached;
            }

            JObject drive = string.IsNullOrEmpty(documentLibraryName)
                ? GetDefaultGraphDrive(accessToken, siteId)
                : FindGraphDrive(accessToken, siteId, documentLibraryName);
            if (drive != null)
            {
                _driveCache[key] = drive;
            }
            return drive;
        }

        /// <summary>
        /// Validates the three credential fields, gets a Graph token and resolves the site, then
        /// returns the token with the site's id. Incomplete credentials throw here, and the public
        /// Graph operations let that exception propagate.
        /// </summary>
        private (string AccessToken, string SiteId) GetGraphSiteContext(string siteUrl, JObject appAuth)
        {
            var applicationId = appAuth["applicationId"]?.ToString();
            var clientSecret = appAuth["clientSecret"]?.ToString();
            var tenantId = appAuth["tenantId"]?.ToString();
            if (string.IsNullOrEmpty(applicationId) || string.IsNullOrEmpty(clientSecret) || string.IsNullOrEmpty(tenantId))
            {
                throw new Exception("sharepointAppAuth is present but incomplete (applicationId, clientSecret and tenantId are all required).");
            }

            string accessToken = AcquireGraphAccessToken(applicationId, clientSecret, tenantId);
            JObject site = GetCachedSite(accessToken, siteUrl);
            return (accessToken, site["id"]?.ToString());
        }

        /// <summary>
        /// Adds the drive lookup on top of GetGraphSiteContext and throws when the library name
        /// matches no drive, so callers never go on without a found drive.
        /// </summary>
        private (string AccessToken, string DriveId) GetGraphDriveContext(string siteUrl, string documentLibraryName, JObject appAuth)
        {
            (string accessToken, string siteId) = GetGraphSiteContext(siteUrl, appAuth);
            JObject drive = GetCachedDrive(accessToken, siteId, documentLibraryName);
            if (drive == null)
            {
                throw new Exception($"Document library '{documentLibraryName}' was not found on site '{siteUrl}'.");
            }

            return (accessToken, drive["id"]?.ToString());
        }

        /// <summary>
        /// Splits directory on '/', drops empty segments, appends name when present, and escapes
        /// each segment with Uri.EscapeDataString before joining. For "/team docs/a/" and "x#1.txt"
        /// the result is "team%20docs/a/x%231.txt"; a null directory and null name give an empty
        /// string.
        /// </summary>
        private string CombineGraphPath(string directory, string name)
        {
            var segments = (directory ?? string.Empty)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            if (!string.IsNullOrEmpty(name))
            {
                segments.Add(name);
            }

            return string.Join("/", segments.Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Creates each segment under its parent, in order from the root, because a child can only
        /// be posted into a parent that already exists. For "a/b" it posts "a" to root/children,
        /// then "b" to root:/a:/children. The path is recorded only after every segment succeeds,
        /// so a failure partway repeats the whole walk next time.
        /// </summary>
        private void GraphEnsureFolderPath(string accessToken, string driveId, string directory)
        {
            string normalizedPath = directory ?? string.Empty;
            var cacheKey = (driveId, normalizedPath);
            if (_ensuredFolderPaths.Contains(cacheKey))
            {
                return;
            }

            string[] segments = normalizedPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var traversed = new List<string>();
            foreach (string segment in segments)
            {
                // The parent path is rebuilt and re-escaped for each segment from the unescaped
                // names collected so far.
                string parentRelativePath = string.Join("/", traversed.Select(Uri.EscapeDataString));
                string childrenUrl = string.IsNullOrEmpty(parentRelativePath)
                    ? $"{GraphBaseUrl}/drives/{driveId}/root/children"
                    : $"{GraphBaseUrl}/drives/{driveId}/root:/{parentRelativePath}:/children";

                GraphCreateFolderIfMissing(accessToken, childrenUrl, segment);
                traversed.Add(segment);
            }

            _ensuredFolderPaths.Add(cacheKey);
        }

        // Tries to create the folder and treats 409 (the name already exists) as success.
        private void GraphCreateFolderIfMissing(string accessToken, string childrenUrl, string folderName)
        {
            // With "fail", an existing name produces 409 instead of a renamed copy or a
            // replacement, and that 409 is the signal treated as success below.
            var body = new JObject
            {
                ["name"] = folderName,
                ["folder"] = new JObject(),
                ["@microsoft.graph.conflictBehavior"] = "fail"
            };

            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, childrenUrl))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                request.Content = new System.Net.Http.StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");

                System.Net.Http.HttpResponseMessage response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    return;
                }
                if (!response.IsSuccessStatusCode)
                {
                    string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new Exception($"Graph folder creation at {childrenUrl} failed with {(int)response.StatusCode} {response.StatusCode}: {responseBody}");
                }
            }
        }

        /// <summary>
        /// Sends an authenticated GET and parses the body as a JSON object. The body is read before
        /// the status check so that a failure message carries Graph's error response.
        /// </summary>
        private JObject GraphGet(string accessToken, string requestUrl)
        {
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, requestUrl))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                System.Net.Http.HttpResponseMessage response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                string responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Graph request to {requestUrl} failed with {(int)response.StatusCode} {response.StatusCode}: {responseBody}");
                }

                return JObject.Parse(responseBody);
            }
        }

        // Decodes the JWT access token's "roles" claim (application permissions) without validating the signature;
        // this is for diagnostics/display only. Returns an empty list when the token has no roles claim
        // or can't be decoded.
        private List<string> GetTokenRoles(string accessToken)
        {
            try
            {
                // A JWT has the form header.payload.signature, so the claims are in the second
                // part.
                string[] parts = accessToken.Split('.');
                if (parts.Length < 2)
                {
                    return new List<string>();
                }

                // The payload is base64url, so '-' and '_' are mapped back to '+' and '/' and the
                // stripped '=' padding is restored. A 10-character payload has remainder 2 and
                // gets "=="; an 11-character one gets "=". Remainder 1 is not a valid length and
                // makes FromBase64String throw into the catch.
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }

                byte[] payloadBytes = Convert.FromBase64String(payload);
                string payloadJson = System.Text.Encoding.UTF8.GetString(payloadBytes);
                JObject claims = JObject.Parse(payloadJson);

                // A roles claim that is missing or not an array yields an empty list.
                return (claims["roles"] as JArray)?.Select(r => r.ToString()).ToList() ?? new List<string>();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "failed to decode roles claim from SharePoint app-only access token");
                return new List<string>();
            }
        }

        /// <summary>
        /// Releases only the shared HttpClient, after which Graph calls on this instance throw. The
        /// MSAL clients and lookup caches are simply dropped along with the instance.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
