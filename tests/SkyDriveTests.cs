/*
 * Runs the SkyDrive client against a local SkyDriveStub that serves a fresh temp folder. In that
 * folder, Documents holds notes.txt and a Reports subfolder with q3.txt, and Photos is empty. Each
 * test points a connection at the stub's service and nexus URLs, then checks sign-in, library
 * listing, folder content, file download, error responses and both Passport failure reasons.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class SkyDriveTests : IDisposable
{

    /// <summary>
    /// A fixed UTC time lets the listed Modified value be compared exactly once it is converted to
    /// UTC.
    /// </summary>
    static readonly DateTime Modified = new DateTime(2010, 6, 1, 12, 30, 0, DateTimeKind.Utc);
    string _Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    SkyDriveStub _Stub;

    public SkyDriveTests()
    {
        Directory.CreateDirectory(Path.Combine(_Root, "Documents", "Reports"));
        Directory.CreateDirectory(Path.Combine(_Root, "Photos"));
        File.WriteAllText(Path.Combine(_Root, "Documents", "notes.txt"), "hello SkyDrive");
        File.SetLastWriteTimeUtc(Path.Combine(_Root, "Documents", "notes.txt"), Modified);
        File.WriteAllText(Path.Combine(_Root, "Documents", "Reports", "q3.txt"), "q3");
        // The stub's header parser ends a value at a comma and URL-decodes it. So this password,
        // with its comma and space, only signs in if the client escapes it.
        _Stub = new SkyDriveStub(FreePort(), _Root, "alice", "s3cret, really");
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port, which is read and then released
    /// for the stub.
    /// </summary>
    static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Removes the temp folder and everything the tests put in it.
        Directory.Delete(_Root, true);
    }

    SkyDriveConnection Connect(string password)
    {
        SkyDriveConnection conn = new SkyDriveConnection("alice", password);
        conn.ServiceUrl = _Stub.ServiceUrl;
        conn.NexusUrl = _Stub.NexusUrl;
        return conn;
    }

    SkyDriveFolder Documents(SkyDriveConnection conn)
    {
        // Single throws unless exactly one library is named Documents.
        return conn.GetDavFolders().Single(f => f.Name == "Documents");
    }

    [Fact]
    public void SignsInAndListsTheLibraries()
    {
        Assert.Equal(new[] { "Documents", "Photos" }, Connect("s3cret, really").GetDavFolders().Select(f => f.Name).OrderBy(n => n));
    }

    [Fact]
    public void ListsAFolderAndItsSubfolder()
    {
        SkyDriveConnection conn = Connect("s3cret, really");
        SkyDriveItem[] items = conn.GetDavFolderContent(Documents(conn));
        SkyDriveFile notes = items.OfType<SkyDriveFile>().Single();
        Assert.Equal("notes.txt", notes.Name);
        // "hello SkyDrive" is 14 characters, written as 14 UTF-8 bytes.
        Assert.Equal(14, notes.Length);
        Assert.Equal(Modified, notes.Modified.ToUniversalTime());
        SkyDriveFolder reports = items.OfType<SkyDriveFolder>().Single();
        Assert.Equal("Reports", reports.Name);
        // Reports holds only q3.txt, so its content has a single item, which must be a file.
        SkyDriveFile q3 = (SkyDriveFile)conn.GetDavFolderContent(reports).Single();
        Assert.Equal("q3.txt", q3.Name);
        Assert.Equal(2, q3.Length);
    }

    [Fact]
    public void FetchesAFile()
    {
        SkyDriveConnection conn = Connect("s3cret, really");
        SkyDriveItem notes = conn.GetDavFolderContent(Documents(conn)).Single(i => i.Name == "notes.txt");
        // A GET on the item's WebDAV address returns the file's bytes.
        Assert.Equal("hello SkyDrive", PassportConnection.GetResponseData(conn.SendRequest(notes.WebDAVUrl)));
    }

    [Fact]
    public void AnErrorReachesTheCaller()
    {
        SkyDriveConnection conn = Connect("s3cret, really");
        // For a path that does not exist, the stub answers 404 with a body naming the path.
        // SendRequest hands back that response instead of throwing.
        HttpWebResponse resp = conn.SendRequest(Documents(conn).WebDAVUrl + "/missing.txt");
        Assert.Equal(HttpStatusCode.NotFound, resp.StatusCode);
        Assert.Contains("missing.txt", PassportConnection.GetResponseData(resp));
        // Nothing listens on a freshly released port, so the request itself fails with
        // WebException.
        conn.ServiceUrl = string.Format("http://127.0.0.1:{0}/SkyDocsService.svc", FreePort());
        Assert.Throws<WebException>(() => conn.GetDavFolders());
    }

    [Fact]
    public void AWrongPasswordFailsAuthentication()
    {
        // The login server answers a wrong password with 401, which the client reports as an
        // authentication failure.
        PassportException e = Assert.Throws<PassportException>(() => Connect("wrong").GetDavFolders());
        Assert.Equal(PassportException.Reason.Authentication, e.Why);
    }

    [Fact]
    public void ANexusWithoutPassportURLsIsAProtocolError()
    {
        SkyDriveConnection conn = Connect("s3cret, really");
        // The dav/ address answers without the PassportURLs header that the nexus sends, which
        // counts as a protocol error.
        conn.NexusUrl = _Stub.BaseUrl + "dav/";
        PassportException e = Assert.Throws<PassportException>(() => conn.GetDavFolders());
        Assert.Equal(PassportException.Reason.Protocol, e.Why);
    }
}
