/*
 * Builds a sign-in dialog with two overlapping pages, one for signed out and one for signed in,
 * and swaps between them to match the account state. RefreshState reads Account.Instance and
 * Subscription.Instance to pick the visible page, set the Enter and Escape buttons and fill in the
 * subscription text. The constructor calls it once, then again whenever either of those objects
 * raises Changed. Sign-in and sign-out run asynchronously and call RefreshState themselves when
 * they finish, unless the form has been disposed in the meantime.
 */
using System.Diagnostics;
using ObbeVan.Controls;
using ObbeVan.Services;

namespace ObbeVan;

/// <summary>
/// The account dialog. You create your account and take out a subscription on
/// the website; here you only sign in with that account. An active
/// subscription activates ObbeVan.
/// </summary>
internal sealed class AccountForm : Form
{
    /// <summary>Red for error notices.</summary>
    private static readonly Color ErrorColor = Color.FromArgb(196, 43, 28);

    /// <summary>Pages shown when signed out and when signed in.</summary>
    private readonly Panel _signedOut;
    private readonly Panel _signedIn;

    /// <summary>Signed-out page.</summary>
    private readonly UnderlineTextBox _email;
    private readonly UnderlineTextBox _password;
    private readonly Label _signInStatus;
    private readonly Button _signIn;
    private readonly Button _closeSignedOut;

    /// <summary>Signed-in page.</summary>
    private readonly Label _accountEmail;
    private readonly Label _subscriptionStatus;
    private readonly Button _signOut;
    private readonly Button _closeSignedIn;

