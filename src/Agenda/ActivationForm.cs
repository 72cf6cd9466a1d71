/*
 * Runs a modal activation dialog that a caller opens with a DepositClient and an earlier
 * LicenseStatus, then reads back through DialogResult and Licenza. Three tabs let the user
 * register, link a fiscal code with a password, or manage the license. Each path ends by asking
 * the client for a status and closing with OK once that status is allowed. The renew action opens
 * a web page from the client and starts a five-second timer that polls the status for up to
 * fifteen minutes. The status label at the top is shared by every path and shows the latest info
 * or warning.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using App.Resources;
using PttStile;
namespace Agenda;

public sealed class ActivationForm : Form
{
    /// <summary>
    /// Client shared by every action: its Registrato flag decides which tab makes sense, and its
    /// status calls decide when the dialog closes.
    /// </summary>
    readonly DepositClient client;
    /// <summary>
    /// Set only just before the dialog closes with DialogResult.OK, in TryActivateAsync or
    /// PollAsync, so callers should read it only after an OK result.
    /// </summary>
    public LicenseResult Licenza { get; private set; } = null!;
    readonly Label statusLabel = new()
    {
        Dock = DockStyle.Top,
        AutoSize = false,
        Height = 40,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(18, 0, 18, 0),
        Font = Theme.CreateFallbackFont(9.5f)
    };
    readonly TabControl tabs = new()
    {
        Dock = DockStyle.Fill
    };
    readonly TabPage registrationTab;
    readonly TabPage loginTab;
    readonly TabPage licenseTab;
    readonly TextBox firstNameBox = CreateTextBox();
    readonly TextBox lastNameBox = CreateTextBox();
    readonly TextBox emailBox = CreateTextBox(280);
    readonly TextBox fiscalCodeBox = CreateTextBox();
    readonly TextBox vatNumberBox = CreateTextBox();
    readonly TextBox companyBox = CreateTextBox(280);
    readonly TextBox phoneBox = CreateTextBox(280);
    readonly TextBox addressBox = CreateTextBox(280);
    readonly TextBox postalCodeBox = CreateTextBox(80);
    readonly TextBox cityBox = CreateTextBox();
    readonly TextBox provinceBox = CreateTextBox(50);
    readonly TextBox passwordBox = CreatePasswordBox();
    readonly TextBox confirmPasswordBox = CreatePasswordBox();
    readonly CheckBox privacyCheck = new()
    {
        AutoSize = true,
        Text = Resources2.Texts.aV()
    };
    readonly CheckBox termsCheck = new()
    {
        AutoSize = true,
        Text = Resources2.Texts.av()
    };
    readonly TextBox loginFiscalCodeBox = CreateTextBox();
    readonly TextBox loginPasswordBox = CreatePasswordBox();
    /// <summary>
    /// Started by OpenActivationPageAsync, and each tick runs PollAsync. At 5000 ms over the
    /// fifteen-minute window, that is at most about 180 status requests.
    /// </summary>
    readonly System.Windows.Forms.Timer pollTimer = new()
    {
        Interval = 5000
    };
    /// <summary>
    /// Time after which polling stops. It is set to now plus fifteen minutes each time the
    /// activation page is opened, and it is only read while the timer runs.
    /// </summary>
    DateTime tokenDeadline;
    /// <summary>
    /// True while a poll request is in flight, so a tick that fires during a slow request returns
    /// at once instead of sending a second one.
    /// </summary>
    bool checking;
    /// <summary>
    /// esito is checked for null below, so a caller may pass none; the dialog then opens on the
    /// registration tab with an info message.
    /// </summary>
    public ActivationForm(DepositClient client, LicenseStatus esito)
    {
        this.client = client;
        Text = Resources2.Texts.aW();
        Theme.ApplyFormStyle(this);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(940, 760);
        MinimizeBox = false;
        HeaderBar footer = new()
        {
            Text = Resources2.Texts.aw()
        };
        // Uppercasing and the 16-character cap apply to both fiscal code boxes, so typed codes
        // reach the validator and the client already in upper case.
        fiscalCodeBox.CharacterCasing = CharacterCasing.Upper;
        fiscalCodeBox.MaxLength = 16;
        loginFiscalCodeBox.CharacterCasing = CharacterCasing.Upper;
        loginFiscalCodeBox.MaxLength = 16;
        registrationTab = CreateTab(Resources2.Texts.aX(), BuildRegistrationTab());
        loginTab = CreateTab(Resources2.Texts.ax(), BuildLoginTab());
        licenseTab = CreateTab(Resources2.Texts.aY(), BuildLicenseTab());
        pollTimer.Tick += OnPollTick;
        FormClosed += OnFormClosed;
        // This order sets the tab indexes, and the three glyphs given to the strip below follow
        // the pages in the same order.
        tabs.TabPages.AddRange(new[]
        {
            registrationTab,
            loginTab,
            licenseTab
        });
        TabStrip strip = new();
        strip.Attach(tabs, [
            Glifo.Licenza,
            Glifo.Chiave,
            Glifo.Calendario
        ]);
        // Docked controls added later are laid out first, so the footer, status label and strip
        // take the edges and the tab control fills what remains.
        Controls.Add(tabs);
        Controls.Add(strip);
        Controls.Add(statusLabel);
        Controls.Add(footer);
        // A registered user with a refused status lands on the license tab. A status whose Stato
        // and message match the two resource texts lands on the login tab. Anything else stays on
        // the first tab, registration, with an info message.
        if (client.Registrato && esito != null && !esito.Consentito)
        {
            tabs.SelectedTab = licenseTab;
            ShowStatus(esito.Messaggio, true);
        }
        else if (esito != null && esito.Stato == Resources2.Texts.ay() && esito.Messaggio.Contains(Resources2.Texts.aZ()))
        {
            tabs.SelectedTab = loginTab;
            ShowStatus(esito.Messaggio, true);
        }
        else
        {
            ShowStatus($"{Resources2.Texts.az()}{15}{Resources2.Texts.BA()}" + Resources2.Texts.Ba(), false);
        }
    }
    /// <summary>
    /// warning picks the warning colors; otherwise the label gets the info background with dark
    /// primary text.
    /// </summary>
    void ShowStatus(string message, bool warning)
    {
        statusLabel.Text = message;
        statusLabel.BackColor = warning ? Theme.WarningBackground : Theme.InfoBackground;
        statusLabel.ForeColor = warning ? Theme.WarningText : Theme.PrimaryDark;
    }
    /// <summary>
    /// The form is a four-column grid filled in order, so each AddRow call puts two label-and-box
    /// pairs side by side on one row.
    /// </summary>
    Control BuildRegistrationTab()
    {
        SectionPanel section = new($"{Resources2.Texts.BB()}{15}{Resources2.Texts.Bb()}", Glifo.Licenza);
        section.Body.Controls.Add(CreateText(Resources2.Texts.BC(), 820));
        TableLayoutPanel layout = new()
        {
            ColumnCount = 4,
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 6)
        };
        // Adds exactly four controls, so each call fills one whole row of the four-column grid. A
        // call with fewer controls would shift every later field.
        void AddRow(string leftLabel, Control left, string rightLabel, Control right)
        {
            layout.Controls.Add(CreateFieldLabel(leftLabel));
            layout.Controls.Add(left);
            layout.Controls.Add(CreateFieldLabel(rightLabel));
            layout.Controls.Add(right);
        }
        AddRow(Resources2.Texts.Bc(), firstNameBox, Resources2.Texts.BD(), lastNameBox);
        AddRow(Resources2.Texts.O(), fiscalCodeBox, Resources2.Texts.Bd(), vatNumberBox);
        AddRow(Resources2.Texts.BE(), emailBox, Resources2.Texts.Be(), companyBox);
        AddRow(Resources2.Texts.BF(), phoneBox, Resources2.Texts.Bf(), addressBox);
        AddRow(Resources2.Texts.BG(), postalCodeBox, Resources2.Texts.Bg(), cityBox);
        // The right half gets an empty label only to keep the password row that follows aligned in
        // its cells.
        AddRow(Resources2.Texts.BH(), provinceBox, Resources2.Texts.E(), new Label { AutoSize = true });
        AddRow(Resources2.Texts.Bh(), passwordBox, Resources2.Texts.BI(), confirmPasswordBox);
        postalCodeBox.MaxLength = 5;
        provinceBox.MaxLength = 2;
        provinceBox.CharacterCasing = CharacterCasing.Upper;
        section.Body.Controls.Add(layout);
        FlowLayoutPanel links = new()
        {
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        links.Controls.Add(CreateLink(Resources2.Texts.Bi(), Resources2.Texts.BJ()));
        links.Controls.Add(CreateLink(Resources2.Texts.Bj(), Resources2.Texts.BK()));
        section.Body.Controls.Add(links);
        section.Body.Controls.Add(privacyCheck);
        termsCheck.Margin = new Padding(3, 8, 3, 3);
        section.Body.Controls.Add(termsCheck);
        Label note = CreateText(Resources2.Texts.Bk(), 800);
        note.Margin = new Padding(22, 0, 3, 4);
        note.ForeColor = Theme.TextMuted;
        section.Body.Controls.Add(note);
        GlyphButton confirmButton = new(Resources2.Texts.BL(), Glifo.Letto)
        {
            IsPrimary = true,
            Margin = new Padding(3, 12, 3, 3)
        };
        // The lambda captures the button so RegisterAsync can disable it while the request runs.
        confirmButton.Click += async (_, _) => await RegisterAsync(confirmButton);
        section.Body.Controls.Add(confirmButton);
        return section;
    }
    /// <summary>
    /// Checks fields in a fixed order and shows only the first failure. If all pass, it sends the
    /// request and then checks the status, closing the dialog if the license is already allowed.
    /// </summary>
    async Task RegisterAsync(GlyphButton button)
    {
        string? error = null;
        // Names, company, address and city are trimmed before comparing with Texts.E(), so leading
        // or trailing spaces do not change the result.
        if (firstNameBox.Text.Trim() == Resources2.Texts.E() || lastNameBox.Text.Trim() == Resources2.Texts.E())
        {
            error = Resources2.Texts.lB();
        }
        else if (!IdentifierValidator.IsValidFiscalCode(fiscalCodeBox.Text))
        {
            error = Resources2.Texts.lb();
        }
        else if (!IdentifierValidator.IsValidVatNumber(vatNumberBox.Text))
        {
            error = Resources2.Texts.lC();
        }
        else if (!emailBox.Text.Contains('@'))
        {
            // Reached only when the email has no @ anywhere; that is the whole email check.
            error = Resources2.Texts.lc();
        }
        else if (companyBox.Text.Trim() == Resources2.Texts.E())
        {
            error = Resources2.Texts.lD();
        }
        else if (addressBox.Text.Trim() == Resources2.Texts.E() || cityBox.Text.Trim() == Resources2.Texts.E())
        {
            error = Resources2.Texts.ld();
        }
        else if (!Regex.IsMatch(postalCodeBox.Text.Trim(), Resources2.Texts.lE()))
        {
            // Postal code and province are matched against patterns from the resources. Their caps
            // of 5 and 2 characters are set on the boxes in BuildRegistrationTab.
            error = Resources2.Texts.le();
        }
        else if (!Regex.IsMatch(provinceBox.Text.Trim(), Resources2.Texts.lF()))
        {
            error = Resources2.Texts.lf();
        }
        else if (passwordBox.Text.Length < 8)
        {
            // Length counts characters without trimming, so "abc defg" (8 characters) passes.
            error = Resources2.Texts.lG();
        }
        else if (passwordBox.Text != confirmPasswordBox.Text)
        {
            error = Resources2.Texts.lg();
        }
        else if (!privacyCheck.Checked || !termsCheck.Checked)
        {
            error = Resources2.Texts.lH();
        }
        if (error != null)
        {
            MessageBox.Show(this, error, Text);
            return;
        }
        // Disabling the button keeps a second click from sending a duplicate registration while
        // the request is pending.
        button.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // Field text is sent as typed, not trimmed, even though several checks above trimmed
            // it.
            await client.RegisterAsync(new ActivationRequest(
                firstNameBox.Text,
                lastNameBox.Text,
                emailBox.Text,
                fiscalCodeBox.Text,
                vatNumberBox.Text,
                companyBox.Text,
                phoneBox.Text,
                addressBox.Text,
                privacyCheck.Checked,
                termsCheck.Checked,
                postalCodeBox.Text,
                cityBox.Text,
                provinceBox.Text,
                passwordBox.Text));
            // The cursor is reset before the message box so it does not show as busy while the
            // user reads the message.
            UseWaitCursor = false;
            MessageBox.Show(
                this,
                $"{Resources2.Texts.lh()}{15}{Resources2.Texts.lI()}" + Resources2.Texts.li(),
                Text);
            // If the status is already allowed, the dialog closes here. Otherwise TryActivateAsync
            // moves to the license tab with the server's message. An exception from this check is
            // reported by the catch below with the registration prefix.
            await TryActivateAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Resources2.Texts.lJ() + DescribeError(ex), Text);
        }
        finally
        {
            button.Enabled = true;
            UseWaitCursor = false;
        }
    }
    /// <summary>
    /// Builds the tab for an existing account: a fiscal code and password pair, a button that links
    /// them, a link that asks for a token, and a closing note.
    /// </summary>
    Control BuildLoginTab()
    {
        SectionPanel section = new(Resources2.Texts.Bl(), Glifo.Chiave);
        section.Body.Controls.Add(CreateText(Resources2.Texts.BM(), 820));
        TableLayoutPanel grid = new()
        {
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 6)
        };
        grid.Controls.Add(CreateFieldLabel(Resources2.Texts.O()));
        grid.Controls.Add(loginFiscalCodeBox);
        grid.Controls.Add(CreateFieldLabel(Resources2.Texts.Bm()));
        grid.Controls.Add(loginPasswordBox);
        section.Body.Controls.Add(grid);
        GlyphButton loginButton = new(Resources2.Texts.BN(), Glifo.Chiave)
        {
            IsPrimary = true
        };
        // Both checks run locally before any request, so an invalid code or an empty password
        // never reaches the client.
        loginButton.Click += async (_, _) =>
        {
            if (!IdentifierValidator.IsValidFiscalCode(loginFiscalCodeBox.Text))
            {
                MessageBox.Show(this, Resources2.Texts.lb(), Text);
                return;
            }
            if (loginPasswordBox.Text == Resources2.Texts.E())
            {
                MessageBox.Show(this, Resources2.Texts.pv(), Text);
                return;
            }
            loginButton.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // A true result only adds a confirmation message. The status check runs either way
                // and decides whether the dialog closes.
                if (await client.LinkFiscalCodeAsync(loginFiscalCodeBox.Text, loginPasswordBox.Text))
                {
                    MessageBox.Show(this, Resources2.Texts.pW(), Text);
                }
                await TryActivateAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Resources2.Texts.pw() + DescribeError(ex), Text);
            }
            finally
            {
                loginButton.Enabled = true;
                UseWaitCursor = false;
            }
        };
        section.Body.Controls.Add(loginButton);
        LinkLabel forgotLink = new()
        {
            Text = Resources2.Texts.Bn(),
            AutoSize = true,
            Margin = new Padding(3, 10, 3, 3),
            LinkColor = Theme.InfoText
        };
        // Needs only a valid fiscal code. The message box shows whatever text the client returns
        // for the token request.
        forgotLink.LinkClicked += async (_, _) =>
        {
            if (!IdentifierValidator.IsValidFiscalCode(loginFiscalCodeBox.Text))
            {
                MessageBox.Show(this, Resources2.Texts.pX(), Text);
                return;
            }
            UseWaitCursor = true;
            try
            {
                string message = await client.RequestTokenAsync(loginFiscalCodeBox.Text);
                MessageBox.Show(this, message, Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, DescribeError(ex), Text);
            }
            finally
            {
                UseWaitCursor = false;
            }
        };
        section.Body.Controls.Add(forgotLink);
        section.Body.Controls.Add(CreateText(Resources2.Texts.BO(), 820));
        return section;
    }
    /// <summary>
    /// Builds the license tab, with renew and activate on the first row and help and logout on a
    /// second row.
    /// </summary>
    Control BuildLicenseTab()
    {
        SectionPanel section = new(Resources2.Texts.Bo(), Glifo.Calendario);
        section.Body.Controls.Add(CreateText(Resources2.Texts.BP(), 820));
        FlowLayoutPanel mainButtons = new()
        {
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0)
        };
        GlyphButton renewButton = new(Resources2.Texts.Bp(), Glifo.Calendario)
        {
            IsPrimary = true
        };
        renewButton.Click += OnRenewClick;
        GlyphButton activateButton = new(Resources2.Texts.BQ(), Glifo.Aggiorna);
        activateButton.Click += OnActivateClick;
        GlyphButton helpButton = new(Resources2.Texts.Bq(), Glifo.Impostazioni);
        helpButton.Click += OnHelpClick;
        GlyphButton logoutButton = new(Resources2.Texts.BR(), Glifo.Esci);
        logoutButton.Click += OnLogoutClick;
        mainButtons.Controls.AddRange([
            renewButton,
            activateButton
        ]);
        section.Body.Controls.Add(mainButtons);
        FlowLayoutPanel otherButtons = new()
        {
            AutoSize = true
        };
        otherButtons.Controls.AddRange([
            helpButton,
            logoutButton
        ]);
        section.Body.Controls.Add(otherButtons);
        return section;
    }
    /// <summary>
    /// Renew path. An unregistered user is sent back to registration with a warning. Otherwise the
    /// URL returned by RequestOtpAsync is opened and polling starts.
    /// </summary>
    async Task OpenActivationPageAsync(string key)
    {
        if (!client.Registrato)
        {
            tabs.SelectedTab = registrationTab;
            ShowStatus(Resources2.Texts.Lz(), true);
            return;
        }
        UseWaitCursor = true;
        try
        {
            OpenUrl(await client.RequestOtpAsync(key));
            ShowStatus(Resources2.Texts.lA(), false);
            // Stopping before resetting the deadline restarts the five-second interval and gives a
            // fresh fifteen-minute window each time the page is opened again.
            pollTimer.Stop();
            tokenDeadline = DateTime.Now.AddMinutes(15);
            pollTimer.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Resources2.Texts.la() + DescribeError(ex), Text);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
    /// <summary>
    /// Skips when a request is still running and stops the timer after the deadline. Otherwise it
    /// closes the dialog once the status is allowed and its Stato equals the resource text cU(),
    /// which is stricter than TryActivateAsync.
    /// </summary>
    async Task PollAsync()
    {
        if (checking)
        {
            return;
        }
        // Example: a page opened at minute 0 gets a deadline at minute 15. The first tick after
        // that stops the timer without sending a request.
        if (DateTime.Now > tokenDeadline)
        {
            pollTimer.Stop();
            return;
        }
        checking = true;
        try
        {
            LicenseStatus status = await client.GetStatusAsync();
            if (status.Consentito && status.Stato == Resources2.Texts.cU())
            {
                pollTimer.Stop();
                Licenza = new LicenseResult(true, Resources2.Texts.E(), client.BuildInvoice(status));
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch
        {
        }
        finally
        {
            // Any failure of a poll is ignored and the next tick tries again until the deadline.
            // Clearing the flag in finally keeps one failed request from blocking every later
            // tick.
            checking = false;
        }
    }
    /// <summary>
    /// When the client reports the license allowed, sets Licenza, closes with OK and returns true.
    /// Otherwise it shows the server message on the license tab and returns false. Exceptions from
    /// GetStatusAsync pass to the caller.
    /// </summary>
    async Task<bool> TryActivateAsync()
    {
        LicenseStatus esito = await client.GetStatusAsync();
        if (!esito.Consentito)
        {
            tabs.SelectedTab = licenseTab;
            ShowStatus(esito.Messaggio, true);
            return false;
        }
        Licenza = new LicenseResult(true, Resources2.Texts.E(), client.BuildInvoice(esito));
        DialogResult = DialogResult.OK;
        Close();
        return true;
    }
    /// <summary>
    /// Service errors show their own message. Network failures and timeouts share one resource
    /// text, because HttpClient reports a timeout as TaskCanceledException. Anything else shows its
    /// raw message.
    /// </summary>
    static string DescribeError(Exception error) => error switch
    {
        ServiceException serviceError => serviceError.Message,
        HttpRequestException or TaskCanceledException => Resources2.Texts.Br(),
        _ => error.Message
    };
    /// <summary>
    /// UseShellExecute is needed for a URL to open in the default browser; .NET Core and later
    /// default it to false.
    /// </summary>
    static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url)
    {
        UseShellExecute = true
    });
    static TabPage CreateTab(string title, Control content)
    {
        TabPage page = new(title)
        {
            BackColor = Theme.Background,
            Padding = new Padding(12, 10, 12, 10),
            AutoScroll = true
        };
        page.Controls.Add(content);
        return page;
    }
    static TextBox CreatePasswordBox()
    {
        TextBox box = new()
        {
            Width = 200,
            Font = Theme.CreateFont(10f),
            Margin = new Padding(3, 4, 14, 4),
            UseSystemPasswordChar = true
        };
        // Caps password input at 200 characters.
        box.MaxLength = 200;
        return box;
    }
    static TextBox CreateTextBox(int width = 200) => new()
    {
        Width = width,
        Font = Theme.CreateFont(10f),
        Margin = new Padding(3, 4, 14, 4)
    };
    static Label CreateFieldLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Margin = new Padding(3, 8, 6, 3),
        ForeColor = Theme.TextPrimary
    };
    /// <summary>
    /// A maximum height of 0 limits only the width, so long text wraps at maxWidth and the label
    /// grows taller.
    /// </summary>
    static Label CreateText(string text, int maxWidth = 820) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(maxWidth, 0),
        Margin = new Padding(3, 4, 3, 4)
    };
    static LinkLabel CreateLink(string text, string url)
    {
        LinkLabel link = new()
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(3, 4, 16, 4),
            LinkColor = Theme.InfoText
        };
        link.LinkClicked += (_, _) => OpenUrl(url);
        return link;
    }
    /// <summary>
    /// async void because event handlers must return void; PollAsync catches its own request
    /// errors.
    /// </summary>
    async void OnPollTick(object? sender, EventArgs e) => await PollAsync();
    /// <summary>
    /// Disposing the timer on close stops any further ticks once the dialog is gone.
    /// </summary>
    void OnFormClosed(object? sender, FormClosedEventArgs e) => pollTimer.Dispose();
    /// <summary>
    /// The key passed to the activation page comes from the resource text Dj().
    /// </summary>
    async void OnRenewClick(object? sender, EventArgs e) => await OpenActivationPageAsync(Resources2.Texts.Dj());
    /// <summary>
    /// When the license is still refused, shows LZ() in a message box on top of the status that
    /// TryActivateAsync already set.
    /// </summary>
    async void OnActivateClick(object? sender, EventArgs e)
    {
        UseWaitCursor = true;
        try
        {
            if (!await TryActivateAsync())
            {
                MessageBox.Show(this, Resources2.Texts.LZ(), Text);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, DescribeError(ex), Text);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
    /// <summary>
    /// Opens the URL returned by RequestNewTokenAsync and shows any error in a message box. No wait
    /// cursor is set during the request.
    /// </summary>
    async void OnHelpClick(object? sender, EventArgs e)
    {
        try
        {
            OpenUrl(await client.RequestNewTokenAsync());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, DescribeError(ex), Text);
        }
    }
    /// <summary>
    /// Clears the client session and sends the user to the login tab; the dialog stays open.
    /// </summary>
    void OnLogoutClick(object? sender, EventArgs e)
    {
        client.ClearSession();
        tabs.SelectedTab = loginTab;
        ShowStatus(Resources2.Texts.BS(), false);
    }
}
