/*
 * Sends HTTP requests that share one cookie container and, when a reply carries a WWW-Authenticate
 * header with a space in it, runs a Passport1.4 login before resending the request. The public
 * SendRequest overloads and SendSoapRequest only build an InternalWebRequest spec. The protected
 * SendRequest turns that spec into an HttpWebRequest through CreateRequest, checks the reply, and
 * if needed calls GetPassportLoginUrl and then GetPassportToken. It then sends the same spec again
 * with the token. _Uri and _PassportParams are written during this flow and read by
 * GetPassportToken, so the steps must run in this order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

public class PassportConnection
{

    /// <summary>
    /// Set at the start of every protected SendRequest call and sent as OrgUrl by GetPassportToken,
    /// so the login step always names the request that triggered it.
    /// </summary>
    System.Uri _Uri;
    CookieContainer _Cookies;
    string _UserName;
    string _Password;
    /// <summary>
    /// Holds the challenge text after the first space of WWW-Authenticate, appended unchanged to
    /// the sign-in header; null until CheckPassportAuthentication finds a challenge.
    /// </summary>
    string _PassportParams;
    string _PassportLocation;

    public string UserAgent { get; set; }
    public string NexusUrl { get; set; }
    public PassportConnection(string userName, string password)
    {
        _UserName = userName;
        _Password = password;
        _Cookies = new CookieContainer();
        _PassportParams = null;
        _PassportLocation = null;
        UserAgent = "Microsoft-WebDAV-MiniRedir/6.1.7600";
        NexusUrl = "https://nexus.passport.com/rdr/pprdr.asp";
    }

    public HttpWebResponse SendRequest(string url)
    {
        return SendRequest(new InternalWebRequest("GET", url));
    }

    public HttpWebResponse SendRequest(string url, string verb)
    {
        return SendRequest(new InternalWebRequest(verb, url));
    }

    public HttpWebResponse SendSoapRequest(string url, string soapAction, string soapEnvelope)
    {
        InternalWebRequest spec = new InternalWebRequest("POST", url);
        spec.ContentType = "text/xml; charset=utf-8";
        spec.Data = soapEnvelope;
        spec.Headers["SOAPAction"] = soapAction;
        return SendRequest(spec);
    }

    /// <summary>
    /// The reader detects the encoding from a byte order mark and otherwise uses UTF-8; closing it
    /// also closes the response stream, so call this at most once per response.
    /// </summary>
    public static string GetResponseData(HttpWebResponse resp)
    {
        StreamReader sr = new StreamReader(resp.GetResponseStream(), true);
        string data = sr.ReadToEnd();
        sr.Close();
        return data;
    }

    protected class InternalWebRequest
    {
        public string Url;
        public string Verb;
        public string Data;
        public string ContentType;
        public NameValueCollection Headers;
        public InternalWebRequest(string verb, string url)
        {
            Url = url;
            Verb = verb;
            Data = null;
            ContentType = null;
            Headers = new NameValueCollection();
        }
    }


    /// <summary>
    /// Redirects are turned off so the caller sees each status and its headers. Because the body is
    /// written here, a spec must be turned into a new request for every send.
    /// </summary>
    protected HttpWebRequest CreateRequest(InternalWebRequest spec)
    {
        HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(spec.Url);
        req.Method = spec.Verb;
        req.AllowAutoRedirect = false;
        req.PreAuthenticate = false;
        // All requests share this container, so cookies set by the nexus and login replies go out
        // with later requests.
        req.CookieContainer = _Cookies;
        req.KeepAlive = true;
        req.UserAgent = UserAgent;
        req.Headers.Add("translate", "f");
        foreach (string header in spec.Headers) {
            req.Headers.Add(header, spec.Headers[header]);
        }
        if (spec.ContentType != null) req.ContentType = spec.ContentType;
        if (spec.Data != null) {
            StreamWriter sw = new StreamWriter(req.GetRequestStream(), Encoding.UTF8);
            sw.Write(spec.Data);
            sw.Close();
        }
        return req;
    }

    protected HttpWebResponse SendRequest(InternalWebRequest reqSpec)
    {
        _Uri = new System.Uri(reqSpec.Url);

        try {
            HttpWebRequest req = CreateRequest(reqSpec);
            // Send the request, which usually results in an http 401 and asking us to authenticate
            HttpWebResponse resp;
            try {
                // A WebException that carries a response, such as a 401, is turned into a normal
                // response so its headers can be checked. With no response, as in a network
                // failure, it is rethrown.
                resp = SendRequest(req);
            } catch (WebException e) {
                if (e.Response == null) throw;
                resp = (HttpWebResponse)e.Response;
            }
            if (CheckPassportAuthentication(resp)) {
                resp.Close();
                // Ask the passport nexus for the login url
                string loginUrl = GetPassportLoginUrl();
                
                // Log in with user name and password and get back a token
                string token = GetPassportToken(loginUrl);
                // The first request object has already been sent and its body written, so the
                // retry builds a new one from the same spec.
                req = CreateRequest(reqSpec);
                req.Headers.Add("Authorization", string.Format("Passport1.4 from-PP={0}", token));
                resp = SendRequest(req);
            }
            return resp;
        } catch (WebException e) {
            Trace.WriteLine(string.Format("WebException: {0}", e.Message));
            if (e.Response == null) throw;
            return (HttpWebResponse)e.Response;
        }
    }

    HttpWebResponse SendRequest(HttpWebRequest req)
    {
        return (HttpWebResponse)req.GetResponse();
    }

    // returns whether passport authentication should be done
    bool CheckPassportAuthentication(HttpWebResponse resp)
    {
        string wwwAuthenticate = resp.Headers["WWW-Authenticate"];
        if (wwwAuthenticate == null) return false;
        // Example: "Passport1.4 a=1,b=2" gives params "a=1,b=2". Any scheme with a space counts as
        // a Passport challenge.
        int i = wwwAuthenticate.IndexOf(' ');
        if (i < 0) return false;
        _PassportParams = wwwAuthenticate.Substring(i + 1);
        _PassportLocation = resp.Headers["Location"];
        return true;
    }

    string GetPassportLoginUrl()
    {
        HttpWebResponse resp = SendRequest(CreateRequest(new InternalWebRequest("GET", NexusUrl)));
        // The header PassportURLs holds the login url in its DALogin parameter

        string passportURLs = resp.Headers["PassportURLs"];
        resp.Close();
        if (string.IsNullOrEmpty(passportURLs)) throw new PassportException(PassportException.Reason.Protocol, "Expected header PassportURLs in GetPassportLoginUrl");
        Dictionary<string, string> v = ParseHeaderParams(passportURLs);
        string loginUrl;
        v.TryGetValue("DALogin", out loginUrl);
        if (string.IsNullOrEmpty(loginUrl)) throw new PassportException(PassportException.Reason.Protocol, "Expected parameter DALogin in header PassportURLs in GetPassportLoginUrl");
        if (!loginUrl.StartsWith("http")) loginUrl = "https://" + loginUrl;
        return loginUrl;
    }

    string GetPassportToken(string loginUrl)
    {
        // The reply's header Authentication-Info must have da-status 'success'
        // and carries the token in its from-PP parameter.
        string auth = string.Format("Passport1.4 sign-in={0},pwd={1},OrgVerb=OPTIONS,OrgUrl={2},{3}",
            HttpUtility.UrlEncode(_UserName), HttpUtility.UrlEncode(_Password),
            _Uri.ToString(), _PassportParams);
        
        InternalWebRequest reqSpec = new InternalWebRequest("GET", loginUrl);
        reqSpec.Headers["Authorization"] = auth;
        HttpWebResponse resp;
        try {
            resp = SendRequest(CreateRequest(reqSpec));
        } catch (WebException e) {
            resp = (HttpWebResponse)e.Response;
            // A 401 from the login URL means the credentials were rejected. Any other failure is
            // rethrown as the WebException.
            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized) throw new PassportException(PassportException.Reason.Authentication, "Authentication did not succeed in GetPassportToken. Wrong user name or password.");
            throw;
        }

        string authInfo = resp.Headers["Authentication-Info"];
        resp.Close();
        if (string.IsNullOrEmpty(authInfo)) throw new PassportException(PassportException.Reason.Protocol, "Expected header Authentication-Info in GetPassportToken");
        
        // We don't care about the prefix Passport1.4:
        Dictionary<string, string> v = ParseHeaderParams(StringHelpers.After(authInfo, ' '));
        string da_status;
        v.TryGetValue("da-status", out da_status);
        if (string.IsNullOrEmpty(da_status)) throw new PassportException(PassportException.Reason.Protocol, "Expected parameter da-status in header Authentication-Info in GetPassportToken");
        // Any da-status other than exactly "success" is reported as a failed login and includes
        // the server's value.
        if (da_status != "success") throw new PassportException(PassportException.Reason.Authentication, "Authentication did not succeed in GetPassportToken: " + da_status);
        string fromPP;
        v.TryGetValue("from-PP", out fromPP);
        if (string.IsNullOrEmpty(fromPP)) throw new PassportException(PassportException.Reason.Protocol, "Expected parameter from-PP in header Authentication-Info in GetPassportToken");
        return fromPP;
    }

    static private Dictionary<string, string> ParseHeaderParams(string header)
    {
        Dictionary<string, string> v = new Dictionary<string, string>();
        // Each part is split at its first '=', then trimmed and URL-decoded. For example, "k=a=b,
        // x=%3D" gives k→"a=b" and x→"=". A later duplicate key overwrites an earlier one.
        foreach (string part in header.Split(',')) {
            int i = part.IndexOf('=');
            if (i >= 0) {
                // Parts without '=' are skipped.
                v[HttpUtility.UrlDecode(part.Substring(0, i).Trim())] = HttpUtility.UrlDecode(part.Substring(i + 1).Trim());
            }
        }
        return v;
    }
}