    public AccountForm()
    {
        SuspendLayout();
        // Positions and sizes below are laid out for 120 DPI, and AutoScaleMode.Dpi scales them to
        // the screen's actual DPI.
        AutoScaleDimensions = new SizeF(120F, 120F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Account";
        ClientSize = new Size(420, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(249, 249, 249);

        // Both panels fill the whole client area and sit on top of each other, so RefreshState
        // keeps exactly one of them visible.
        _signedOut = new Panel { Dock = DockStyle.Fill };
        _signedOut.Controls.Add(Lbl("Meld je aan met je account van de website.", 18, 16));
        _signedOut.Controls.Add(Lbl("E-mailadres:", 18, 58));
        _email = new UnderlineTextBox { Bounds = new Rectangle(140, 53, 262, 27) };
        _signedOut.Controls.Add(_email);
        _signedOut.Controls.Add(Lbl("Wachtwoord:", 18, 98));
        _password = new UnderlineTextBox { Bounds = new Rectangle(140, 93, 262, 27), UseSystemPasswordChar = true };
        _signedOut.Controls.Add(_password);
        _signInStatus = new Label { Bounds = new Rectangle(18, 132, 384, 40), ForeColor = ErrorColor };
        _signedOut.Controls.Add(_signInStatus);
        AddWebsiteLink(_signedOut, "Nog geen account of abonnement? Ga naar de website.", 176);
        _signIn = new Button { Text = "Aanmelden", Bounds = new Rectangle(222, 207, 92, 28) };
        // The handler is async, so the UI stays responsive while SignInAsync awaits the account
        // service.
        _signIn.Click += async (_, _) => await SignInAsync();
        _closeSignedOut = CloseButton();
        _signedOut.Controls.AddRange([_signIn, _closeSignedOut]);

        _signedIn = new Panel { Dock = DockStyle.Fill };
        _accountEmail = Lbl(string.Empty, 18, 16);
        _signedIn.Controls.Add(_accountEmail);
        _subscriptionStatus = new Label { Bounds = new Rectangle(18, 50, 384, 110) };
        _signedIn.Controls.Add(_subscriptionStatus);
        AddWebsiteLink(_signedIn, "Abonnement afsluiten of beheren op de website", 176);
        _signOut = new Button { Text = "Afmelden", Bounds = new Rectangle(222, 207, 92, 28) };
        _signOut.Click += async (_, _) => await SignOutAsync();
        _closeSignedIn = CloseButton();
        _signedIn.Controls.AddRange([_signOut, _closeSignedIn]);

        Controls.AddRange([_signedOut, _signedIn]);
        ResumeLayout(false);
        PerformLayout();

        // Both events go to one handler because either change can alter the page or the
        // subscription text.
        Account.Instance.Changed += OnAccountChanged;
        Subscription.Instance.Changed += OnAccountChanged;
        RefreshState();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // These detach the handlers so the account and subscription objects stop calling
        // RefreshState on a closed form.
        Account.Instance.Changed -= OnAccountChanged;
        Subscription.Instance.Changed -= OnAccountChanged;
        base.OnFormClosed(e);
    }

    private static Label Lbl(string text, int left, int top) =>
        new() { Text = text, AutoSize = true, Location = new Point(left, top) };

    // ---- opening links ----------------------------

    private static void OpenWebsite()
    {
        var url = AppConfig.WebsiteUrl;
        // Does nothing when no website URL is configured. The matching links are hidden in that
        // case anyway (see AddWebsiteLink).
        if (url is not null) Process.StartShell(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>Link the user can use to go to the website to take out or manage their subscription.</summary>
    private void AddWebsiteLink(Panel panel, string text, int top)
    {
        var link = new LinkLabel { Text = text, AutoSize = true, Location = new Point(18, top), Visible = AppConfig.WebsiteUrl is not null };
        link.LinkClicked += (_, _) => OpenWebsite();
        panel.Controls.Add(link);
    }

    private Button CloseButton()
    {
        var button = new Button { Text = "Sluiten", Bounds = new Rectangle(322, 207, 80, 28) };
        button.Click += (_, _) => Close();
        return button;
    }

    // ---- state ----

    private void OnAccountChanged(object? sender, EventArgs e) => RefreshState();

    /// <summary>Shows the signed-in or signed-out page, depending on what is applicable.</summary>
    private void RefreshState()
    {
        var account = Account.Instance;
        _signedIn.Visible = account.IsSignedIn;
        _signedOut.Visible = !account.IsSignedIn;
        // When signed in there is no accept button, so Enter does not trigger Afmelden. Escape
        // always goes to the Sluiten button of the visible page.
        AcceptButton = account.IsSignedIn ? null : _signIn;
        CancelButton = account.IsSignedIn ? _closeSignedIn : _closeSignedOut;

        if (account.IsSignedIn)
        {
            _accountEmail.Text = "Aangemeld als " + account.Email;
            _subscriptionStatus.Text = DescribeSubscription();
        }
        else if (AppConfig.Supabase is null)
        {
            _signInStatus.Text = "Aanmelden is niet mogelijk: appsettings.json ontbreekt of is onvolledig.";
            _signIn.Enabled = false;
        }
    }

    /// <summary>Describes the subscription as it was last checked.</summary>
    private static string DescribeSubscription()
    {
        var subscription = Subscription.Instance;
        // A null VerifiedAt means the subscription has never been confirmed. IsOffline then
        // separates "no connection" from "check in progress".
        if (subscription.VerifiedAt is not { } verifiedAt)
            return subscription.IsOffline
                ? "Je abonnement kon nog niet gecontroleerd worden: er is geen verbinding met de server."
                : "Je abonnement wordt gecontroleerd...";

        var text = subscription.IsActive
            ? "Abonnement actief: ObbeVan is geactiveerd."
            : subscription.Status == "none"
                ? "Nog geen abonnement. Sluit er een af op de website; ObbeVan wordt dan vanzelf geactiveerd."
                : $"Geen actief abonnement (status: {subscription.Status}). ObbeVan blijft vergrendeld tot het abonnement weer betaald is.";
        // The renewal or end date is added only for an active subscription that reports a period
        // end.
        if (subscription.IsActive && subscription.CurrentPeriodEnd is { } end)
            text += subscription.CancelAtPeriodEnd
                ? $"\r\nHet abonnement is opgezegd en loopt af op {end.ToLocalTime():d MMMM yyyy}."
                : $"\r\nHet wordt verlengd op {end.ToLocalTime():d MMMM yyyy}.";
        // The format "0" rounds the grace period to whole days, so an OfflineGrace of 7.5 days
        // would display as 8.
        if (subscription.IsOffline)
            text += $"\r\n\r\nGeen verbinding: laatst gecontroleerd op {verifiedAt.ToLocalTime():g}. " +
                    $"Zonder verbinding blijft een betaald abonnement " +
                    $"{Subscription.OfflineGrace.TotalDays:0} dagen geldig.";
        return text;
    }

    private async Task SignInAsync()
    {
        // The e-mail must contain non-whitespace text, while the password only has to be
        // non-empty, so a password made only of spaces passes this check.
        if (string.IsNullOrWhiteSpace(_email.Text) || _password.Text.Length == 0)
        {
            _signInStatus.Text = "Vul je e-mailadres en wachtwoord in.";
            return;
        }
        _signIn.Enabled = false;
        _signInStatus.Text = string.Empty;
        UseWaitCursor = true;
        // A null result means success. Otherwise the returned string is the message to show the
        // user.
        var error = await Account.Instance.SignInAsync(_email.Text, _password.Text);
        // The form may have been closed while awaiting, and touching its controls after disposal
        // would throw.
        if (IsDisposed) return;
        UseWaitCursor = false;
        _signIn.Enabled = true;
        if (error is not null)
            _signInStatus.Text = error;
        else
        {
            // The password is cleared after success so it is not still in the field on a later
            // sign-out.
            _password.Text = string.Empty;
            RefreshState();
        }
    }

    private async Task SignOutAsync()
    {
        // Confirm returns true at once when no app password is required. Otherwise it asks for the
        // password, and a cancel or wrong password leaves the user signed in.
        if (!PasswordPromptForm.Confirm(this, "om uit te loggen")) return;
        _signOut.Enabled = false;
        await Account.Instance.SignOutAsync();
        // Same guard as in SignInAsync, because the dialog can be closed while sign-out is being
        // awaited.
        if (IsDisposed) return;
        _signOut.Enabled = true;
        RefreshState();
    }
}
