/*
 * Drives the license panel inside a shown form. Each case fills the three email and key boxes,
 * clicks one button, and then expects a dark-red message together with the not-licensed status
 * line.
 */
namespace LogTrawler_UI.Tests;

public class LicensePageTests
{
    /// <summary>
    /// Expected only for the cases that pass the local checks.
    /// </summary>
    private const string Refusal = "The licensing server refused the request: this installation cannot be licensed.";

    /// <summary>
    /// Cases one and two are stopped locally: a malformed trial email, and a key without its
    /// purchase email.
    /// </summary>
    [Theory]
    [InlineData("Start free 7-day trial", "not-an-email", "", "", "Enter a valid email address to start your free trial.")]
    [InlineData("Activate", "", "KEY-1", "", "Enter both the license key and the email address you purchased with.")]
    [InlineData("Start free 7-day trial", "ann@example.com", "", "", Refusal)]
    [InlineData("Activate", "", "KEY-1", "ann@example.com", Refusal)]
    public void Checks_locally_then_shows_the_refusal(string button, string trialEmail, string key, string email, string expected) => Ui.Run(() =>
    {
        using var form = new Form();
        var panel = new LicensePanel { Dock = DockStyle.Fill };
        form.Controls.Add(panel);
        form.Show();
        Ui.Box<TextBox>(panel, "Your email").Text = trialEmail;
        Ui.Box<TextBox>(panel, "License key").Text = key;
        Ui.Box<TextBox>(panel, "Email used to purchase").Text = email;
        Ui.Button(panel, button).PerformClick();
        var labels = Ui.All(panel).OfType<Label>().ToList();
        // The colour check picks out the message label rather than any other label.
        Assert.Contains(labels, l => l.Text == expected && l.ForeColor == Color.DarkRed);
        Assert.Contains(labels, l => l.Text == "Not licensed - start a free trial or activate a license");
    });
}
