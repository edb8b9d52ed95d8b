// Stand-in for a SharePoint server reached through its client object model (Microsoft.SharePoint.Client, CSOM):
// a small working replacement where a server is a local folder. The folder of server http(s)://HOST is
// %SHAREPOINT_STANDIN_ROOT%/HOST (default root: <local application data>/XLRater/SharePoint); a server-relative
// URL "/sites/team/Documents/a.xlsx" is the file <that folder>/sites/team/Documents/a.xlsx, and a document
// library of a site is a folder named by its title under the site's folder. Queued requests run at ExecuteQuery,
// as in CSOM; a library or folder that does not exist fails the way SharePoint does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Microsoft.SharePoint.Client
{
    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    public class ClientContext : IDisposable
    {
        private readonly List<Action> _pending = new List<Action>();

        public ClientContext(string webFullUrl)
        {
            var uri = new Uri(webFullUrl);
            Url = webFullUrl;
            string root = Environment.GetEnvironmentVariable("SHAREPOINT_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "XLRater", "SharePoint");
            ServerFolder = Path.Combine(root, uri.Host);
            Web = new Web(this, "/" + uri.AbsolutePath.Trim('/'));
        }

        public string Url { get; }
        public Web Web { get; }
        internal string ServerFolder { get; }

        internal string LocalPath(string serverRelativeUrl) =>
            Path.Combine(ServerFolder, Uri.UnescapeDataString(serverRelativeUrl).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

        internal void Enqueue(Action request) => _pending.Add(request);

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
        {
            // The retrieval expressions are ignored and only a ClientObject queues a request,
            // unlike CSOM, which loads just the named properties.
            if (clientObject is ClientObject o) Enqueue(o.Retrieve);
        }

        public void ExecuteQuery()
        {
            var requests = _pending.ToList();
            _pending.Clear();
            foreach (var request in requests) request();
        }

        public void Dispose()
        {
        }
    }

    public abstract class ClientObject
    {
        internal ClientObject(ClientContext context) { Context = context; }

        public ClientContext Context { get; }

        internal virtual void Retrieve()
        {
        }

        public void DeleteObject() => Context.Enqueue(Delete);

        /// <summary>
        /// Delete does nothing for a Web, List or Folder, as only File overrides it, unlike CSOM,
        /// where DeleteObject removes them at ExecuteQuery.
        /// </summary>
        internal virtual void Delete()
        {
        }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, string serverRelativeUrl) : base(context)
        {
            ServerRelativeUrl = serverRelativeUrl == "/" ? "" : serverRelativeUrl;
            Lists = new ListCollection(this);
        }

        public string ServerRelativeUrl { get; }
        public ListCollection Lists { get; }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl) => new File(Context, serverRelativeUrl);
    }

    public class ListCollection
    {
        private readonly Web _web;

        internal ListCollection(Web web) { _web = web; }

        public List GetByTitle(string title) => new List(_web, title);
    }

    /// <summary>
    /// List keeps the base Retrieve, which does nothing, so loading a library that does not exist
    /// passes here, unlike CSOM, which throws at ExecuteQuery; only its RootFolder checks the
    /// folder.
    /// </summary>
    public class List : ClientObject
    {
        internal List(Web web, string title) : base(web.Context)
        {
            Title = title;
            RootFolder = new Folder(web.Context, web.ServerRelativeUrl + "/" + title, this);
        }

        public string Title { get; }
        public Folder RootFolder { get; }
    }

    public class Folder : ClientObject
    {
        private readonly string _url;
        private readonly List _list;

        internal Folder(ClientContext context, string serverRelativeUrl, List list) : base(context)
        {
            _url = serverRelativeUrl;
            _list = list;
        }

        public string ServerRelativeUrl { get; private set; }

        internal override void Retrieve()
        {
            if (!Directory.Exists(Context.LocalPath(_url)))
                throw new ServerException($"List '{_list?.Title}' does not exist at site with URL '{Context.Url}'.");
            ServerRelativeUrl = _url;
        }
    }

    public class File : ClientObject
    {
        private readonly string _url;

        internal File(ClientContext context, string serverRelativeUrl) : base(context) { _url = serverRelativeUrl; }

        public string ServerRelativeUrl => _url;
        public string CheckInComment { get; private set; }

        internal override void Delete()
        {
            string path = Context.LocalPath(_url);
            if (!System.IO.File.Exists(path)) throw new ServerException("File Not Found.");
            System.IO.File.Delete(path);
        }

        /// <summary>
        /// checkInType is ignored here, whereas SharePoint makes a minor, major or overwrite
        /// check-in by it.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType) => Context.Enqueue(() =>
        {
            if (!System.IO.File.Exists(Context.LocalPath(_url))) throw new ServerException("File Not Found.");
            CheckInComment = comment;
        });

        /// <summary>Writes the stream to the file at the server-relative URL at once, as CSOM does over HTTP.</summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            string path = context.LocalPath(serverRelativeUrl);
            if (!Directory.Exists(Path.GetDirectoryName(path)))
                throw new System.Net.WebException("The remote server returned an error: (409) Conflict.");
            if (System.IO.File.Exists(path) && !overwriteIfExists)
                throw new System.Net.WebException("The remote server returned an error: (409) Conflict.");
            using (var target = System.IO.File.Create(path))
            {
                stream.CopyTo(target);
            }
        }
    }
}
