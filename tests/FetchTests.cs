/*
 * Tests Setup.Fetch against the stub UpdateServer on a free loopback port. Each test puts game
 * files and optional map snapshots under a random temp folder, serves them, and writes the server
 * address into server.txt beside the test executable. One test installs and then updates, checking
 * that unchanged files and an unchanged snapshot archive are left alone. The other serves bytes
 * that do not match the manifest. Dispose deletes server.txt and the temp folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// Setup.Fetch против заглушки сервера обновлений (stubs/UpdateServer).
public class FetchTests : IDisposable {
  readonly string cfg = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "server.txt");
  readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
  string Files { get { return Path.Combine(root, "files"); } }
  string Maps { get { return Path.Combine(root, "maps"); } }
  string Dest { get { return Path.Combine(root, "dest"); } }

  public void Dispose() { File.Delete(cfg); Directory.Delete(root, true); }

  static void Put(string dir, string rel, string text) {
    string f = Path.Combine(dir, rel);
    Directory.CreateDirectory(Path.GetDirectoryName(f));
    File.WriteAllText(f, text);
  }

  UpdateServer Serve(string snapshots) {
    // Binding to port 0 lets the OS pick a free port. The probe is stopped so that the stub's
    // HttpListener can then take that port.
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
    var server = new UpdateServer("3.2.0", Files, snapshots);
    File.WriteAllText(cfg, server.Start(port));
    return server;
  }

  void Fetch() { Setup.Fetch(Dest, s => {}, p => {}); }

  [Fact]
  public void InstallThenUpdateDownloadsOnlyWhatChanged() {
    Put(Files, "IronDomeNative.exe", "exe v1");
    Put(Files, "game/data/units.json", "{\"units\": 7}");
    Put(Maps, "tiles/5/17.png", "tile 5/17");
    using (UpdateServer server = Serve(Maps)) {
      Fetch();
      Assert.Equal("3.2.0", Setup.Version);
      Assert.Equal("exe v1", File.ReadAllText(Path.Combine(Dest, "IronDomeNative.exe")));
      string units = Path.Combine(Dest, "game", "data", "units.json");
      Assert.Equal("{\"units\": 7}", File.ReadAllText(units));
      string tile = Path.Combine(Dest, "game", "_internal", "tiles", "5", "17.png");
      Assert.Equal("tile 5/17", File.ReadAllText(tile));
      // cache.key records which snapshot archive was unpacked, so a later Fetch can tell whether
      // the archive changed.
      Assert.True(File.Exists(Path.Combine(Dest, "cache.key")));

      Put(Files, "IronDomeNative.exe", "exe v2");
      // Publish rebuilds the manifest from the folder, so the exe now has a new hash while
      // units.json keeps its old one.
      server.Publish();
      var stamp = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      // units.json is backdated: if Fetch rewrote it, the write time would change, so an unchanged
      // stamp shows the file was skipped.
      File.SetLastWriteTimeUtc(units, stamp);
      File.Delete(tile);  // снимки не менялись: архив не скачивается и не распаковывается заново
      Fetch();
      Assert.Equal("exe v2", File.ReadAllText(Path.Combine(Dest, "IronDomeNative.exe")));
      Assert.Equal(stamp, File.GetLastWriteTimeUtc(units));
      // The tile is still missing, which shows the snapshot archive was not unpacked again.
      Assert.False(File.Exists(tile));
    }
  }

  [Fact]
  public void DamagedBlobIsRetriedThenRefused() {
    Put(Files, "IronDomeNative.exe", "exe v1");
    using (Serve(null)) {
      // The manifest and blob names still carry the old hash, but the blob now serves the changed
      // bytes, so the downloaded file cannot match its declared sha256.
      Put(Files, "IronDomeNative.exe", "exe v1 с чужими байтами");  // сервер отдаёт не то, что объявил в манифесте
      var x = Assert.Throws<Exception>(() => Fetch());
      Assert.Equal("IronDomeNative.exe не скачался: файл пришёл повреждённым", x.Message);
    }
    // A refused download leaves nothing at the destination path.
    Assert.False(File.Exists(Path.Combine(Dest, "IronDomeNative.exe")));
  }
}
