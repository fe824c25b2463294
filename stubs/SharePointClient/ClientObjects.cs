// Stands in for SharePoint's client object model (CSOM): the site, its document libraries, folders and files,
// kept as folders and files under the stand-in server's site folder (see ClientContext.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public abstract class ClientObject
    {
        internal readonly ClientContext Context;

        protected ClientObject(ClientContext context)
        {
            Context = context;
        }

        internal abstract void Execute();
    }

    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        protected List<T> Items = new List<T>();

        protected ClientObjectCollection(ClientContext context) : base(context)
        {
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context) : base(context)
        {
            Lists = new ListCollection(context);
        }

        public string Title { get; private set; }

        public ListCollection Lists { get; }

        public List DefaultDocumentLibrary()
        {
            return new List(Context, null);
        }

        internal override void Execute()
        {
            Title = Context.Site["title"]?.ToString();
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientContext context) : base(context)
        {
        }

        public List GetByTitle(string title)
        {
            return new List(Context, title);
        }

        internal override void Execute()
        {
            Items = Directory.GetDirectories(Context.SiteFolder).Select(d => new List(Context, Path.GetFileName(d))).ToList();
            Items.ForEach(l => l.Execute());
        }
    }

    public class List : ClientObject
    {
        private readonly string title;

        internal List(ClientContext context, string title) : base(context)
        {
            this.title = title;
        }

        public string Title { get; private set; }

        public int BaseTemplate { get; private set; }

        private Folder rootFolder;

        public Folder RootFolder => rootFolder ?? (rootFolder = new Folder(Context, LocalPath, false));

        private string LocalPath => Path.Combine(Context.SiteFolder, title ?? Context.Site?["defaultLibrary"]?.ToString() ?? "Documents");

        internal override void Execute()
        {
            if (!Directory.Exists(LocalPath))
            {
                throw new ServerException($"List '{title}' does not exist at site with URL '{Context.Url}'.");
            }
            Title = Path.GetFileName(LocalPath);
            BaseTemplate = 101;
        }
    }

    public class Folder : ClientObject
    {
        internal readonly string LocalPath;
        private readonly bool create;

        internal Folder(ClientContext context, string localPath, bool create) : base(context)
        {
            LocalPath = localPath;
            this.create = create;
        }

        public string Name { get; private set; }

        public string ServerRelativeUrl { get; private set; }

        public DateTime TimeLastModified { get; private set; }

        private FolderCollection folders;
        private FileCollection files;

        public FolderCollection Folders => folders ?? (folders = new FolderCollection(this));

        public FileCollection Files => files ?? (files = new FileCollection(this));

        internal override void Execute()
        {
            if (create && Directory.Exists(Path.GetDirectoryName(LocalPath)))
            {
                Directory.CreateDirectory(LocalPath);
            }
            if (!Directory.Exists(LocalPath))
            {
                throw new ServerException("File Not Found.");
            }
            Name = Path.GetFileName(LocalPath);
            ServerRelativeUrl = Context.UrlOf(LocalPath);
            TimeLastModified = Directory.GetLastWriteTimeUtc(LocalPath);
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        private readonly Folder parent;

        internal FolderCollection(Folder parent) : base(parent.Context)
        {
            this.parent = parent;
        }

        public Folder GetByUrl(string url)
        {
            return new Folder(Context, Path.Combine(parent.LocalPath, url), false);
        }

        public Folder Add(string url)
        {
            return Context.Queue(new Folder(Context, Path.Combine(parent.LocalPath, url), true));
        }

        internal override void Execute()
        {
            parent.Execute();
            Items = Directory.GetDirectories(parent.LocalPath).Select(d => new Folder(Context, d, false)).ToList();
            Items.ForEach(f => f.Execute());
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        private readonly Folder parent;

        internal FileCollection(Folder parent) : base(parent.Context)
        {
            this.parent = parent;
        }

        public File Add(FileCreationInformation parameters)
        {
            var content = new MemoryStream();
            parameters.ContentStream.CopyTo(content);
            return Context.Queue(new File(Context, Path.Combine(parent.LocalPath, parameters.Url), content.ToArray(), parameters.Overwrite));
        }

        internal override void Execute()
        {
            parent.Execute();
            Items = Directory.GetFiles(parent.LocalPath).Select(f => new File(Context, f, null, false)).ToList();
            Items.ForEach(f => f.Execute());
        }
    }

    public class File : ClientObject
    {
        private readonly string localPath;
        private readonly byte[] content;
        private readonly bool overwrite;

        internal File(ClientContext context, string localPath, byte[] content, bool overwrite) : base(context)
        {
            this.localPath = localPath;
            this.content = content;
            this.overwrite = overwrite;
        }

        public string Name { get; private set; }

        public long Length { get; private set; }

        public DateTime TimeLastModified { get; private set; }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            context.SignIn();
            var path = Path.Combine(context.HostFolder, serverRelativeUrl.TrimStart('/'));
            if (!System.IO.File.Exists(path))
            {
                throw new System.Net.WebException("The remote server returned an error: (404) Not Found.");
            }
            return new FileInformation { Stream = new MemoryStream(System.IO.File.ReadAllBytes(path)) };
        }

        internal override void Execute()
        {
            if (content != null)
            {
                if (!Directory.Exists(Path.GetDirectoryName(localPath)))
                {
                    throw new ServerException("File Not Found.");
                }
                if (System.IO.File.Exists(localPath) && !overwrite)
                {
                    throw new ServerException($"A file with the name {Context.UrlOf(localPath)} already exists.");
                }
                System.IO.File.WriteAllBytes(localPath, content);
            }
            var info = new FileInfo(localPath);
            if (!info.Exists)
            {
                throw new ServerException("File Not Found.");
            }
            Name = info.Name;
            Length = info.Length;
            TimeLastModified = info.LastWriteTimeUtc;
        }
    }

    public class FileCreationInformation
    {
        public Stream ContentStream { get; set; }

        public string Url { get; set; }

        public bool Overwrite { get; set; }
    }

    public class FileInformation : IDisposable
    {
        public Stream Stream { get; internal set; }

        public void Dispose() => Stream?.Dispose();
    }
}
