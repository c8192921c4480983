/*
 * Tests changelog parsing in Setup and the Shell window. Before each test the constructor calls
 * the private static LoadChanges through reflection, so that Head, Fresh and Changes are filled.
 * Tests read the window through the Text of its top-level controls. They also change server.txt
 * and a registry key, then restore both in finally blocks.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Окна и server.txt — общие на весь процесс: тесты идут по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ShellTests {
  public ShellTests() { typeof(Setup).GetMethod("LoadChanges", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }

  /// <summary>
  /// The changelog box's Text is its lines joined together, so checking for a single change entry
  /// works on this string.
  /// </summary>
  static string Shown(Shell shell) { return string.Join("\n", shell.Controls.Cast<Control>().Select(c => c.Text)); }

  [Fact]
  public void ChangelogSplitsIntoHeadNewAndEarlier() {
    Assert.Equal("v3.1.0 · 01.08.2026", Setup.Head);
    Assert.Equal(3, Setup.Fresh);
    Assert.Equal(6, Setup.Changes.Length);
    Assert.StartsWith("Скачиваются только изменившиеся файлы", Setup.Changes[0]);
    Assert.StartsWith("Установка в папку пользователя", Setup.Changes[3]);  // «## », «---» и пустые строки не попали
  }

  [Fact]
  public void ButtonReportsDeadServerAndAllowsRetry() {
    string cfg = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "server.txt");
    // Nothing is expected to listen on loopback port 1, so the click fails and the status label
    // should read that the game server is not responding.
    File.WriteAllText(cfg, "http://127.0.0.1:1");
    try {
      using (var shell = new Shell()) {
        shell.Show();
        string text = Shown(shell);
        Assert.Contains(Setup.Brand, text);
        Assert.Contains(Setup.Head, text);
        Assert.Contains(Setup.Changes[0], text);
        Button go = shell.Controls.OfType<Button>().Single();
        go.PerformClick();
        Assert.Contains("сервер игры не отвечает", Shown(shell));
        // After the failure the button is enabled again, so the install can be retried.
        Assert.True(go.Enabled);
      }
    } finally { File.Delete(cfg); }
  }

  [Fact]
  public void InstalledVersionIsNamedAndOffersUpdate() {
    // Setup.Installed reads DisplayVersion from this per-user uninstall key, named by Setup.Key,
    // and uses it both for the label and for the Обновить caption.
    string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Setup.Key;
    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("DisplayVersion", "3.0.7");
    try {
      using (var shell = new Shell()) {
        Assert.Contains("Установлена версия 3.0.7", Shown(shell));
        Assert.Equal("Обновить", shell.Controls.OfType<Button>().Single().Text);
      }
    } finally { Registry.CurrentUser.DeleteSubKeyTree(key); }
  }
}
