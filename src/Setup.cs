/*
 * Installs the game for the current user by downloading its files from a server described by a
 * JSON manifest. Main takes the version from the assembly, loads the embedded changelog, then runs
 * the Shell window. Install stops running game processes and calls Fetch, which downloads only
 * files whose size or SHA-256 differ and unpacks the map-snapshot archive when its key changed.
 * Install then writes shortcuts and an uninstall registry entry. Slow work runs on background
 * tasks while Wait keeps the UI message loop alive, and progress goes out through the log and step
 * callbacks.
 */
using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO.Compression;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class Setup {
  public const string Name = "Seven Fronts";
  public const string Key = "IronDomeNative";
  public const string Exe = "IronDomeNative.exe";
  public const string Folder = "IronDomeNative";
  public const string Brand = "SEVEN FRONTS";
  public const string Tagline = "Война на семи фронтах";
  public const string Lead = "ПВО, тыл и наземные операции — за Израиль или за ось. Реальные траектории, реальные даты, реальные операции 2022–2026.";
  const string Server = "https://203.0.113.10";
  const string Channel = "/update/native/";
  public static string Version = "3.1.0";

  // История версий — из ресурса irondome.changelog.txt (первая секция = что нового).
  public static string[] Changes = new string[0];
  /// <summary>
  /// Stays 0 when the changelog has fewer than two version headings.
  /// </summary>
  public static int Fresh = 0;          // первые Fresh строк — новое в самой свежей версии
  /// <summary>
  /// Running byte count shared by all parallel downloads, changed only through Interlocked and read
  /// by the speed readout in Fetch; a failed attempt subtracts its own partial bytes.
  /// </summary>
  static long got;

  /// <summary>
  /// Drops blank lines and "---" separators, stores the text after the first "## " heading in Head,
  /// and at the second heading sets Fresh to the number of lines kept so far. Example: "## v2", a,
  /// b, "## v1", c gives Head "v2", Fresh 2 and Changes [a, b, c]. Without the resource, or on any
  /// exception, the defaults stay.
  /// </summary>
  static void LoadChanges() {
    try {
      var asm = Assembly.GetExecutingAssembly();
      using (var raw = asm.GetManifestResourceStream("irondome.changelog.txt")) {
        if (raw == null) return;
        using (var rd = new StreamReader(raw, Encoding.UTF8)) {
          var list = new List<string>();
          int sections = 0;
          string line;
          while ((line = rd.ReadLine()) != null) {
            line = line.Trim();
            if (line == "---" || line.Length == 0) continue;
            if (line.StartsWith("## ")) {        // заголовки версий: первый нужен в шапке, второй режет список
              sections++;
              if (sections == 1) Head = line.Substring(3).Trim();
              if (sections == 2 && Fresh == 0) Fresh = list.Count;
              continue;
            }
            list.Add(line);
          }
          Changes = list.ToArray();
        }
      }
    } catch {}
  }

  public static string Head = "";       // «v1.13.0 · 29.08.2026» — из самого верхнего заголовка changelog

  [STAThread]
  static void Main() {
    // Windows-номер выводим из AssemblyVersion, чтобы обновлять версию однострочным edit и без ручного копирования.
    Version asm = Assembly.GetExecutingAssembly().GetName().Version;
    if (asm != null) Version = asm.Major + "." + asm.Minor + "." + asm.Build + (asm.Revision > 0 ? "." + asm.Revision : "");
    LoadChanges();
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    Application.Run(new Shell());
  }

  public static string Dest { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Key); } }
  /// <summary>
  /// Returns the DisplayVersion that Install writes, or null when the uninstall key does not exist.
  /// </summary>
  public static string Installed { get {
    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key)) {
      return k == null ? null : k.GetValue("DisplayVersion") as string;
    }
  } }

  // Рантайм WebView2 ищем и для машины, и для пользователя.
  public static bool HasWebView2() {
    string[] guids = { @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                       @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" };
    foreach (string g in guids) {
      // The key only has to exist in either hive; no version inside it is checked.
      using (RegistryKey k = Registry.LocalMachine.OpenSubKey(g)) if (k != null) return true;
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(g)) if (k != null) return true;
    }
    return false;
  }

  /// <summary>
  /// Steps run in order: processes are stopped first so their files can be overwritten, and the
  /// icon is picked after Fetch because it looks at downloaded files. An exception from Fetch
  /// propagates, so no shortcuts or registry entry are written.
  /// </summary>
  public static void Install(Action<string> log, Action<int> step) {
    string dest = Dest;
    foreach (string n in new[] { "IronDome", Key, "IronDomeGame" }) {
      if (n == "IronDome") continue;
      // Errors from processes that already exited or cannot be killed are ignored; each wait is
      // capped at 3 s.
      foreach (Process p in Process.GetProcessesByName(n)) { try { p.Kill(); p.WaitForExit(3000); } catch {} }
    }
    Directory.CreateDirectory(dest);
    step(6);
    Fetch(dest, log, step);
    string exe = Path.Combine(dest, Exe);
    string icon = Path.Combine(dest, "sevenfronts.ico");
    // Falls back to the other icon file name when the first was not downloaded.
    if (!File.Exists(icon)) icon = Path.Combine(dest, "irondome.ico");
    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Name + ".lnk"), exe, icon);
    Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk"), exe, icon);
    log("ярлыки — рабочий стол и меню Пуск");
    step(95);
    long bytes = 0;
    // EstimatedSize is in kilobytes, so 52,428,800 bytes under dest is stored as 51200.
    foreach (string f in Directory.GetFiles(dest, "*", SearchOption.AllDirectories)) bytes += new FileInfo(f).Length;
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key)) {
      k.SetValue("DisplayName", Name);
      k.SetValue("DisplayVersion", Version);
      k.SetValue("Publisher", "Seven Fronts (учебная симуляция)");
      k.SetValue("DisplayIcon", icon);
      k.SetValue("InstallLocation", dest);
      k.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
      k.SetValue("NoModify", 1, RegistryValueKind.DWord);
      k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      // Quoted so a path containing spaces still runs as one command.
      k.SetValue("UninstallString", "\"" + Path.Combine(dest, "Uninstall.exe") + "\"");
    }
    step(100);
  }

  /// <summary>
  /// Blocks the caller but polls every 30 ms, calling tick and Application.DoEvents so the window
  /// keeps repainting; GetResult rethrows the task's own exception rather than an
  /// AggregateException.
  /// </summary>
  static T Wait<T>(Task<T> t, Action tick) { while (!t.IsCompleted) { if (tick != null) tick(); Application.DoEvents(); Thread.Sleep(30); } return t.GetAwaiter().GetResult(); }

  // Распаковка — в фоне, окно прогресса не замирает.
  static void Extract(ZipArchive zip, string dest, Action<string> log, Action<int> step, int from, int span) {
    // The entries are copied into a list so the count and byte total are fixed before the
    // background task starts.
    var list = new List<ZipArchiveEntry>(zip.Entries);
    long totalBytes = 0;
    foreach (ZipArchiveEntry e in list) totalBytes += e.Length;
    long doneBytes = 0; int done = 0; string cur = "";
    string root = Path.GetFullPath(dest);
    // The trailing separator makes the prefix test reject sibling folders whose names merely begin
    // with dest's name.
    if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
    var t = Task.Run(() => {
      var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      byte[] buf = new byte[1048576];
      foreach (ZipArchiveEntry e in list) {
        // Entries with an empty Name are folder entries and get a null target.
        string target = string.IsNullOrEmpty(e.Name) ? null : Path.GetFullPath(Path.Combine(dest, e.FullName.Replace('/', '\\')));
        if (target != null && target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {  // пропускаем папки-записи и пути вне dest
          string dir = Path.GetDirectoryName(target);
          if (made.Add(dir)) Directory.CreateDirectory(dir);  // ZIP не обязан идти от корня к листьям
          DateTime stamp = e.LastWriteTime.UtcDateTime;
          var fi = new FileInfo(target);
          // A file already matching by size and UTC timestamp is skipped; setting the timestamp
          // after writing lets the next run match it.
          if (!fi.Exists || fi.Length != e.Length || fi.LastWriteTimeUtc != stamp) {
            using (Stream src = e.Open()) using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
              int k; while ((k = src.Read(buf, 0, buf.Length)) > 0) dst.Write(buf, 0, k);
            }
            try { File.SetLastWriteTimeUtc(target, stamp); } catch {}  // файл уже извлечён
          }
          cur = e.FullName;
        }
        // Counters advance for skipped entries too, so the bar still reaches the end of its span.
        Interlocked.Add(ref doneBytes, e.Length); Interlocked.Increment(ref done);
      }
      return 0;
    });
    var tick = Stopwatch.StartNew(); long shown = -1000;
    Action paint = () => {
      // Repaints at most every 125 ms; shown starts at -1000 so the first call always paints.
      if (tick.ElapsedMilliseconds - shown < 125) return;
      shown = tick.ElapsedMilliseconds;
      // Half weight to bytes, half to entry count. Example: 40 of 100 MB and 30 of 60 entries
      // gives 0.5·0.4 + 0.5·0.5 = 0.45, and with from 85 and span 8 the step is 85 + 3 = 88.
      int d = done; double frac = 0.5 * Interlocked.Read(ref doneBytes) / Math.Max(1L, totalBytes) + 0.5 * d / Math.Max(1, list.Count);
      step(from + (int)(span * frac));
      string name = cur; log(name.Contains("soundtrack") ? "музыка · " + Path.GetFileName(name) : name.Contains("cache") ? "снимки карты · " + d + " из " + list.Count : name);
    };
    // Resetting shown bypasses the throttle so the last paint shows the finished counts.
    Wait(t, paint); shown = -1000; paint();   // финальная отрисовка прогресса
  }

  static string Base() {
    try {
      string cfg = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "server.txt");
      if (File.Exists(cfg)) {
        string s = File.ReadAllText(cfg).Trim().TrimEnd('/');
        if (s.StartsWith("http://") || s.StartsWith("https://")) return s;
      }
    } catch {}
    return Server;
  }

  /// <summary>
  /// Lowercase hex without dashes, the same form Fetch gives the manifest hashes.
  /// </summary>
  static string Sha(string file) {
    using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
    using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
  }

  // Соединение может оборваться — блобы проверяются
  // по sha256 из манифеста, повтор безопасен.
  static void Download(string url, string to, string sha) {
    Exception last = null;
    for (int attempt = 0; attempt < 4; attempt++) {
      // Counts only this attempt so it can be taken back out of the shared total on failure.
      long got = 0;
      string part = to + ".part";
      try {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 30000; req.ReadWriteTimeout = 30000;
        using (WebResponse resp = req.GetResponse())
        using (Stream src = resp.GetResponseStream())
        using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
          byte[] buf = new byte[65536];
          int n;
          // Data goes to the .part file, so a broken transfer never replaces the existing file.
          while ((n = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, n); got += n; Interlocked.Add(ref Setup.got, n); }
        }
        // Throwing here sends a hash mismatch through the same retry path as a network error.
        if (Sha(part) != sha) throw new Exception("файл пришёл повреждённым");
        if (File.Exists(to)) File.Delete(to);
        File.Move(part, to);
        return;
      } catch (Exception x) {
        last = x;
        Interlocked.Add(ref Setup.got, -got);
        try { File.Delete(part); } catch {}
        // Waits 1.5, 3, 4.5 and 6 s after the four attempts; when all fail, the last error's
        // message is rethrown with the file name.
        Thread.Sleep(1500 * (attempt + 1));
      }
    }
    throw new Exception(Path.GetFileName(to) + " не скачался: " + (last != null ? last.Message : "?"));
  }

  /// <summary>
  /// Below 10 MB one decimal is shown: 5,242,880 bytes gives "5.0 МБ" and 20,971,520 gives "20 МБ".
  /// </summary>
  static string Mb(long b) { double mb = b / 1048576.0; return mb.ToString(b < 10485760 ? "0.0" : "0") + " МБ"; }

  /// <summary>
  /// One manifest entry: Path is relative to dest, Blob is appended to the channel URL, and Sha and
  /// Size decide whether a download is needed.
  /// </summary>
  class Item { public string Path, Sha, Blob; public long Size; }

  public static void Fetch(string dest, Action<string> log, Action<int> step) {
    // Raises the per-host connection limit to at least 8 so six parallel downloads are not queued
    // behind it.
    ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 8);
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    string bas = Base() + Channel;
    log("связь с сервером…");
    string json;
    try {
      // The no-cache header asks intermediaries not to serve a stale manifest; any failure becomes
      // one readable message.
      json = Wait(Task.Run(() => { using (var web = new WebClient()) { web.Encoding = Encoding.UTF8; web.Headers[HttpRequestHeader.CacheControl] = "no-cache"; return web.DownloadString(bas + "manifest.json"); } }), null);
    } catch (Exception e) { throw new Exception("сервер игры не отвечает — проверьте интернет и попробуйте ещё раз (" + e.GetBaseException().Message + ")"); }
    var serializer = new JavaScriptSerializer { MaxJsonLength = 67108864 };
    var m = serializer.DeserializeObject(json) as Dictionary<string, object>;
    if (m == null || !m.ContainsKey("files")) throw new Exception("непонятный ответ сервера");
    // The manifest version replaces Version, and Install later writes it as DisplayVersion.
    if (m.ContainsKey("version")) Version = Convert.ToString(m["version"]);
    step(3);
    log("проверка файлов…");
    var list = m["files"] as System.Collections.IEnumerable;
    var items = Wait(Task.Run(() => {
      var found = new List<Item>();
      foreach (object o in list) {
        var d = o as Dictionary<string, object>; if (d == null) continue;
        var it = new Item { Path = Convert.ToString(d["path"]).Replace('/', '\\'), Sha = Convert.ToString(d["sha256"]).ToLowerInvariant(), Blob = Convert.ToString(d["blob"]), Size = Convert.ToInt64(d["size"]) };
        // Rooted paths or paths containing ".." are skipped so no entry can write outside dest.
        if (it.Path.Contains("..") || Path.IsPathRooted(it.Path)) continue;
        string target = Path.Combine(dest, it.Path);
        bool same = false;
        // Hashing happens only when the size matches; any read error counts the file as different.
        try { same = File.Exists(target) && new FileInfo(target).Length == it.Size && Setup.Sha(target) == it.Sha; } catch {}
        if (!same) found.Add(it);
      }
      return found;
    }), null);
    Item cacheNeed = null; string cacheKey = null; string cacheFile = Path.Combine(dest, "cache.key");
    var cacheInfo = m.ContainsKey("cache") ? m["cache"] as Dictionary<string, object> : null;
    if (cacheInfo != null) {
      cacheKey = Convert.ToString(cacheInfo["key"]);
      string have = null; try { if (File.Exists(cacheFile)) have = File.ReadAllText(cacheFile).Trim(); } catch {}
      // The archive is needed only when cache.key is missing or differs from the manifest key; it
      // is saved as a temporary file in dest.
      if (have != cacheKey) cacheNeed = new Item { Path = "cache.zip.tmp", Sha = Convert.ToString(cacheInfo["sha256"]).ToLowerInvariant(), Blob = Convert.ToString(cacheInfo["blob"]), Size = Convert.ToInt64(cacheInfo["size"]) };
    }
    long total = 0; foreach (Item i in items) total += i.Size; if (cacheNeed != null) total += cacheNeed.Size;
    step(5);
    if (total > 0) {
    // The shared counter restarts here; the snapshot archive is queued first so its download
    // starts early.
    got = 0; var all = new List<Item>(items); if (cacheNeed != null) all.Insert(0, cacheNeed); // архив снимков — первым
    // не больше шести загрузок одновременно
    var gate = new SemaphoreSlim(6);
    var bg = new List<Task>();
    // Every item gets its own task, and the semaphore lets at most six of them download at once.
    foreach (Item it in all) bg.Add(Task.Run(() => { gate.Wait();
      try { string target = Path.Combine(dest, it.Path); Directory.CreateDirectory(Path.GetDirectoryName(target)); Download(bas + it.Blob, target, it.Sha); } finally { gate.Release(); } }));
    Stopwatch w = Stopwatch.StartNew(); long last = -1000;
    // If any download fails, its base exception is rethrown, so Wait surfaces it and Install
    // stops.
    Task<int> watch = Task.WhenAll(bg).ContinueWith(t => { if (t.Exception != null) throw t.Exception.GetBaseException(); return 0; });
    Action poll = () => { if (w.ElapsedMilliseconds - last < 150) return; last = w.ElapsedMilliseconds;
      long now = Interlocked.Read(ref got);
      // Elapsed time is floored at 0.5 s so the first readings do not show a huge speed.
      double mbPerSec = now / 1048576.0 / Math.Max(0.5, w.Elapsed.TotalSeconds);
      // Downloads fill steps 5 to 85: 40 of 200 MB gives 5 + 16 = 21.
      step(5 + (int)(80L * now / Math.Max(1L, total))); log("загрузка · " + Mb(now) + " из " + Mb(total) + " · " + mbPerSec.ToString("0.0") + " МБ/с"); };
    Wait(watch, poll);
    }
    if (cacheNeed != null) {
      string archive = Path.Combine(dest, cacheNeed.Path);
      string state = Path.Combine(dest, "game", "_internal");
      Directory.CreateDirectory(state);
      // Snapshots unpack into game\_internal and fill steps 85 to 93.
      using (ZipArchive bag = ZipFile.OpenRead(archive)) Extract(bag, state, log, step, 85, 8);
      try { File.Delete(archive); } catch {}
      // The key is written only after extraction succeeds, so an interrupted run fetches the
      // archive again.
      File.WriteAllText(cacheFile, cacheKey);
    }
    step(93);
  }

  /// <summary>
  /// Uses the WScript.Shell COM object through late binding; ",0" selects the first icon in the
  /// file.
  /// </summary>
  static void Shortcut(string link, string target, string icon) {
    Type t = Type.GetTypeFromProgID("WScript.Shell");
    dynamic shell = Activator.CreateInstance(t);
    dynamic s = shell.CreateShortcut(link);
    s.TargetPath = target; s.WorkingDirectory = Path.GetDirectoryName(target); s.IconLocation = icon + ",0"; s.Description = "Seven Fronts — командный центр ПВО";
    s.Save();
  }
}
