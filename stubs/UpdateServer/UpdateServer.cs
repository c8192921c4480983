// Заглушка сервера обновлений игры: настоящий сервер здесь недоступен.
// Публикует папку файлов игры и папку снимков карты так, как их читает Setup.Fetch:
// manifest.json и блобы под именем из sha256, по HTTP на 127.0.0.1; на всё остальное — 404.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

public class UpdateServer : IDisposable {
  const string Channel = "/update/native/";
  readonly string version, files, snapshots;
  readonly HttpListener http = new HttpListener();
  readonly string zip = Path.GetTempFileName();   // архив снимков карты, пересобирается при каждой публикации
  Dictionary<string, string> blobs;   // имя блоба → файл на диске
  byte[] manifest;

  public UpdateServer(string version, string files, string snapshots) { this.version = version; this.files = files; this.snapshots = snapshots; Publish(); }

  static void Main(string[] args) {
    if (args.Length < 3) { Console.WriteLine("UpdateServer.exe <порт> <версия> <папка файлов игры> [папка снимков карты]"); return; }
    var server = new UpdateServer(args[1], args[2], args.Length > 3 ? args[3] : null);
    Console.WriteLine("адрес для server.txt рядом с Setup.exe: " + server.Start(int.Parse(args[0])));
    Console.WriteLine("Enter — остановить");
    Console.ReadLine();
  }

  static string Sha(string file) {
    using (var fs = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
  }

  // Манифест — по тому, что лежит в папках сейчас; снимки карты — одним архивом, ключ кэша — его sha256.
  public void Publish() {
    var found = new Dictionary<string, string>();
    var list = new List<object>();
    string root = Path.GetFullPath(files).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
      string sha = Sha(f); found[sha] = f;
      list.Add(new Dictionary<string, object> { { "path", f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/') }, { "sha256", sha }, { "blob", sha }, { "size", new FileInfo(f).Length } });
    }
    var m = new Dictionary<string, object> { { "version", version }, { "files", list } };
    if (snapshots != null) {
      File.Delete(zip);
      ZipFile.CreateFromDirectory(snapshots, zip);
      string sha = Sha(zip); found[sha] = zip;
      m["cache"] = new Dictionary<string, object> { { "key", sha }, { "sha256", sha }, { "blob", sha }, { "size", new FileInfo(zip).Length } };
    }
    blobs = found;
    manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
  }

  public string Start(int port) {
    string bas = "http://127.0.0.1:" + port;
    http.Prefixes.Add(bas + "/");
    http.Start();
    new Thread(() => { while (http.IsListening) try { Answer(http.GetContext()); } catch {} }) { IsBackground = true }.Start();
    return bas;
  }

  void Answer(HttpListenerContext c) {
    string path = c.Request.Url.AbsolutePath, file;
    string name = path.StartsWith(Channel) ? path.Substring(Channel.Length) : "";
    HttpListenerResponse to = c.Response;
    if (name == "manifest.json") { to.ContentType = "application/json; charset=utf-8"; to.OutputStream.Write(manifest, 0, manifest.Length); }
    else if (blobs.TryGetValue(name, out file)) using (var fs = File.OpenRead(file)) fs.CopyTo(to.OutputStream);
    else to.StatusCode = 404;
    to.Close();
  }

  public void Dispose() { http.Close(); }
}
