// Stand-in for the publisher's update server, which can't be had here. It publishes a release folder
// as a signed manifest.json, manifest.sig and files/<sha256>, then serves the site folder over HTTP.
// Usage: mono UpdateServer.exe <release folder> <version> <site folder> <port>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

class UpdateServer {
    static void Main(string[] args) {
        string release = Path.GetFullPath(args[0]), site = Path.GetFullPath(args[2]);
        Directory.CreateDirectory(Path.Combine(site, "files"));
        var files = Directory.GetFiles(release, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(f => {
            string sha256;
            using (var h = SHA256.Create()) using (var s = File.OpenRead(f)) sha256 = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            File.Copy(f, Path.Combine(site, "files", sha256), true);
            return new { path = f.Substring(release.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'), sha256, size = new FileInfo(f).Length };
        }).ToArray();
        byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { schema = 1, version = args[1], files }));
        File.WriteAllBytes(Path.Combine(site, "manifest.json"), manifest);
        using (var rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false;
            using (var k = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("private-key.xml"))) rsa.FromXmlString(k.ReadToEnd());
            File.WriteAllBytes(Path.Combine(site, "manifest.sig"), rsa.SignData(manifest, CryptoConfig.MapNameToOID("SHA256")));
        }
        string prefix = "http://127.0.0.1:" + args[3] + "/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine("serving " + prefix);
        while (true) {
            var context = listener.GetContext();
            string file = Path.Combine(site, context.Request.Url.AbsolutePath.TrimStart('/'));
            using (var response = context.Response) {
                if (!File.Exists(file)) { response.StatusCode = 404; continue; }
                byte[] body = File.ReadAllBytes(file);
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
