// SkyDriveStub: a stand-in for the services that SkyDriveSimpleLibrary calls, which are gone.
// Passport 1.4 (nexus and login server) is a plain stand-in that knows one account; the SkyDrive
// service (SkyDocs SOAP and WebDAV) serves a real folder: each subfolder of it is a library.
// Without a token, the SOAP service asks for Passport with a 401 and WebDAV with a redirect.
// Usage: SkyDriveStub <port> <folder> <user name> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

public class SkyDriveStub
{

    const string NexusPath = "rdr/pprdr.asp", LoginPath = "login.srf", ServicePath = "SkyDocsService.svc", DavPath = "dav/";
    static readonly XNamespace Dav = "DAV:";
    HttpListener _Listener;
    string _Root;
    string _UserName;
    string _Password;
    HashSet<string> _Tokens;

    public string BaseUrl { get; private set; }
    public string NexusUrl { get { return BaseUrl + NexusPath; } }
    public string ServiceUrl { get { return BaseUrl + ServicePath; } }

    public SkyDriveStub(int port, string root, string userName, string password)
    {
        _Root = Path.GetFullPath(root).TrimEnd('/');
        _UserName = userName;
        _Password = password;
        _Tokens = new HashSet<string>();
        BaseUrl = string.Format("http://127.0.0.1:{0}/", port);
        _Listener = new HttpListener();
        _Listener.Prefixes.Add(BaseUrl);
        _Listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    static void Main(string[] args)
    {
        SkyDriveStub stub = new SkyDriveStub(int.Parse(args[0]), args[1], args[2], args[3]);
        Console.WriteLine("Service URL: {0}", stub.ServiceUrl);
        Console.WriteLine("Nexus URL: {0}", stub.NexusUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    void Serve()
    {
        while (true) {
            HttpListenerContext ctx = _Listener.GetContext();
            try {
                Handle(ctx.Request, ctx.Response);
            } catch (Exception e) {
                Console.WriteLine(e);
                ctx.Response.StatusCode = 500;
            }
            ctx.Response.Close();
        }
    }

    void Handle(HttpListenerRequest req, HttpListenerResponse resp)
    {
        string auth = req.Headers["Authorization"];
        string path = Uri.UnescapeDataString(req.Url.AbsolutePath.Substring(1));
        string local = LocalPath(path);
        if (path == NexusPath) {
            resp.AddHeader("PassportURLs", "DARealm=Passport.Net,DALogin=" + BaseUrl + LoginPath);
        } else if (path == LoginPath) {
            if (Param(auth, "sign-in") == _UserName && Param(auth, "pwd") == _Password) {
                string token = Guid.NewGuid().ToString("N");
                _Tokens.Add(token);
                resp.AddHeader("Authentication-Info", "Passport1.4 da-status=success,from-PP=" + token);
            } else {
                resp.StatusCode = 401;
            }
        } else if (!_Tokens.Contains(Param(auth, "from-PP"))) {
            resp.StatusCode = path == ServicePath ? 401 : 302;
            resp.AddHeader("WWW-Authenticate", "Passport1.4 lc=1033,id=1,wp=MBI");
            resp.AddHeader("Location", BaseUrl + LoginPath);
        } else if (req.HttpMethod == "POST" && path == ServicePath) {
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/", ms = "http://schemas.microsoft.com/clouddocuments";
            Write(resp, new XElement(s + "Envelope", new XElement(s + "Body", new XElement(ms + "GetWebAccountInfoResponse",
                new DirectoryInfo(_Root).GetDirectories().Select(d => new XElement(ms + "Library",
                    new XElement(ms + "DisplayName", d.Name), new XElement(ms + "DavUrl", DavUrl(d))))))));
        } else if (req.HttpMethod == "PROPFIND" && Directory.Exists(local)) {
            DirectoryInfo dir = new DirectoryInfo(local);
            resp.StatusCode = 207;
            Write(resp, new XElement(Dav + "multistatus", new[] { dir }.Concat(dir.GetFileSystemInfos()).Select(DavResponse)));
        } else if (req.HttpMethod == "GET" && File.Exists(local)) {
            byte[] data = File.ReadAllBytes(local);
            resp.OutputStream.Write(data, 0, data.Length);
        } else {
            resp.StatusCode = 404;
            byte[] data = Encoding.UTF8.GetBytes("Not found: " + path);
            resp.OutputStream.Write(data, 0, data.Length);
        }
    }

    static string Param(string header, string name)
    {
        Match m = Regex.Match(header ?? "", "[ ,]" + Regex.Escape(name) + "=([^,]*)");
        return m.Success ? WebUtility.UrlDecode(m.Groups[1].Value) : null;
    }

    string LocalPath(string path)
    {
        if (!path.StartsWith(DavPath)) return "";
        return Path.Combine(_Root, path.Substring(DavPath.Length));
    }

    string DavUrl(FileSystemInfo info)
    {
        string relative = info.FullName.Substring(_Root.Length + 1);
        return BaseUrl + DavPath + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString));
    }

    XElement DavResponse(FileSystemInfo info)
    {
        FileInfo file = info as FileInfo;
        XElement prop = new XElement(Dav + "prop",
            new XElement(Dav + "displayname", info.Name),
            new XElement(Dav + "isFolder", file == null ? "t" : "f"));
        if (file != null) {
            prop.Add(new XElement(Dav + "getcontentlength", file.Length),
                new XElement(Dav + "getlastmodified", file.LastWriteTimeUtc.ToString("R")));
        }
        return new XElement(Dav + "response", new XElement(Dav + "href", DavUrl(info)), new XElement(Dav + "propstat", prop));
    }

    static void Write(HttpListenerResponse resp, XElement xml)
    {
        byte[] data = Encoding.UTF8.GetBytes(xml.ToString());
        resp.ContentType = "text/xml; charset=utf-8";
        resp.OutputStream.Write(data, 0, data.Length);
    }
}
