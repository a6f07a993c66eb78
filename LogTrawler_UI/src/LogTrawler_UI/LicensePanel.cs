/*
 * Builds the scrollable License page: a bold status line, a trial box, a key-activation box that
 * also imports license files, an optional buy button, a shared result message and an About box,
 * all stacked in one column. Each action checks its input, disables the controls through SetBusy
 * while it awaits AppLicense, and then calls SetBusy(false) and RefreshState. It then writes the
 * outcome into the shared message label, and raises LicenseChanged only on success. Progress text
 * from the licensing calls goes to that same label while the call runs.
 */
namespace LogTrawler_UI;

using System.Diagnostics;
using LogTrawler.Licensing;

using SGU.Tools;

/// <summary>The License page: shows the current status and lets the user start a trial, activate a purchased key or import a license file.</summary>
internal sealed class LicensePanel : UserControl
{
    private const string BuyUrl = "https://www.product-vendor.example/logtrawler";

    /// <summary>
    /// Static, so a subscriber hears about a license change made from any LicensePanel instance; it
    /// is raised only after a successful activation, import or trial start.
    /// </summary>
    public static event Action? LicenseChanged;

    /// <summary>
    /// A MaximumSize height of 0 leaves the AutoSize label free to grow downward, so long status
    /// text wraps at 520 pixels instead of widening the page.
    /// </summary>
    private readonly Label _status = new()
    {
        AutoSize = true,
        Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold),
        MaximumSize = new Size(520, 0),
    };

    /// <summary>
    /// Shared by every action for both progress and result text; Show sets its text and its green
    /// or red colour together.
    /// </summary>
    private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(0, 8, 0, 0) };
    private readonly TextBox _trialEmail = new() { Width = 300 };
    private readonly TextBox _key = new() { Width = 300 };
    private readonly TextBox _email = new() { Width = 300 };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly Button _import = new() { Text = "Import license file...", AutoSize = true };
    private readonly Button _trial = new() { Text = "Start free 7-day trial", AutoSize = true };
    private readonly Button _buy = new() { Text = "Buy a license...", AutoSize = true };

    public LicensePanel()
    {
        AutoScroll = true;
        Padding = new Padding(12);

        const string noteText = "Your email is required to start a trial. We'll also use it to send you news and offers about LogTrawler - you can unsubscribe at any time.";
        var trialNote = Note(noteText, new Padding(0, 2, 0, 6));
        var trialGroup = Group(
            "Try it free for 7 days",
            Row("Your email", _trialEmail),
            trialNote,
            _trial);

        const string activateNote = "A license covers the computer that runs the LogTrawler service. It is bound to the first computer that activates it.";
        const string importNote = "No internet on this computer? Download a license file from your account on the SOLMEVIO website, then import it here.";
        var activateNoteLabel = Note(activateNote, new Padding(0, 6, 0, 2));
        var importNoteLabel = Note(importNote, new Padding(0, 6, 0, 2));
        var activateGroup = Group(
            "Have a license key?",
            Row("License key", _key),
            Row("Email used to purchase", _email),
            _activate,
            activateNoteLabel,
            importNoteLabel,
            _import);

        // A TopDown flow with WrapContents off keeps every section in a single column.
        // GrowAndShrink lets this top-docked column size itself to its content, so the panel's
        // AutoScroll can scroll it when the page is taller than the window.
        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };

        column.Controls.AddRange([
            _status,
            trialGroup,
            activateGroup,
        ]);
        // The buy button joins the column only when BuyUrl is non-empty; its click handler is
        // attached below either way.
        if (BuyUrl.Length > 0)
        {
            column.Controls.Add(_buy);
        }

        column.Controls.Add(_message);
        column.Controls.Add(BuildAbout());
        // These margins space the trial box from the status line and the buy button from the box
        // above it; the flow layout applies them when it lays the column out.
        trialGroup.Margin = new Padding(0, 10, 0, 6);
        _buy.Margin = new Padding(0, 6, 0, 0);
        Controls.Add(column);

        // Each handler awaits its action on the UI thread, so the code after each await inside the
        // action methods runs back on that thread and can update controls directly.
        _activate.Click += async (_, _) => await ActivateAsync();
        _trial.Click += async (_, _) => await StartTrialAsync();
        _import.Click += async (_, _) => await ImportAsync();
        _buy.Click += (_, _) => OpenUrl(BuyUrl);

        // Runs once at construction so the status line and the trial controls' enabled state are
        // right before the user clicks anything.
        RefreshState();
    }

    /// <summary>The About box: links to the privacy policy and support, and what the program sends off this computer.</summary>
    private static GroupBox BuildAbout()
    {
        var privacy = new LinkLabel { Text = "Privacy policy", AutoSize = true, Margin = new Padding(0, 2, 16, 2) };
        var support = new LinkLabel { Text = "Support", AutoSize = true, Margin = new Padding(0, 2, 0, 2) };
        privacy.LinkClicked += (_, _) => OpenUrl("https://www.product-vendor.example/privacy");
        support.LinkClicked += (_, _) => OpenUrl("https://support.product-vendor.example");

        var links = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        links.Controls.AddRange([privacy, support]);

        const string dataNote = "What LogTrawler sends off this computer: (1) to the SOLMEVIO licensing server, when you start a trial, activate a key, or about every 12 hours to confirm the license is still valid: the license key, your email address (trial and activation), a hashed machine id, the product name and version. (2) If \"Send unexpected errors to SOLMEVIO for support\" is ticked in Settings (it is by default), program error messages (never the logs LogTrawler collects) go to SOLMEVIO's support log service, tagged with the product, version and computer name. Nothing else leaves this computer: the logs you collect stay in the Store folder on this computer. You can untick (2) in Settings at any time.";
        var dataNoteLabel = Note(dataNote, new Padding(0, 2, 0, 6));

        var box = Group("About and privacy", links, dataNoteLabel);
        box.Margin = new Padding(0, 10, 0, 0);
        return box;
    }

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it in the default handler. Any
    /// failure is reported in a warning box instead of escaping from the click handler that called
    /// it.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "LogTrawler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>A note; its margin belongs to whoever places it.</summary>
    private static Label Note(string text, Padding margin) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(450, 0),
        ForeColor = SystemColors.GrayText,
        Margin = margin,
    };

    /// <summary>A titled box whose children are stacked top to bottom.</summary>
    private static GroupBox Group(string title, params Control[] children)
    {
        // TopDown with WrapContents off keeps every child in one column; the column sits below the
        // caption undocked, since a docked one stops the AutoSize group from sizing to it.
        var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Location = new Point(10, 20) };
        // Children are stacked in the order they are passed, so the argument order of each Group
        // call is the on-screen order.
        body.Controls.AddRange(children);
        var box = new GroupBox
        {
            Text = title,
            AutoSize = true,
            Width = 500,
            Padding = new Padding(10),
        };
        box.Controls.Add(body);

        return box;
    }

    /// <summary>A caption beside a one-line box.</summary>
    private static FlowLayoutPanel Row(string caption, TextBox box)
    {
        // WrapContents off keeps the caption and its box on one line, and the 150-pixel minimum
        // width on every caption lines the text boxes up across rows.
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 3, 0, 3),
        };
        row.Controls.Add(new Label { Text = caption, AutoSize = true, MinimumSize = new Size(150, 24), TextAlign = ContentAlignment.MiddleLeft });
        row.Controls.Add(box);

        return row;
    }

    /// <summary>Track the current license state in the UI.</summary>
    public void RefreshState()
    {
        // Initialize runs before each status read, so the labels reflect whatever state AppLicense
        // sets up at that moment.
        AppLicense.Initialize();
        _status.Text = AppLicense.StatusText();
        // Green means the program may run under the current license; any other state is shown in
        // red.
        _status.ForeColor = AppLicense.IsAllowedToRun ? Color.DarkGreen : Color.DarkRed;

        // A trial can only start on a computer that has never activated a paid license.
        var canTrial = AppLicense.Status == LicenseStatus.Missing;
        _trial.Enabled = canTrial;
        _trialEmail.Enabled = canTrial;
    }

    private void SetBusy(bool busy)
    {
        _activate.Enabled = !busy;
        _import.Enabled = !busy;
        // The trial controls re-check the license status instead of simply following busy. Because
        // of this, ending a busy period never re-enables the trial on a computer whose status is
        // no longer Missing.
        var canTrial = !busy && AppLicense.Status == LicenseStatus.Missing;
        _trial.Enabled = canTrial;
        _trialEmail.Enabled = canTrial;
        _buy.Enabled = !busy;
        // The wait cursor covers the whole panel for as long as a licensing call is in flight.
        UseWaitCursor = busy;
    }

    private void Show(string text, bool ok)
    {
        _message.Text = text;
        _message.ForeColor = ok ? Color.DarkGreen : Color.DarkRed;
    }

    private async Task ActivateAsync()
    {
        // Both fields are trimmed and required before any server call. For example, a key with
        // trailing spaces and an empty email stops here with a red message.
        var key = _key.Text.Trim();
        var email = _email.Text.Trim();
        if (key.Length == 0 || email.Length == 0)
        {
            Show("Enter both the license key and the email address you purchased with.", false);
            return;
        }

        SetBusy(true);
        Show("Contacting the licensing server...", true);
        // The callback shows the server's progress text in green while the call runs. The tuple
        // returns success and, on failure, the message to display.
        var (ok, message) = await AppLicense.ActivateAsync(key, email, t => Show(t, true));
        SetBusy(false);

        RefreshState();
        // On success a fixed thank-you replaces any server text; on failure the returned message
        // is shown in red.
        Show(ok ? "License activated. Thank you!" : message, ok);
        if (ok)
        {
            LicenseChanged?.Invoke();
        }
    }

    /// <summary>Import a license file downloaded from the account on the SOLMEVIO website.</summary>
    private async Task ImportAsync()
    {
        // The using declaration disposes the dialog when the method ends, which is after the
        // awaited import has finished.
        using var dialog = new OpenFileDialog
        {
            Title = "Import license file",
            Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*",
        };

        // FindForm supplies the owning form so the file picker is modal to it. Cancelling returns
        // before SetBusy, so no control is disabled.
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }

        SetBusy(true);
        // Unlike activation and the trial, the import passes no progress callback, so the message
        // label keeps its previous text until the result arrives.
        var (ok, message) = await AppLicense.ImportLicenseFileAsync(dialog.FileName);
        SetBusy(false);

        RefreshState();
        Show(ok ? "License imported. Thank you!" : message, ok);
        if (ok)
        {
            LicenseChanged?.Invoke();
        }
    }

    private async Task StartTrialAsync()
    {
        var email = _trialEmail.Text.Trim();
        // An invalid address stops here with a red message and puts the cursor back in the email
        // box, so no server call is made.
        if (!AppLicense.IsValidEmail(email))
        {
            Show("Enter a valid email address to start your free trial.", false);
            _trialEmail.Focus();
            return;
        }

        SetBusy(true);
        Show("Contacting the licensing server...", true);
        // Follows the same busy, progress and result sequence as activation, so the trial controls
        // stay disabled after a successful start once RefreshState sees the status is no longer
        // Missing.
        var (ok, message) = await AppLicense.StartTrialAsync(email, t => Show(t, true));
        SetBusy(false);

        RefreshState();
        Show(ok ? "Your free trial has started." : message, ok);
        if (ok)
        {
            LicenseChanged?.Invoke();
        }
    }
}
