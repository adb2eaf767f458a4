// Stand-in for the product's update server and its release signing, which can't be had here.
//   publish SITE SEQUENCE VERSION CLIENTDIR LAUNCHERDIR  writes a signed client and launcher release
//   sign FILE.json                                         writes FILE.sig, for a manifest edited by hand
//   serve SITE PORT                                        serves SITE's files on http://127.0.0.1:PORT/
// It signs with the stand-in key stubs/release-key.xml, which only a launcher built with
// -p:StubReleaseKey=true trusts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Xml;

namespace DalteDor
{
    internal static class UpdateServer
    {
        private static int Main(string[] args)
        {
            if (args.Length == 6 && args[0] == "publish") Publish(args[1], Int64.Parse(args[2]), args[3], args[4], args[5]);
            else if (args.Length == 2 && args[0] == "sign") File.WriteAllText(Path.ChangeExtension(args[1], ".sig"), Convert.ToBase64String(Sign(File.ReadAllBytes(args[1]))));
            else if (args.Length == 3 && args[0] == "serve") Serve(args[1], Int32.Parse(args[2]));
            else
            {
                Console.Error.WriteLine("UpdateServer.exe publish SITE SEQUENCE VERSION CLIENTDIR LAUNCHERDIR | sign FILE.json | serve SITE PORT");
                return 1;
            }
            return 0;
        }

        private static void Publish(string site, long sequence, string version, string clientDir, string launcherDir)
        {
            string release = "releases/" + sequence + "/";
            string clientRoot = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Manifest client = new Manifest { Format = 1, Version = version, Sequence = sequence, Files = new List<UpdateFile>() };
            foreach (string file in Directory.GetFiles(clientRoot, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                client.Files.Add(Store(site, file, file.Substring(clientRoot.Length).Replace(Path.DirectorySeparatorChar, '/')));
            LauncherManifest launcher = new LauncherManifest { Format = 1, Version = version, Sequence = sequence, Files = new List<LauncherFile>() };
            foreach (string name in new[] { "DalteDor.exe", "Evverio-Update.exe" })
            {
                UpdateFile stored = Store(site, Path.Combine(launcherDir, name), name);
                launcher.Files.Add(new LauncherFile { Path = stored.Path, Hash = stored.Hash, Size = stored.Size });
            }
            byte[] clientJson = Json(client);
            // The client manifest also stands at the site itself, for a launcher without release pointer.
            foreach (string folder in new[] { release, "" }) WriteSigned(Path.Combine(site, folder, "manifest.json"), clientJson);
            WriteSigned(Path.Combine(site, release, "launcher-manifest.json"), Json(launcher));
            byte[] pointer = Json(new ReleasePointer { Format = 1, Release = release, Version = version, Sequence = sequence });
            File.WriteAllBytes(Path.Combine(site, "current.json"), Json(new ReleaseEnvelope { Payload = Convert.ToBase64String(pointer), Signature = Convert.ToBase64String(Sign(pointer)) }));
            Console.WriteLine("published " + version + " as " + release + " in " + Path.GetFullPath(site));
        }

        private static UpdateFile Store(string site, string file, string path)
        {
            byte[] bytes = File.ReadAllBytes(file);
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            Directory.CreateDirectory(Path.Combine(site, "objects"));
            File.WriteAllBytes(Path.Combine(site, "objects", hash + ".bin"), bytes);
            return new UpdateFile { Path = path, Hash = hash, Size = bytes.Length };
        }

        private static byte[] Json(object value)
        {
            using (MemoryStream stream = new MemoryStream()) { new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value); return stream.ToArray(); }
        }

        private static void WriteSigned(string path, byte[] json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, json);
            File.WriteAllText(Path.ChangeExtension(path, ".sig"), Convert.ToBase64String(Sign(json)));
        }

        /// <summary>RSA PKCS#1 v1.5 with SHA-256 over the exact bytes, as SelfUpdate.Verify checks it.</summary>
        private static byte[] Sign(byte[] data)
        {
            XmlDocument key = new XmlDocument();
            using (Stream stream = typeof(UpdateServer).Assembly.GetManifestResourceStream("release-key.xml")) key.Load(stream);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key.DocumentElement.OuterXml);
                return rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
            }
        }

        private static void Serve(string site, int port)
        {
            string root = Path.GetFullPath(site).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("serving " + root + " on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (HttpListenerResponse response = context.Response)
                {
                    string path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/')));
                    if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    byte[] body = File.ReadAllBytes(path);
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }
    }
}
