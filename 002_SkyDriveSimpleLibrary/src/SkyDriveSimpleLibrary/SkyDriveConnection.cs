/*
 * Lists a user's libraries through a SOAP call to ServiceUrl and a folder's direct children
 * through a WebDAV PROPFIND. Both calls go through the inherited SendRequest, so a Passport login
 * happens on its own when the server asks for it. Replies are parsed into SkyDriveFolder and
 * SkyDriveFile objects by XPath over namespaced elements. XmlResolver is set to null so that
 * loading a reply fetches no external resources.
 */
using System;
using System.Net;
using System.Xml;

public class SkyDriveConnection : PassportConnection
{

    public string ServiceUrl { get; set; }

    public SkyDriveConnection(string userName, string password) : base(userName, password)
    {
        ServiceUrl = "http://docs.live.net/SkyDocsService.svc";
    }

    public SkyDriveFolder[] GetDavFolders()
    {
        const string envelope = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Body><GetWebAccountInfoRequest xmlns=""http://schemas.microsoft.com/clouddocuments""><BaseRequest xmlns:i=""http://www.w3.org/2001/XMLSchema-instance""><ClientAppId>Microsoft Office/14.0 (Windows NT 6.1; Microsoft Word 14.0.4536; Pro)</ClientAppId><Market>en-US</Market><SkyDocsServiceVersion>v1.0</SkyDocsServiceVersion></BaseRequest><GetReadWriteLibrariesOnly>true</GetReadWriteLibrariesOnly></GetWebAccountInfoRequest></s:Body></s:Envelope>";
        HttpWebResponse resp = SendSoapRequest(ServiceUrl, "GetWebAccountInfo", envelope);
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.LoadXml(GetResponseData(resp));
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
        nsmgr.AddNamespace("ms", "http://schemas.microsoft.com/clouddocuments");
        // One folder is made for each Library element, in document order. A Library without
        // DisplayName or DavUrl makes SelectSingleNode return null, so InnerText throws.
        XmlNodeList libNodes = xmlDoc.SelectNodes("//ms:Library", nsmgr);
        SkyDriveFolder[] res = new SkyDriveFolder[libNodes.Count];
        for (int i = 0; i < libNodes.Count; i++) {
            XmlNode libNode = libNodes[i];
            SkyDriveFolder folder = new SkyDriveFolder();
            folder.Name = libNode.SelectSingleNode("ms:DisplayName", nsmgr).InnerText;
            folder.WebDAVUrl = libNode.SelectSingleNode("ms:DavUrl", nsmgr).InnerText;
            res[i] = folder;
        }
        return res;
    }

    public SkyDriveItem[] GetDavFolderContent(SkyDriveFolder folder)
    {
        // Depth 1 asks for the folder and its direct children only, not deeper levels.
        InternalWebRequest spec = new InternalWebRequest("PROPFIND", folder.WebDAVUrl);
        spec.Headers["Depth"] = "1";
        spec.Headers["translate"] = "f";
        HttpWebResponse resp = SendRequest(spec);
        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.XmlResolver = null;
        xmlDoc.LoadXml(GetResponseData(resp));
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
        nsmgr.AddNamespace("d", "DAV:");
        XmlNodeList respNodes = xmlDoc.SelectNodes("//d:response", nsmgr);

        // Skip the first node, which represents this folder
        SkyDriveItem[] items = new SkyDriveItem[respNodes.Count - 1];
        for (int i = 1; i < respNodes.Count; i++) {
            XmlNode respNode = respNodes[i];
            string isFolder = respNode.SelectSingleNode("d:propstat/d:prop/d:isFolder", nsmgr).InnerText;
            // Only the exact value "t" marks a folder; any other value is read as a file, which
            // then needs content length and modified date.
            if (isFolder == "t") {
                SkyDriveFolder f = new SkyDriveFolder();
                f.Name = respNode.SelectSingleNode("d:propstat/d:prop/d:displayname", nsmgr).InnerText;
                f.WebDAVUrl = respNode.SelectSingleNode("d:href", nsmgr).InnerText;
                items[i - 1] = f;
            } else {
                SkyDriveFile f = new SkyDriveFile();
                f.Name = respNode.SelectSingleNode("d:propstat/d:prop/d:displayname", nsmgr).InnerText;
                f.Length = long.Parse(respNode.SelectSingleNode("d:propstat/d:prop/d:getcontentlength", nsmgr).InnerText);
                // DateTime.Parse uses the current culture.
                f.Modified = DateTime.Parse(respNode.SelectSingleNode("d:propstat/d:prop/d:getlastmodified", nsmgr).InnerText);
                f.WebDAVUrl = respNode.SelectSingleNode("d:href", nsmgr).InnerText;
                items[i - 1] = f;
            }
        }
        return items;
    }
}
