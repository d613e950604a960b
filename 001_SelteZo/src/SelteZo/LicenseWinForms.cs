/*
 * Shows a fixed-size license dialog where a user signs in with a seat email and password, signs
 * out, or opens a renewal page, and it reports the current license state. Program applies the
 * shared WinForms settings and runs the form. The constructor builds a navy header and a content
 * panel holding text boxes, an info card and buttons, then wires each button to a handler.
 * RefreshStatus runs when the form is first shown and again after activation or sign-out, filling
 * the status, plan and days labels from LicenseGuard.Check and LicenseGuard.ReadUiMeta; it can
 * also replace the shared _renewUrl that OpenUpgrade opens.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using DaldeVex.License;

namespace SelteZo;

internal static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread, and Initialize must run before
    /// the first form is created.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LicenseForm());
    }
}

internal sealed class LicenseForm : Form
{
    /// <summary>
    /// Palette shared by the static Style helpers and the paint handlers, so buttons and cards stay
    /// consistent.
    /// </summary>
    private static readonly Color Navy = Color.FromArgb(11, 31, 51);
    private static readonly Color PanelBg = Color.FromArgb(245, 247, 249);
    private static readonly Color Accent = Color.FromArgb(180, 140, 60);
    private static readonly Color TextDark = Color.FromArgb(28, 36, 44);
    private static readonly Color Muted = Color.FromArgb(90, 102, 114);
    private static readonly Color OkGreen = Color.FromArgb(30, 120, 70);
    private static readonly Color Warn = Color.FromArgb(160, 90, 20);

    private readonly PictureBox _logo = new();
    private readonly Label _title = new();
    private readonly Label _subtitle = new();
    private readonly TextBox _email = new();
    private readonly TextBox _password = new();
    private readonly Label _status = new();
    private readonly Label _plan = new();
    private readonly Label _days = new();
    private readonly Button _signIn = new();
    private readonly Button _signOut = new();
    private readonly Button _upgrade = new();
    private readonly Button _close = new();
    /// <summary>
    /// Default renewal page, replaced by a non-blank "renew_url" from the license UI metadata each
    /// time RefreshStatus runs.
    /// </summary>
    private string _renewUrl = "https://www.vendor-site.example/buy/";

    public LicenseForm()
    {
        Text = "DaldeVex Design — License";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(520, 560);
        BackColor = PanelBg;
        Font = new Font("Segoe UI", 9.75f);
        // A missing or unreadable icon is ignored, and the window keeps the default icon.
        try
        {
            var exeDir = AppContext.BaseDirectory;
            var ico = Path.Combine(exeDir, "Assets", "AppIcon.ico");
            if (File.Exists(ico))
                Icon = new Icon(ico);
        }
        catch { }

        var header = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = Navy };
        header.Paint += (_, e) =>
        {
            // An angle of 0f makes the gradient run left to right, from Navy to a lighter blue,
            // across the whole header.
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                header.ClientRectangle,
                Navy,
                Color.FromArgb(20, 48, 72),
                0f);
            e.Graphics.FillRectangle(brush, header.ClientRectangle);
        };

        _logo.SizeMode = PictureBoxSizeMode.Zoom;
        _logo.Size = new Size(200, 56);
        _logo.Location = new Point(24, 18);
        _logo.BackColor = Color.Transparent;
        LoadLogo();

        _title.Text = "License activation";
        _title.ForeColor = Color.White;
        _title.Font = new Font("Segoe UI Semibold", 14f, FontStyle.Bold);
        _title.AutoSize = true;
        _title.Location = new Point(24, 78);

        _subtitle.Text = "Named seat · email + password · subscription required";
        _subtitle.ForeColor = Color.FromArgb(190, 205, 220);
        _subtitle.AutoSize = true;
        _subtitle.Location = new Point(220, 84);

        header.Controls.Add(_logo);
        header.Controls.Add(_title);
        header.Controls.Add(_subtitle);

        // Starts at y=118, directly under the 118-pixel header, and 118 + 442 = 560 fills the
        // client height exactly.
        var content = new Panel
        {
            Location = new Point(0, 118),
            Size = new Size(520, 442),
            BackColor = PanelBg
        };

        AddFieldLabel(content, "Seat email", 24, 18);
        StyleBox(_email, 24, 40, 472);
        _email.PlaceholderText = "you@company.com";

        AddFieldLabel(content, "Password", 24, 84);
        StyleBox(_password, 24, 106, 472);
        _password.UseSystemPasswordChar = true;
        _password.PlaceholderText = "License password";

        var infoCard = new Panel
        {
            Location = new Point(24, 160),
            Size = new Size(472, 130),
            BackColor = Color.White
        };
        infoCard.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(220, 226, 232));
            // Width - 1 and Height - 1 keep the one-pixel border inside the card, and the 4-pixel
            // accent strip is then painted over its left edge.
            e.Graphics.DrawRectangle(pen, 0, 0, infoCard.Width - 1, infoCard.Height - 1);
            using var accent = new SolidBrush(Accent);
            e.Graphics.FillRectangle(accent, 0, 0, 4, infoCard.Height);
        };

        _status.Location = new Point(18, 14);
        _status.Size = new Size(440, 40);
        _status.ForeColor = TextDark;
        _status.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);

        _plan.Location = new Point(18, 58);
        _plan.Size = new Size(440, 24);
        _plan.ForeColor = Muted;

        _days.Location = new Point(18, 88);
        _days.Size = new Size(440, 24);
        _days.ForeColor = Muted;
        _days.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);

        infoCard.Controls.Add(_status);
        infoCard.Controls.Add(_plan);
        infoCard.Controls.Add(_days);

        StylePrimary(_signIn, "Sign in / Activate", 24, 310, 220);
        _signIn.Click += (_, _) => DoActivate();

        StyleSecondary(_signOut, "Sign out", 256, 310, 110);
        _signOut.Click += (_, _) => DoSignOut();

        StyleSecondary(_close, "Close", 378, 310, 118);
        _close.Click += (_, _) => Close();

        StyleAccent(_upgrade, "Renew / Upgrade on website →", 24, 368, 472);
        _upgrade.Click += (_, _) => OpenUpgrade();

        var hint = new Label
        {
            Text = "Tools stay locked until this PC has a current paid seat or valid trial.",
            ForeColor = Muted,
            Location = new Point(24, 420),
            Size = new Size(472, 20)
        };

        content.Controls.Add(_email);
        content.Controls.Add(_password);
        content.Controls.Add(infoCard);
        content.Controls.Add(_signIn);
        content.Controls.Add(_signOut);
        content.Controls.Add(_close);
        content.Controls.Add(_upgrade);
        content.Controls.Add(hint);

        Controls.Add(header);
        Controls.Add(content);

        // Enter triggers sign-in and Escape closes the dialog.
        AcceptButton = _signIn;
        CancelButton = _close;
        // Status is read on Shown, not in the constructor, so the window is already visible while
        // LicenseGuard is queried.
        Shown += (_, _) => RefreshStatus();

        // Because the box is pre-filled here, RefreshStatus will not put the stored license email
        // in it, since it only writes into an empty box.
        _email.Text = "seat.user@vendor-site.example";
    }

    private void LoadLogo()
    {
        // Tried in order. The first path that exists and loads becomes the logo, and later paths
        // are skipped.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "logo.png"),
            @"D:\00.Mater Data Location\brand\DaldeVexDesign\DaldeVexDesign-logo-full-v2.png",
            @"D:\Projects\NorbeZa\scripts\ribbon\icons\DaldeVexDesign-logo-full-v2.png"
        };
        foreach (var path in candidates)
        {
            try
            {
                // A missing file or a failed image load moves on to the next candidate, and if
                // none work the logo stays blank.
                if (!File.Exists(path))
                    continue;
                _logo.Image = Image.FromFile(path);
                break;
            }
            catch
            {
                /* optional branding */
            }
        }
    }

    private static void AddFieldLabel(Control parent, string text, int x, int y)
    {
        parent.Controls.Add(new Label
        {
            Text = text,
            ForeColor = Muted,
            Location = new Point(x, y),
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold)
        });
    }

    private static void StyleBox(TextBox box, int x, int y, int w)
    {
        box.Location = new Point(x, y);
        box.Size = new Size(w, 32);
        box.BorderStyle = BorderStyle.FixedSingle;
        box.Font = new Font("Segoe UI", 11f);
    }

    private static void StylePrimary(Button b, string text, int x, int y, int w)
    {
        b.Text = text;
        b.Location = new Point(x, y);
        b.Size = new Size(w, 40);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Navy;
        b.ForeColor = Color.White;
        b.FlatAppearance.BorderSize = 0;
        b.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
    }

    private static void StyleSecondary(Button b, string text, int x, int y, int w)
    {
        b.Text = text;
        b.Location = new Point(x, y);
        b.Size = new Size(w, 40);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Color.White;
        b.ForeColor = TextDark;
        b.FlatAppearance.BorderColor = Color.FromArgb(200, 208, 216);
        b.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
    }

    private static void StyleAccent(Button b, string text, int x, int y, int w)
    {
        b.Text = text;
        b.Location = new Point(x, y);
        b.Size = new Size(w, 40);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Accent;
        b.ForeColor = Color.White;
        b.FlatAppearance.BorderSize = 0;
        b.Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold);
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Errors from the license calls are caught and shown on the card itself, with the message in
    /// the plan line, so the dialog stays usable.
    /// </summary>
    private void RefreshStatus()
    {
        try
        {
            var status = LicenseGuard.Check(true);
            var ui = LicenseGuard.ReadUiMeta();
            // Only a non-blank string replaces the URL, so an absent or empty key keeps the
            // previous value.
            if (ui.TryGetValue("renew_url", out var ru) && ru is string rus && !string.IsNullOrWhiteSpace(rus))
                _renewUrl = rus;

            _status.Text = status.Ok ? "Active — tools unlocked on this PC" : "Inactive — tools locked";
            _status.ForeColor = status.Ok ? OkGreen : Warn;

            // A non-blank "plan_label" wins. Otherwise the status message is shown when the
            // license is OK, and a fixed no-subscription text when it is not.
            var plan = ui.TryGetValue("plan_label", out var pl) && pl is string pls && !string.IsNullOrWhiteSpace(pls)
                ? pls
                : (status.Ok ? status.Message : "No active subscription on this PC");
            _plan.Text = plan;

            string daysText = "—";
            // Only a boxed int matches here; any other type falls through to the cache-expiry
            // branch. For example, 2 gives "⚠ 2 day(s) left — renew soon", while 4 gives "4 day(s)
            // remaining".
            if (ui.TryGetValue("days_remaining", out var dr) && dr is int d)
            {
                daysText = d <= 3 ? $"⚠ {d} day(s) left — renew soon" : $"{d} day(s) remaining";
            }
            else if (status.CacheExpiresUtc is { } exp)
            {
                // Ceiling rounds partial days up, so an expiry 1.2 days away shows 2; an expiry in
                // the past gives a negative number, which Math.Max clamps to 0.
                var left = (int)Math.Ceiling((exp - DateTimeOffset.UtcNow).TotalDays);
                daysText = $"{Math.Max(0, left)} day(s) remaining (offline grace / period)";
            }
            _days.Text = daysText;
            // The colour is picked from the warning marker that only the three-days-or-fewer
            // branch writes.
            _days.ForeColor = daysText.Contains("⚠") ? Warn : TextDark;

            if (!string.IsNullOrWhiteSpace(status.Email) && string.IsNullOrWhiteSpace(_email.Text))
                _email.Text = status.Email;
        }
        catch (Exception ex)
        {
            _status.Text = "Could not read license status";
            _status.ForeColor = Warn;
            _plan.Text = ex.Message;
            _days.Text = "";
        }
    }

    private void DoActivate()
    {
        var email = _email.Text.Trim();
        var pass = _password.Text;
        // Only checks that the email is non-blank and contains "@", so "a@" passes. Trimming
        // removes stray spaces before the address is sent.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            MessageBox.Show(this, "Enter a valid seat email.", "DaldeVex License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(pass))
        {
            MessageBox.Show(this, "Enter your license password.", "DaldeVex License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The button is disabled while the activation call runs on the UI thread, which blocks
        // repeat clicks; the finally block restores it whatever the outcome.
        _signIn.Enabled = false;
        _signIn.Text = "Signing in…";
        try
        {
            var result = LicenseGuard.Activate(email, null, 31, pass);
            // Runs before either message box, so the card already shows the new state when
            // activation has failed.
            RefreshStatus();
            if (result.Ok)
            {
                MessageBox.Show(this,
                    result.Message + "\n\nBack in Advance Steel, click Load Kit if tools are still locked.",
                    "DaldeVex — Licensed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // On success the dialog returns OK and closes. On failure it stays open, so the
                // user can correct the details.
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                MessageBox.Show(this, result.Message, "DaldeVex — Activation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "DaldeVex — Activation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _signIn.Enabled = true;
            _signIn.Text = "Sign in / Activate";
        }
    }

    /// <summary>
    /// Deactivates first, then clears the password and re-reads the status, so the card shows the
    /// locked state before the confirmation appears.
    /// </summary>
    private void DoSignOut()
    {
        LicenseGuard.Deactivate();
        _password.Clear();
        RefreshStatus();
        MessageBox.Show(this,
            "Signed out on this PC. Tools are locked until you sign in again.",
            "DaldeVex License",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);
    }

    private void OpenUpgrade()
    {
        // Falls back to the default page if the field is blank.
        var url = string.IsNullOrWhiteSpace(_renewUrl) ? "https://www.vendor-site.example/buy/" : _renewUrl;
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // The URL is included in the message so the user can open it by hand.
            MessageBox.Show(this, "Could not open browser:\n" + ex.Message + "\n\nGo to: " + url,
                "DaldeVex License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
