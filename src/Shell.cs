/*
 * Builds a fixed-size installer window from the static data in Setup, then runs the install when
 * its single button is clicked. Add stacks header labels from the top by moving the shared y
 * cursor down, so the changelog box is sized only after every optional label is placed. The
 * installed-version label and the WebView2 warning appear only when they apply. Install reports
 * progress through two callbacks that write to the status label and the progress bar.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

// Окно установщика: шапка игры, что нового, одна кнопка — установить или обновить.
internal class Shell : Form {
  readonly Button go = new Button();
  readonly ProgressBar bar = new ProgressBar();
  readonly Label status = new Label();
  /// <summary>
  /// This is the top edge of the next control. For example, the brand label leaves it at 60, the
  /// tagline at 88, the lead at 128 and the latest-version line at 152.
  /// </summary>
  int y = 16;

  public Shell() {
    Text = Setup.Name; ClientSize = new Size(560, 560); StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
    Add(Setup.Brand, 40, new Font(Font.FontFamily, 22, FontStyle.Bold));
    Add(Setup.Tagline, 24, new Font(Font.FontFamily, 12));
    Add(Setup.Lead, 36, Font);
    Add("Последняя версия: " + Setup.Head, 20, new Font(Font, FontStyle.Bold));
    string have = Setup.Installed;
    if (have != null) Add("Установлена версия " + have, 20, Font);
    if (!Setup.HasWebView2()) Add("Игре нужен Microsoft Edge WebView2 Runtime — на этом компьютере он не найден.", 20, Font).ForeColor = Color.Firebrick;
    // первые Fresh строк — новое; если секция одна, новое всё
    int fresh = Setup.Fresh > 0 ? Setup.Fresh : Setup.Changes.Length;
    var lines = new List<string> { "Что нового:" };
    lines.AddRange(Setup.Changes.Take(fresh).Select(c => "• " + c));
    // With Fresh 3 and six changes, three bullets go under "Что нового:", followed by a blank
    // line, "Ранее:" and the remaining three. When Fresh is 0, every change is listed as new and
    // no earlier section appears.
    if (fresh < Setup.Changes.Length) { lines.Add(""); lines.Add("Ранее:"); lines.AddRange(Setup.Changes.Skip(fresh).Select(c => "• " + c)); }
    // The height of 440 - y keeps the box's bottom at 440. With both optional labels, y is 200 and
    // the box is 240 tall; without them it is 288.
    Controls.Add(new TextBox { Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical, Lines = lines.ToArray(), Location = new Point(16, y), Size = new Size(528, 440 - y) });
    status.Location = new Point(16, 452); status.Size = new Size(528, 20);
    bar.Location = new Point(16, 478); bar.Size = new Size(528, 20);
    go.Location = new Point(404, 512); go.Size = new Size(140, 32); go.Text = have != null ? "Обновить" : "Установить";
    go.Click += delegate {
      // The button is disabled so a second click cannot start another install while this one runs.
      go.Enabled = false;
      try {
        // Any exception from Install puts its message in the status label. The button is then
        // enabled again on both success and failure, so the user can retry.
        Setup.Install(s => status.Text = s, p => bar.Value = p);
        status.Text = "Установка завершена, версия " + Setup.Version;
      } catch (Exception x) { status.Text = x.Message; }
      go.Enabled = true;
    };
    Controls.AddRange(new Control[] { status, bar, go });
  }

  /// <summary>
  /// Returns the label so the caller can restyle it, as the WebView2 warning does with its colour.
  /// </summary>
  Label Add(string text, int h, Font font) {
    var l = new Label { Text = text, Font = font, Location = new Point(16, y), Size = new Size(528, h) };
    Controls.Add(l); y += h + 4; return l;
  }
}
