/*
 * A fixed-size Windows Forms wizard that links a subject from a remote accounting service to a
 * firm in a locally installed accounting program, then keeps the link running through a scheduled
 * task. Steps 1 to 3 collect sign-in, the subject and the firm, frequency, user and import mode.
 * FinishPairing checks those inputs, builds a Pairing, optionally verifies the user on a
 * background task, and then SavePairing persists it, rewrites the config and registers the task at
 * the shortest interval. Step 4, the overview, reads per-pairing state files and, on a 10-second
 * timer, starts a background import when pending files are not blocked. The settings dictionary
 * and the pairings list are shared by all steps, and the busy, verifying and diagnosing flags stop
 * overlapping work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WellaZa
{
    /// <summary>
    /// All handlers run on the UI thread. The three background paths (user verification, import,
    /// diagnostics) hand their results back through BeginInvoke, and each finishing method checks
    /// IsDisposed before it touches any control.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Filled by LoadSubjects from the API and cleared on sign-out. Each list row's Tag points
        /// back into this list, and OnNext reads the chosen subject from that Tag.
        /// </summary>
        List<Subject> subjects = new List<Subject>();
        /// <summary>
        /// Replaced in the constructor by Pairing.LoadAll. Every add or remove is followed by
        /// Pairing.SaveAll and WriteConfig, which keeps the stored pairings and the generated
        /// config in step with this list.
        /// </summary>
        List<Pairing> pairings = new List<Pairing>();
        /// <summary>
        /// Loaded in the field initializer, which runs before the constructor body, so Get already
        /// works while the step pages build their controls from saved values.
        /// </summary>
        Dictionary<string, string> settings = Settings.Load();
        /// <summary>
        /// Set only by DoLogin. While it is null, for example after a restart, WriteConfig takes
        /// the token endpoint stored with the saved tokens.
        /// </summary>
        OAuth.Endpoints endpoints;
        /// <summary>
        /// Set when step 2 is confirmed. UpdateSummary and PreselectFirm return early while it is
        /// still null.
        /// </summary>
        Subject chosen;

        Panel header, stepsBar, content, footer;
        Panel pStep1, pStep2, pStep3, pOverview, pnlAdv;
        CheckBox chkRecalculate, chkImportWhileOpen;
        Label lblStatus, lblAuthState, lblSummary, lblTask;
        FlatButton btnBack, btnNext, btnLogin;
        ListView lvSubjects, lvPairings;
        InfoBox infoAuth, infoSubj, infoOmega, infoOverview;
        ComboBox cmbFirma, cmbFreq;
        CheckBox chkIssued, chkReceived, chkApiKeyMode;
        TextBox txtApi, txtAuth, txtDisc, txtPrefix, txtKey;
        ComboBox cmbUser;
        Label lblUserHint;
        FlatButton btnSaveUnverified;
        CheckBox chkAutoImport;
        RadioButton rdoJournal, rdoInvoices;
        Label lblOmegaDir;
        LinkLabel lnkOmegaDir;
        Label lblFirmHint;
        FlatButton btnPull, btnImport, btnDiag;
        /// <summary>
        /// Stays true from the start of CollectDiagnostics until DiagnosticsFinished. A second
        /// collection is refused, and OnFormClosing cancels the close while it is set.
        /// </summary>
        bool diagnosing;
        /// <summary>
        /// The three step labels in the steps bar. PaintChips recolours them whenever the step
        /// changes.
        /// </summary>
        readonly Label[] chips = new Label[3];
        string omegaDir;
        /// <summary>
        /// Subject id for which PreselectFirm last ran. Coming back to step 3 for the same subject
        /// keeps the user's own firm choice, and LoadOmegaFirms resets this to null so a freshly
        /// loaded list gets preselected again.
        /// </summary>
        string firmPreselectedFor;
        /// <summary>
        /// Database path of the firm whose users fill cmbUser, or "" when no firm is selected. It
        /// starts as null, so the first LoadOmegaUsers call always loads.
        /// </summary>
        string usersLoadedFor;
        /// <summary>
        /// True while StartVerify's background check runs. FinishPairing ignores clicks until
        /// VerifyFinished clears it.
        /// </summary>
        bool verifying;
        const string UserHint = "prihlasovacie meno alebo e-mail KROS účtu; zoznam je z databázy firmy, ostatných používateľov napíšte";
        /// <summary>
        /// Ticks only while the overview is shown: ShowOverview starts it and GoTo stops it for
        /// every other step.
        /// </summary>
        System.Windows.Forms.Timer overviewTimer;
        /// <summary>
        /// True during PullNow and during a background import. PullNow, StartImport and
        /// OverviewTick all return early while it is set.
        /// </summary>
        bool busy;
        bool taskExists;
        /// <summary>
        /// Login the user typed by hand into cmbUser. TextUpdate fires only on typing, and picking
        /// from the list clears it, so LoadOmegaUsers keeps a typed login when the firm changes.
        /// </summary>
        string typedUser = "";
        /// <summary>
        /// Earliest moment OverviewTick may start an automatic import. MinValue allows the first
        /// one at once; ImportFinished, StartImport and OverviewTick push it 60 or 600 seconds
        /// ahead.
        /// </summary>
        DateTime nextAutoImport = DateTime.MinValue;
        /// <summary>
        /// Cached scheduled-task principal and logon type. RefreshTask refills them, and on quick
        /// refreshes only once 60 seconds have passed since taskCheckedAt.
        /// </summary>
        string taskUser = "", taskLogon = "";
        DateTime taskCheckedAt = DateTime.MinValue;
        /// <summary>
        /// 1 to 3 are the wizard steps and 4 is the overview. PaintChips, OnBack, OnNext,
        /// VerifyFinished and OverviewTick all branch on this value.
        /// </summary>
        int step = 1;

        public MainForm()
        {
            Text = "Elnoza.si → KROS Omega konektor";
            ClientSize = new Size(780, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.75f);
            // The embedded icon resource is tried first, and the executable's associated icon is
            // the fallback. Failures in both are swallowed, so a missing icon never stops the form
            // from opening.
            bool iconSet = false;
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                    if (stream != null) { this.Icon = new Icon(stream, 32, 32); iconSet = true; }
            }
            catch { }
            if (!iconSet)
            {
                try { this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            }

            // The header (0–76), steps bar (76–128) and footer (520–600) are built first, and the
            // content panel fills the 392-pixel gap between them.
            BuildHeader();
            BuildSteps();
            BuildFooter();
            content = new Panel();
            content.SetBounds(0, 128, 780, 392);
            Controls.Add(content);

            // The footer must exist before these pages, because their handlers and LoadOmegaFirms
            // touch btnNext, btnSaveUnverified and lblStatus. BuildOverview creates overviewTimer,
            // so it must run before the first GoTo, which calls overviewTimer.Stop.
            BuildStep1();
            BuildStep2();
            BuildStep3();
            BuildOverview();

            // Pairings are loaded only after every page exists. CompletePairingDbPaths then fills
            // any missing firm database paths and saves them before the overview reads them.
            pairings = Pairing.LoadAll();
            CompletePairingDbPaths();
            // With saved pairings the form opens on the overview and first re-points a scheduled
            // task that runs some other executable. A failure there is only logged, so startup
            // still continues. Without pairings the wizard opens at step 1.
            if (pairings.Count > 0)
            {
                try { AdoptScheduledTask(); } catch (Exception ex) { LogUi("adopt scheduled task", ex); }
                ShowOverview();
            }
            else GoTo(1);
        }

        void BuildHeader()
        {
            header = new Panel();
            header.SetBounds(0, 0, 780, 76);
            header.BackColor = Color.White;
            Controls.Add(header);

            var logo = new PictureBox();
            logo.SetBounds(28, 18, 40, 40);
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.Image = Brand.Logo;
            header.Controls.Add(logo);
            var t = new Label();
            t.Text = "Elnoza.si → KROS Omega";
            t.Font = new Font("Segoe UI Semibold", 15f);
            t.ForeColor = Brand.Ink;
            t.AutoSize = true;
            t.Location = new Point(80, 16);
            header.Controls.Add(t);
            var sub = new Label();
            sub.Text = "Automatický prenos faktúr do účtovníctva";
            sub.Font = new Font("Segoe UI", 9.5f);
            sub.ForeColor = Brand.Muted;
            sub.AutoSize = true;
            sub.Location = new Point(82, 46);
            header.Controls.Add(sub);
            var line = new Panel();
            line.SetBounds(0, 75, 780, 1);
            line.BackColor = Brand.Line;
            Controls.Add(line);
        }

        void BuildSteps()
        {
            stepsBar = new Panel();
            stepsBar.SetBounds(0, 76, 780, 52);
            stepsBar.BackColor = Brand.Soft;
            Controls.Add(stepsBar);
            string[] names = { "1  Prihlásenie", "2  Subjekt", "3  Omega a frekvencia" };
            int x = 28;
            for (int i = 0; i < 3; i++)
            {
                var c = new Label();
                c.Text = names[i];
                c.AutoSize = false;
                c.TextAlign = ContentAlignment.MiddleCenter;
                c.Font = new Font("Segoe UI Semibold", 9.5f);
                c.SetBounds(x, 11, i == 2 ? 190 : 150, 30);
                chips[i] = c;
                stepsBar.Controls.Add(c);
                x += c.Width + 12;
                if (i < 2)
                {
                    var arrow = new Label();
                    arrow.Text = "›";
                    arrow.ForeColor = Brand.Muted;
                    arrow.Font = new Font("Segoe UI", 14f);
                    arrow.AutoSize = true;
                    arrow.Location = new Point(x - 10, 8);
                    stepsBar.Controls.Add(arrow);
                    x += 10;
                }
            }
        }

        /// <summary>
        /// The current step is filled with the accent colour, finished steps are white with accent
        /// text, and later steps are grey. Example: on step 2, chip 1 is white, chip 2 is filled
        /// and chip 3 is grey.
        /// </summary>
        void PaintChips()
        {
            for (int i = 0; i < 3; i++)
            {
                int num = i + 1;
                var c = chips[i];
                if (num == step) { c.BackColor = Brand.Accent; c.ForeColor = Color.White; }
                else if (num < step) { c.BackColor = Color.White; c.ForeColor = Brand.Accent; }
                else { c.BackColor = Color.FromArgb(232, 234, 237); c.ForeColor = Brand.Muted; }
                // Clips each chip to a rounded rectangle (radius 15) built from its own size, so
                // the corners are cut off rather than painted over.
                c.Region = new Region(Brand.Round(new Rectangle(0, 0, c.Width, c.Height), 15));
            }
            // Hides the bar on the overview, where step is 4.
            stepsBar.Visible = step >= 1 && step <= 3;
        }

        void BuildFooter()
        {
            footer = new Panel();
            footer.SetBounds(0, 520, 780, 80);
            footer.BackColor = Color.White;
            Controls.Add(footer);
            var top = new Panel();
            top.SetBounds(0, 0, 780, 1);
            top.BackColor = Brand.Line;
            footer.Controls.Add(top);
            lblStatus = new Label();
            lblStatus.AutoSize = false;
            lblStatus.SetBounds(28, 22, 420, 40);
            lblStatus.ForeColor = Brand.Muted;
            lblStatus.Font = new Font("Segoe UI", 9.25f);
            footer.Controls.Add(lblStatus);
            btnBack = new FlatButton();
            btnBack.Primary = false;
            btnBack.Text = "Späť";
            btnBack.SetBounds(520, 20, 100, 40);
            btnBack.Click += (s, e) => OnBack();
            footer.Controls.Add(btnBack);
            btnNext = new FlatButton();
            btnNext.Text = "Pokračovať";
            btnNext.SetBounds(632, 20, 120, 40);
            btnNext.Click += (s, e) => OnNext();
            footer.Controls.Add(btnNext);
            // Hidden until FinishPairing or VerifyFinished offers it. Clicking it calls
            // FinishPairing(true), which skips user verification.
            btnSaveUnverified = new FlatButton();
            btnSaveUnverified.Primary = false;
            btnSaveUnverified.Text = "Uložiť bez overenia";
            btnSaveUnverified.SetBounds(352, 20, 160, 40);
            btnSaveUnverified.Visible = false;
            btnSaveUnverified.Click += (s, e) => FinishPairing(true);
            footer.Controls.Add(btnSaveUnverified);
            // When visible, the button (x 352–512) sits over the default status label (x 28–448).
            // BringToFront keeps it on top, and OfferSaveUnverified narrows the label while it
            // shows.
            btnSaveUnverified.BringToFront();
        }

        /// <summary>
        /// Creates a 13-point heading at x 28 on the given page; the step pages call it with an
        /// empty text.
        /// </summary>
        Label H(Panel p, string text, int y)
        {
            var l = new Label();
            l.Text = text;
            l.Font = new Font("Segoe UI Semibold", 13f);
            l.ForeColor = Brand.Ink;
            l.AutoSize = true;
            l.Location = new Point(28, y);
            p.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Creates a muted paragraph label with a fixed height of 44 pixels. BuildStep3 trims it to
        /// 20 pixels to make room below.
        /// </summary>
        Label P(Panel p, string text, int y, int w)
        {
            var l = new Label();
            l.Text = text;
            l.Font = new Font("Segoe UI", 9.75f);
            l.ForeColor = Brand.Muted;
            l.AutoSize = false;
            l.SetBounds(28, y, w, 44);
            p.Controls.Add(l);
            return l;
        }

        Label Small(Panel p, string text, int x, int y)
        {
            var l = new Label();
            l.Text = text;
            l.Font = new Font("Segoe UI", 9f);
            l.ForeColor = Brand.Muted;
            l.AutoSize = true;
            l.Location = new Point(x, y);
            p.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Creates a link label in the accent colour that runs the given action when clicked.
        /// </summary>
        LinkLabel Link(Panel p, string text, int x, int y, Action a)
        {
            var l = new LinkLabel();
            l.Text = text;
            l.AutoSize = true;
            l.Location = new Point(x, y);
            l.LinkColor = Brand.Accent;
            l.ActiveLinkColor = Brand.Darker(Brand.Accent, 0.8);
            l.LinkClicked += (s, e) => a();
            p.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Each page covers the whole content panel and starts hidden. GoTo and ShowOverview switch
        /// pages by toggling Visible.
        /// </summary>
        Panel Page()
        {
            var p = new Panel();
            p.SetBounds(0, 0, 780, 392);
            p.BackColor = Color.White;
            p.Visible = false;
            content.Controls.Add(p);
            return p;
        }

        void BuildStep1()
        {
            pStep1 = Page();
            H(pStep1, "", 22);
            P(pStep1, "", 58, 700);
            btnLogin = new FlatButton();
            btnLogin.Text = "Prihlásiť sa cez elnoza.si";
            btnLogin.SetBounds(28, 116, 300, 46);
            btnLogin.Font = new Font("Segoe UI Semibold", 11f);
            btnLogin.Click += (s, e) => DoLogin();
            pStep1.Controls.Add(btnLogin);
            lblAuthState = new Label();
            lblAuthState.AutoSize = true;
            lblAuthState.Location = new Point(28, 176);
            lblAuthState.Font = new Font("Segoe UI", 9.75f);
            pStep1.Controls.Add(lblAuthState);
            // Sign-out revokes the stored tokens on a best-effort basis, deletes them and forgets
            // the loaded subjects. RefreshAuth then shows the signed-out state and disables
            // Continue.
            Link(pStep1, "Odhlásiť", 28, 200, () =>
            {
                var t = Vault.LoadTokens();
                if (t != null) OAuth.RevokeBestEffort(t);
                Vault.ClearTokens();
                subjects.Clear();
                RefreshAuth();
                Status("Odhlásené.", Brand.Muted);
            });
            infoAuth = new InfoBox();
            infoAuth.SetBounds(28, 232, 724, 56);
            pStep1.Controls.Add(infoAuth);
            // The advanced panel starts at y 100, on top of the login button and status.
            // BringToFront makes it cover those controls while it is open.
            Link(pStep1, "Rozšírené nastavenia (adresa API, API kľúč)", 28, 300, () =>
            {
                pnlAdv.Visible = !pnlAdv.Visible;
                if (pnlAdv.Visible) pnlAdv.BringToFront();
            });
            pnlAdv = new Panel();
            pnlAdv.SetBounds(28, 100, 724, 292);
            pnlAdv.BackColor = Brand.Soft;
            pnlAdv.Visible = false;
            pStep1.Controls.Add(pnlAdv);
            Small(pnlAdv, "API base URL", 14, 12);
            // Each box starts from its saved setting or a built-in default. Edits are stored only
            // when SaveSettings runs, which happens on login, pull, pairing save and form close.
            txtApi = Tb(pnlAdv, Get("Api", "https://api.elnoza.si"), 170, 9, 530);
            Small(pnlAdv, "Prihlasovacia stránka", 14, 44);
            txtAuth = Tb(pnlAdv, Get("Auth", "https://app.elnoza.si/connector/omega"), 170, 41, 530);
            Small(pnlAdv, "OAuth discovery URL", 14, 76);
            txtDisc = Tb(pnlAdv, Get("Disc", "https://api.elnoza.si/.well-known/openid-configuration"), 170, 73, 530);
            Small(pnlAdv, "Prefix endpointov", 14, 108);
            txtPrefix = Tb(pnlAdv, Get("Prefix", "/api/connector/omega/v1"), 170, 105, 530);
            chkApiKeyMode = new CheckBox();
            chkApiKeyMode.Text = "Použiť API kľúč namiesto prihlásenia";
            chkApiKeyMode.AutoSize = true;
            chkApiKeyMode.Location = new Point(14, 142);
            // Checked only when the saved Mode is exactly "apikey". Toggling it reruns
            // RefreshAuth, which switches IsAuthenticated between checking for a stored key and
            // checking for a token file.
            chkApiKeyMode.Checked = Get("Mode", "oauth") == "apikey";
            chkApiKeyMode.CheckedChanged += (s, e) => RefreshAuth();
            pnlAdv.Controls.Add(chkApiKeyMode);
            // Never prefilled. The stored key stays in Vault and the box is cleared after saving.
            txtKey = Tb(pnlAdv, "", 170, 172, 420);
            txtKey.UseSystemPasswordChar = true;
            Small(pnlAdv, "API kľúč", 14, 175);
            var saveKeyBtn = new FlatButton();
            saveKeyBtn.Primary = false;
            saveKeyBtn.Text = "Uložiť kľúč";
            saveKeyBtn.SetBounds(600, 168, 100, 32);
            saveKeyBtn.Click += (s, e) =>
            {
                // Input that is empty or only whitespace is ignored, with no message.
                if (txtKey.Text.Trim().Length > 0)
                {
                    Vault.SaveKey(txtKey.Text.Trim());
                    txtKey.Clear();
                    RefreshAuth();
                    Status("API kľúč uložený (šifrovane).", Brand.Ok);
                }
            };
            pnlAdv.Controls.Add(saveKeyBtn);
            chkRecalculate = new CheckBox();
            chkRecalculate.Text = "Po importe spustiť prepočty v Omege (PREPOČTY = ÁNO; vypnite, ak import na zdieľanej SQL firme ruší ostatných používateľov)";
            chkRecalculate.AutoSize = false;
            chkRecalculate.SetBounds(14, 204, 700, 38);
            // A missing setting counts as on. Any stored value except "0" also counts as on.
            chkRecalculate.Checked = Get("AutoImportPrepocty", "1") != "0";
            chkRecalculate.CheckedChanged += (s, e) =>
            {
                // The setting is saved and the config rewritten at once, so scheduled runs pick up
                // the change without a new pairing being saved.
                settings["AutoImportPrepocty"] = chkRecalculate.Checked ? "1" : "0";
                Settings.Save(settings);
                WriteConfig();
            };
            pnlAdv.Controls.Add(chkRecalculate);

            chkImportWhileOpen = new CheckBox();
            chkImportWhileOpen.Text = "Importovať aj keď je cieľová firma v Omege otvorená (čaká sa len na iný bežiaci import)";
            chkImportWhileOpen.AutoSize = false;
            chkImportWhileOpen.SetBounds(14, 244, 700, 24);
            chkImportWhileOpen.Checked = ImportWhileOpen;
            chkImportWhileOpen.CheckedChanged += (s, e) =>
            {
                settings["AutoImportWhileOpen"] = chkImportWhileOpen.Checked ? "1" : "0";
                Settings.Save(settings);
                WriteConfig();
            };
            pnlAdv.Controls.Add(chkImportWhileOpen);
            Small(pnlAdv, "Dev/sandbox: dev-api.elnoza.si, dev.elnoza.si/connector/omega", 14, 270);
        }

        /// <summary>
        /// Off by default. Only the exact stored value "1" turns it on.
        /// </summary>
        bool ImportWhileOpen => Get("AutoImportWhileOpen", "0") == "1";

        void BuildStep2()
        {
            pStep2 = Page();
            H(pStep2, "", 22);
            P(pStep2, "", 58, 700);
            lvSubjects = new ListView();
            lvSubjects.View = View.Details;
            lvSubjects.FullRowSelect = true;
            lvSubjects.MultiSelect = false;
            lvSubjects.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvSubjects.BorderStyle = BorderStyle.FixedSingle;
            lvSubjects.Font = new Font("Segoe UI", 10.5f);
            lvSubjects.SetBounds(28, 104, 724, 200);
            lvSubjects.Columns.Add("Subjekt", 400);
            lvSubjects.Columns.Add("IČO", 130);
            lvSubjects.Columns.Add("Vaša rola", 170);
            // Continue is enabled only while a subject row is selected.
            lvSubjects.SelectedIndexChanged += (s, e) => btnNext.Enabled = lvSubjects.SelectedItems.Count > 0;
            pStep2.Controls.Add(lvSubjects);
            infoSubj = new InfoBox();
            // Shares the list's position. LoadSubjects hides the list whenever it shows a message
            // here.
            infoSubj.SetBounds(28, 104, 724, 74);
            pStep2.Controls.Add(infoSubj);
            Link(pStep2, "Načítať znova", 28, 316, () => LoadSubjects());
        }

        void BuildStep3()
        {
            pStep3 = Page();
            H(pStep3, "", 22);
            // The paragraph is shrunk to 20 pixels so the install-folder label fits at y 72.
            P(pStep3, "", 50, 700).Height = 20;

            lblOmegaDir = Small(pStep3, "", 28, 72);
            // The link is placed after the folder label at first, and LoadOmegaFirms moves it to
            // end 4 pixels after the label's actual width.
            lnkOmegaDir = Link(pStep3, "Zmeniť…", 140, 72, () => ChangeOmegaDir());
            lnkOmegaDir.Font = new Font("Segoe UI", 9f);

            Small(pStep3, "Firma v Omege", 28, 92);
            cmbFirma = new ComboBox();
            // Starts editable. LoadOmegaFirms switches it to DropDownList once a firm list is
            // read, and PreselectFirm, UpdateAutoImportState and SetStep3Inputs treat DropDownList
            // as meaning that a real firm list is loaded.
            cmbFirma.DropDownStyle = ComboBoxStyle.DropDown;
            cmbFirma.Font = new Font("Segoe UI", 10.5f);
            cmbFirma.SetBounds(28, 110, 360, 30);
            cmbFirma.TextChanged += (s, e) => UpdateSummary();
            // A new firm may disable auto-import and loads that firm's users. It also hides the
            // save-unverified offer, because that offer was made for the previous choice.
            cmbFirma.SelectedIndexChanged += (s, e) =>
            {
                UpdateAutoImportState();
                LoadOmegaUsers();
                OfferSaveUnverified(false);
                UpdateSummary();
            };
            pStep3.Controls.Add(cmbFirma);
            lblFirmHint = new Label();
            lblFirmHint.AutoSize = false;
            lblFirmHint.AutoEllipsis = true;
            lblFirmHint.SetBounds(28, 142, 380, 48);
            lblFirmHint.Font = new Font("Segoe UI", 9f);
            lblFirmHint.ForeColor = Brand.Muted;
            pStep3.Controls.Add(lblFirmHint);

            Small(pStep3, "Frekvencia sťahovania", 420, 92);
            cmbFreq = new ComboBox();
            cmbFreq.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFreq.Font = new Font("Segoe UI", 10.5f);
            cmbFreq.Items.AddRange(new object[] { "každých 15 minút", "každých 30 minút", "každú hodinu", "každé 2 hodiny" });
            // Index 1 is 30 minutes; Minutes maps 0→15, 2→60 and 3→120.
            cmbFreq.SelectedIndex = 1;
            cmbFreq.SetBounds(420, 110, 332, 30);
            cmbFreq.SelectedIndexChanged += (s, e) => UpdateSummary();
            pStep3.Controls.Add(cmbFreq);

            Small(pStep3, "Používateľ Omegy", 420, 146);
            cmbUser = new ComboBox();
            cmbUser.DropDownStyle = ComboBoxStyle.DropDown;
            cmbUser.Font = new Font("Segoe UI", 9.75f);
            // Starts from the last saved user or OmegaInstall.DefaultUser. LoadOmegaUsers may
            // replace it once a firm's users are known.
            cmbUser.Text = Get("OmegaUser", OmegaInstall.DefaultUser);
            cmbUser.SetBounds(420, 164, 332, 26);
            // TextUpdate fires only for keyboard edits, not for code that sets Text.
            // SelectionChangeCommitted fires only when a list item is picked, and then clears
            // typedUser.
            cmbUser.TextUpdate += (s, e) => typedUser = cmbUser.Text.Trim();
            cmbUser.SelectionChangeCommitted += (s, e) => typedUser = "";
            cmbUser.TextChanged += (s, e) => OfferSaveUnverified(false);
            pStep3.Controls.Add(cmbUser);
            lblUserHint = new Label();
            lblUserHint.AutoSize = false;
            lblUserHint.AutoEllipsis = true;
            lblUserHint.SetBounds(420, 190, 332, 30);
            lblUserHint.Font = new Font("Segoe UI", 9f);
            lblUserHint.ForeColor = Brand.Muted;
            lblUserHint.Text = UserHint;
            pStep3.Controls.Add(lblUserHint);

            Small(pStep3, "Čo importovať do Omegy", 28, 194);
            // Journal mode is the default. Radio buttons in the same container uncheck each other,
            // so this single CheckedChanged handler fires on every switch in either direction.
            rdoJournal = ModeRadio("Zaúčtované doklady – do Účtovných dokladov aj so zaúčtovaním (odporúčané)", 212);
            rdoJournal.Checked = true;
            rdoJournal.CheckedChanged += (s, e) => UpdateModeState();
            rdoInvoices = ModeRadio("Faktúry do Fakturácie – bez zaúčtovania, účtovník ich zaúčtuje v Omege", 248);

            Small(pStep3, "Čo prenášať", 420, 222);
            chkIssued = new CheckBox();
            chkIssued.Text = "Odoslané faktúry a dobropisy";
            chkIssued.Checked = true;
            chkIssued.AutoSize = true;
            chkIssued.Location = new Point(420, 240);
            chkIssued.CheckedChanged += (s, e) => UpdateSummary();
            pStep3.Controls.Add(chkIssued);
            chkReceived = new CheckBox();
            chkReceived.Text = "Došlé faktúry (náklady)";
            chkReceived.Checked = true;
            chkReceived.AutoSize = true;
            chkReceived.Location = new Point(420, 262);
            chkReceived.CheckedChanged += (s, e) => UpdateSummary();
            pStep3.Controls.Add(chkReceived);
            chkAutoImport = new CheckBox();
            chkAutoImport.Text = "Po stiahnutí naimportovať do Omegy automaticky (Omega môže bežať; import počká, kým túto firmu v Omege zatvoríte)";
            chkAutoImport.AutoSize = true;
            chkAutoImport.Location = new Point(28, 286);
            chkAutoImport.CheckedChanged += (s, e) => { OfferSaveUnverified(false); UpdateSummary(); };
            pStep3.Controls.Add(chkAutoImport);

            lblSummary = new Label();
            lblSummary.AutoSize = false;
            lblSummary.AutoEllipsis = true;
            lblSummary.SetBounds(28, 310, 724, 36);
            lblSummary.Font = new Font("Segoe UI", 9.75f);
            lblSummary.ForeColor = Brand.Ink;
            pStep3.Controls.Add(lblSummary);
            infoOmega = new InfoBox();
            infoOmega.SetBounds(28, 348, 724, 44);
            pStep3.Controls.Add(infoOmega);
            // UpdateModeState disables the issued/received boxes, because journal mode is
            // selected. LoadOmegaFirms then fills firms and users while the form is still being
            // built.
            UpdateModeState();
            LoadOmegaFirms();
        }

        RadioButton ModeRadio(string text, int y)
        {
            var r = new RadioButton();
            r.Text = text;
            r.AutoSize = false;
            // Check and text are aligned to the top so the long two-line labels wrap inside the
            // 34-pixel height.
            r.CheckAlign = ContentAlignment.TopLeft;
            r.TextAlign = ContentAlignment.TopLeft;
            r.SetBounds(28, y, 380, 34);
            pStep3.Controls.Add(r);
            return r;
        }

        void UpdateModeState()
        {
            // The issued/received choices only matter for invoice mode, so they are disabled in
            // journal mode.
            bool inv = rdoInvoices.Checked;
            chkIssued.Enabled = inv;
            chkReceived.Enabled = inv;
            UpdateSummary();
        }

        string ChosenMode() => rdoInvoices.Checked ? Pairing.ModeInvoices : Pairing.ModeJournal;

        static string ModeText(Pairing p)
        {
            if (p.IsJournal) return "zaúčtované doklady";
            // TrimEnd removes the trailing space when only issued invoices are chosen. Issued only
            // gives "faktúry OF", received only gives "faktúry DF", and both give "faktúry OF DF".
            return ("faktúry " + (p.Issued ? "OF " : "") + (p.Received ? "DF" : "")).TrimEnd();
        }

        void LoadOmegaFirms()
        {
            // The saved folder is passed as a hint. A null result means no installation was found,
            // which the label shows as a warning.
            omegaDir = OmegaInstall.FindDir(Get("OmegaDir", ""));
            lblOmegaDir.Text = omegaDir != null ? "Omega: " + omegaDir : "Omega sa nenašla – vyberte jej priečinok (obsahuje Intro.exe)";
            lblOmegaDir.ForeColor = omegaDir != null ? Brand.Muted : Brand.Warn;
            lnkOmegaDir.Left = lblOmegaDir.Right + 4;

            string error;
            // Returns the firms the installation knows about, or an empty list with an error text.
            // The branches below switch the combo box between a fixed list and free text on that
            // result.
            var firms = OmegaInstall.ListFirms(omegaDir, out error);
            cmbFirma.BeginUpdate();
            cmbFirma.Items.Clear();
            if (firms.Count > 0)
            {
                cmbFirma.DropDownStyle = ComboBoxStyle.DropDownList;
                foreach (var f in firms) cmbFirma.Items.Add(f);
                lblFirmHint.Text = "Firmy pripojené v Omege. Súbory na import sa ukladajú do C:\\OmegaImport\\<priečinok firmy v DATA>.";
                lblFirmHint.ForeColor = Brand.Muted;
            }
            else
            {
                // Fallback: names of subfolders under the known DATA roots, still editable, with
                // the first one selected. Auto-import is not possible in this mode.
                cmbFirma.DropDownStyle = ComboBoxStyle.DropDown;
                foreach (var n in ListFirms(omegaDir)) cmbFirma.Items.Add(n);
                if (cmbFirma.Items.Count > 0) cmbFirma.SelectedIndex = 0;
                lblFirmHint.Text = "Zoznam firiem z Omegy sa nepodarilo načítať: " + error + ". Napíšte skratku firmy (názov priečinka v DATA); import potom spustíte v Omege ručne.";
                lblFirmHint.ForeColor = Brand.Warn;
            }
            cmbFirma.EndUpdate();
            // Auto-import defaults to on only when a real firm list was read.
            // UpdateAutoImportState then also disables the box when there is no list.
            chkAutoImport.Checked = firms.Count > 0;
            UpdateAutoImportState();
            // Resetting the guard makes PreselectFirm match the current subject against the new
            // items. It runs before LoadOmegaUsers so the users belong to the preselected firm.
            firmPreselectedFor = null;
            PreselectFirm();
            LoadOmegaUsers();
            UpdateSummary();
        }

        void LoadOmegaUsers()
        {
            var firm = cmbFirma.SelectedItem as OmegaFirm;
            var path = firm != null ? firm.DbPath : null;
            var key = path ?? "";
            // Skips reloading when the selected firm's database path equals the last loaded one.
            // The second call that follows a selection change, from SelectedIndexChanged and from
            // LoadOmegaFirms, is then a no-op.
            if (key == usersLoadedFor) return;
            usersLoadedFor = key;
            string error = "";
            // error stays "" when no firm is selected, because ListUsers is not called.
            var users = firm != null ? OmegaInstall.ListUsers(firm, out error) : new List<OmegaUser>();
            string typedNow = cmbUser.Text.Trim();
            string kept = Get("OmegaUser", "").Trim();
            cmbUser.BeginUpdate();
            cmbUser.Items.Clear();
            foreach (var u in users) cmbUser.Items.Add(u.Login);
            cmbUser.EndUpdate();
            // Order of choice: the hand-typed login, then the current text if it is listed, then
            // the saved user if listed, then the first admin, then the saved user even if
            // unlisted, then the default. Example: users {a, b(admin)}, nothing typed, current
            // text "x", saved "a" gives "a".
            string selected = typedUser;
            if (selected.Length == 0 && HasLogin(users, typedNow)) selected = typedNow;
            if (selected.Length == 0 && HasLogin(users, kept)) selected = kept;
            if (selected.Length == 0)
            {
                foreach (var u in users)
                    if (u.IsAdmin) { selected = u.Login; break; }
            }
            if (selected.Length == 0) selected = kept.Length > 0 ? kept : OmegaInstall.DefaultUser;
            cmbUser.Text = selected;
            // Warns only when a firm is selected but no users came back. With no firm the normal
            // hint is shown.
            if (firm != null && users.Count == 0)
            {
                lblUserHint.Text = "napíšte prihlasovacie meno – zoznam používateľov sa nepodarilo načítať (" + error + ")";
                lblUserHint.ForeColor = Brand.Warn;
            }
            else
            {
                lblUserHint.Text = UserHint;
                lblUserHint.ForeColor = Brand.Muted;
            }
        }

        static bool HasLogin(List<OmegaUser> users, string login)
        {
            // An empty login never matches. Other logins are compared ordinally and ignore case.
            if (login.Length == 0) return false;
            foreach (var u in users)
                if (string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        void PreselectFirm()
        {
            // Runs once per chosen subject, so returning to step 3 for the same subject keeps
            // manual changes.
            if (chosen == null || chosen.Id == firmPreselectedFor) return;
            firmPreselectedFor = chosen.Id;
            // A newly chosen subject gets journal mode, and auto-import only if a firm list is
            // loaded. Typed firm names get no preselection.
            rdoJournal.Checked = true;
            bool listed = cmbFirma.DropDownStyle == ComboBoxStyle.DropDownList;
            chkAutoImport.Checked = listed;
            if (!listed) return;
            // Picks the firm whose trimmed name equals the subject name (ignoring case). Among
            // several matches it takes the one with the highest Year, so "Alfa" 2023 and "Alfa"
            // 2024 yield 2024.
            int best = -1, bestYear = int.MinValue;
            string want = (chosen.Name ?? "").Trim();
            for (int n = 0; n < cmbFirma.Items.Count; n++)
            {
                var f = cmbFirma.Items[n] as OmegaFirm;
                if (f == null || !string.Equals((f.Name ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase)) continue;
                if (f.Year > bestYear) { best = n; bestYear = f.Year; }
            }
            // With no name match, a list holding exactly one firm selects that firm. Otherwise
            // best stays -1, which clears the selection so the user must choose.
            if (best < 0 && cmbFirma.Items.Count == 1) best = 0;
            cmbFirma.SelectedIndex = best;
        }

        void UpdateAutoImportState()
        {
            // Auto-import needs a real firm list. With typed firm names the box is forced off and
            // disabled.
            bool listed = cmbFirma.DropDownStyle == ComboBoxStyle.DropDownList;
            if (!listed) chkAutoImport.Checked = false;
            chkAutoImport.Enabled = listed;
        }

        string FirmFolder()
        {
            var firm = cmbFirma.SelectedItem as OmegaFirm;
            // A listed firm uses its Folder, or its trimmed Name when Folder is empty. Otherwise
            // the typed text is used. The result becomes the pairing's firm name and the base of
            // its output folder.
            if (firm != null) return firm.Folder.Length > 0 ? firm.Folder : firm.Name.Trim();
            return cmbFirma.Text.Trim();
        }

        void ChangeOmegaDir()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Vyberte priečinok, v ktorom je nainštalovaná KROS Omega (obsahuje Intro.exe).";
                dlg.ShowNewFolderButton = false;
                if (omegaDir != null) dlg.SelectedPath = omegaDir;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string folder = dlg.SelectedPath;
                // A folder without Intro.exe is rejected with a warning, and the dialog result is
                // dropped.
                if (!File.Exists(Path.Combine(folder, "Intro.exe")))
                {
                    infoOmega.Show("V priečinku " + folder + " nie je Intro.exe. Vyberte priečinok, kde je nainštalovaná Omega (zvyčajne C:\\Omega).", Brand.Warn);
                    return;
                }
                infoOmega.Clear();
                // Stores the folder as normalized by FindDir, then reloads firms and users from
                // the new location.
                settings["OmegaDir"] = OmegaInstall.FindDir(folder);
                SaveSettings();
                LoadOmegaFirms();
            }
        }

        void BuildOverview()
        {
            pOverview = Page();
            H(pOverview, "", 22);
            P(pOverview, "", 58, 700);
            lvPairings = new ListView();
            lvPairings.View = View.Details;
            lvPairings.FullRowSelect = true;
            lvPairings.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvPairings.BorderStyle = BorderStyle.FixedSingle;
            lvPairings.Font = new Font("Segoe UI", 10f);
            lvPairings.ShowItemToolTips = true;
            lvPairings.SetBounds(28, 104, 724, 90);
            lvPairings.Columns.Add("Subjekt elnoza.si", 160);
            lvPairings.Columns.Add("Firma v Omege", 100);
            lvPairings.Columns.Add("Frekvencia", 95);
            lvPairings.Columns.Add("Čo", 125);
            lvPairings.Columns.Add("Stav", 225);
            pOverview.Controls.Add(lvPairings);

            int y = 202;
            // Adding goes straight to step 2. If no sign-in exists, LoadSubjects shows the API
            // error in that step.
            var add = new FlatButton();
            add.Text = "Pridať ďalší subjekt";
            add.SetBounds(28, y, 145, 40);
            add.Click += (s, e) => { GoTo(2); LoadSubjects(); };
            pOverview.Controls.Add(add);
            btnPull = new FlatButton();
            btnPull.Primary = false;
            btnPull.Text = "Stiahnuť a importovať";
            btnPull.SetBounds(181, y, 160, 40);
            btnPull.Click += (s, e) => PullNow();
            pOverview.Controls.Add(btnPull);
            btnImport = new FlatButton();
            btnImport.Primary = false;
            btnImport.Text = "Importovať do Omegy teraz";
            btnImport.SetBounds(301, y, 197, 40);
            btnImport.Visible = false;
            btnImport.Click += (s, e) => ImportNow();
            pOverview.Controls.Add(btnImport);
            var rm = new FlatButton();
            rm.Primary = false;
            rm.Text = "Odstrániť vybrané";
            rm.SetBounds(349, y, 136, 40);
            rm.Click += (s, e) => RemovePairing();
            pOverview.Controls.Add(rm);

            int y2 = y + 48;
            var logsBtn = new FlatButton();
            logsBtn.Primary = false;
            logsBtn.Text = "Otvoriť logy";
            logsBtn.SetBounds(28, y2, 102, 40);
            // Opens Explorer on the log folder without checking that it exists.
            logsBtn.Click += (s, e) => Process.Start("explorer.exe", Paths.LogDir);
            pOverview.Controls.Add(logsBtn);
            btnDiag = new FlatButton();
            btnDiag.Primary = false;
            btnDiag.Text = "Diagnostika";
            btnDiag.SetBounds(138, y2, 100, 40);
            btnDiag.Click += (s, e) => CollectDiagnostics();
            pOverview.Controls.Add(btnDiag);

            lblTask = new Label();
            lblTask.AutoSize = true;
            lblTask.MaximumSize = new Size(724, 0);
            lblTask.Location = new Point(28, 294);
            lblTask.Font = new Font("Segoe UI Semibold", 9.75f);
            pOverview.Controls.Add(lblTask);
            Link(pOverview, "Zastaviť / spustiť automatiku", 28, 314, () => ToggleAuto());
            infoOverview = new InfoBox();
            infoOverview.SetBounds(28, 338, 724, 54);
            pOverview.Controls.Add(infoOverview);
            // 10-second tick that drives the status-line refresh and automatic imports.
            // ShowOverview starts it.
            overviewTimer = new System.Windows.Forms.Timer();
            overviewTimer.Interval = 10 * 1000;
            overviewTimer.Tick += (s, e) => OverviewTick();
        }

        TextBox Tb(Panel p, string v, int x, int y, int w)
        {
            var t = new TextBox();
            t.Text = v;
            t.SetBounds(x, y, w, 26);
            t.Font = new Font("Segoe UI", 9.75f);
            p.Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Returns the default only when the key is missing. A stored empty string is returned as
        /// it is.
        /// </summary>
        string Get(string k, string def) => settings.ContainsKey(k) ? settings[k] : def;

        void GoTo(int s)
        {
            // Leaving the overview stops the timer, so no automatic import starts while the wizard
            // is shown.
            if (s != 4) overviewTimer.Stop();
            OfferSaveUnverified(false);
            step = s;
            PaintChips();
            pStep1.Visible = s == 1;
            pStep2.Visible = s == 2;
            pStep3.Visible = s == 3;
            pOverview.Visible = s == 4;
            // On step 1, Back appears only when pairings exist, because it returns to the
            // overview. Steps 2 and 3 always show it.
            btnBack.Visible = s == 1 ? pairings.Count > 0 : (s == 2 || s == 3);
            btnNext.Visible = s <= 3;
            if (s == 1) { RefreshAuth(); btnNext.Text = "Pokračovať"; }
            if (s == 2) { btnNext.Text = "Pokračovať"; btnNext.Enabled = lvSubjects.SelectedItems.Count > 0; }
            // Step 3 always allows Save. Preselection and the summary are refreshed for the
            // current subject.
            if (s == 3)
            {
                btnNext.Text = "Uložiť a spustiť";
                btnNext.Enabled = true;
                PreselectFirm();
                UpdateSummary();
            }
            // Step 4 delegates to ShowOverview, which repeats the page switch and also starts the
            // timer.
            if (s == 4) ShowOverview();
        }

        void ShowOverview()
        {
            // Sets step itself instead of going through GoTo, so the constructor can call it
            // directly. Its RefreshTask call queries the scheduler fully.
            step = 4;
            OfferSaveUnverified(false);
            PaintChips();
            pStep1.Visible = pStep2.Visible = pStep3.Visible = false;
            pOverview.Visible = true;
            btnBack.Visible = false;
            btnNext.Visible = false;
            RefreshPairings();
            RefreshTask();
            overviewTimer.Start();
        }

        void OnBack()
        {
            // Back on step 1 can only be clicked when pairings exist, so going to the overview is
            // safe.
            if (step == 1) { ShowOverview(); return; }
            if (step == 2) { GoTo(1); return; }
            if (step == 3) GoTo(2);
        }

        void OnNext()
        {
            if (step == 1)
            {
                // Refuses to leave step 1 until IsAuthenticated is true.
                if (!IsAuthenticated()) { infoAuth.Show("Najprv sa prihláste tlačidlom vyššie.", Brand.Warn); return; }
                GoTo(2);
                LoadSubjects();
            }
            else if (step == 2)
            {
                if (lvSubjects.SelectedItems.Count == 0) return;
                // The subject comes from the row's Tag. Rows marked as already paired can be
                // selected here, and FinishPairing rejects them.
                chosen = (Subject)lvSubjects.SelectedItems[0].Tag;
                GoTo(3);
            }
            else if (step == 3)
            {
                FinishPairing(false);
            }
        }

        void Status(string text, Color c)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = c;
        }

        bool IsAuthenticated()
        {
            // In API-key mode a stored key counts as signed in. In OAuth mode only the token
            // file's existence is checked, not whether its tokens still work.
            if (chkApiKeyMode.Checked) return Vault.HasKey();
            return File.Exists(Paths.TokenFile);
        }

        void RefreshAuth()
        {
            bool ok = IsAuthenticated();
            lblAuthState.Text = chkApiKeyMode.Checked
                ? (ok ? "Režim API kľúč: kľúč je uložený." : "Režim API kľúč: kľúč nie je uložený (rozšírené nastavenia).")
                : (ok ? "Prihlásený. Prihlásenie sa obnovuje automaticky." : "Neprihlásený.");
            lblAuthState.ForeColor = ok ? Brand.Ok : Brand.Muted;
            // In key mode browser login is disabled. Continue follows the authentication state.
            btnLogin.Enabled = !chkApiKeyMode.Checked;
            btnNext.Enabled = ok;
        }

        void DoLogin()
        {
            infoAuth.Clear();
            // The entered addresses are saved first so the following discovery and the config use
            // them.
            SaveSettings();
            try
            {
                btnLogin.Enabled = false;
                Status("Prihlasovanie v prehliadači…", Brand.Muted);
                endpoints = OAuth.Discover(txtAuth.Text.Trim(), txtDisc.Text.Trim(), txtApi.Text.Trim());
                // Progress messages from the login flow are shown in the footer status. The tokens
                // are stored through Vault before the wizard moves on.
                var tokens = OAuth.Login(endpoints, m => Status(m, Brand.Muted), 300);
                Vault.SaveTokens(tokens);
                RefreshAuth();
                Status("Prihlásenie úspešné.", Brand.Ok);
                GoTo(2);
                LoadSubjects();
            }
            catch (Exception ex)
            {
                infoAuth.Show("Prihlásenie sa nepodarilo: " + Api.Explain(ex), Brand.Bad);
                Status("", Brand.Muted);
            }
            finally
            {
                // Restores the login button according to the current mode, whether login succeeded
                // or failed.
                btnLogin.Enabled = !chkApiKeyMode.Checked;
            }
        }

        /// <summary>
        /// Returns the credential for API calls: the stored key in key mode, otherwise an access
        /// token from EnsureAccessToken. Missing credentials throw ApiException with 401, so
        /// callers show them through Api.Explain like any other API error.
        /// </summary>
        string Bearer()
        {
            if (chkApiKeyMode.Checked)
            {
                var key = Vault.LoadKey();
                if (key == null) throw new ApiException(401, "no_key", "", "Chýba API kľúč");
                return key;
            }
            var t = Vault.LoadTokens();
            if (t == null) throw new ApiException(401, "no_login", "", "Neprihlásený");
            return OAuth.EnsureAccessToken(t, m => Status(m, Brand.Muted));
        }

        void LoadSubjects()
        {
            // Starts with an empty list and Continue disabled. Selecting the first row below fires
            // SelectedIndexChanged, which turns Continue back on.
            lvSubjects.Items.Clear();
            infoSubj.Clear();
            lvSubjects.Visible = true;
            btnNext.Enabled = false;
            try
            {
                Status("Načítavam subjekty…", Brand.Muted);
                // Replaces the subjects list. The bearer is fetched first, so a missing credential
                // lands in the catch below.
                subjects = Api.Subjects(txtApi.Text.Trim(), txtPrefix.Text.Trim(), Bearer());
                if (subjects.Count == 0)
                {
                    lvSubjects.Visible = false;
                    infoSubj.Show("Váš účet nemá prístup k žiadnemu subjektu vo elnoza.si. Vlastník subjektu vám musí v nastaveniach subjektu prideliť prístup (rola Účtovník alebo vyššia). Potom kliknite na „Načítať znova“.", Brand.Warn);
                    Status("Žiadne subjekty.", Brand.Warn);
                    return;
                }
                foreach (var su in subjects)
                {
                    var it = new ListViewItem(su.Name);
                    it.SubItems.Add(su.Ico);
                    it.SubItems.Add(RoleText(su.Role));
                    it.Tag = su;
                    // Subjects that already have a pairing are greyed and labelled but stay
                    // selectable.
                    foreach (var p in pairings)
                        if (p.SubjectId == su.Id)
                        {
                            it.ForeColor = Brand.Muted;
                            it.SubItems[0].Text = su.Name + "  (už spárovaný)";
                        }
                    lvSubjects.Items.Add(it);
                }
                // Selecting the first row fires SelectedIndexChanged, which enables Continue.
                if (lvSubjects.Items.Count > 0) lvSubjects.Items[0].Selected = true;
                Status("Subjektov: " + subjects.Count + ". Vyberte jeden a pokračujte.", Brand.Ok);
            }
            catch (Exception ex)
            {
                lvSubjects.Visible = false;
                infoSubj.Show(Api.Explain(ex), Brand.Bad);
                Status("Subjekty sa nepodarilo načítať.", Brand.Bad);
            }
        }

        static string RoleText(string r)
        {
            // null and "" both map to "-". Unknown roles are shown as received, with their
            // original casing.
            switch ((r ?? "").ToLowerInvariant())
            {
                case "owner": return "Vlastník";
                case "accountant": return "Účtovník";
                case "viewer": return "Prehliadač (len čítanie)";
                case "": return "-";
                default: return r;
            }
        }

        static IEnumerable<string> ListFirms(string omegaDir)
        {
            // Omega drží firmy v DATA podpriečinkoch nezávisle od miesta inštalácie, C:\Omega je len predvolené miesto.
            var result = new List<string>();
            // Roots are searched in order: the given installation's DATA folder first, then two
            // fixed locations. A folder name found under an earlier root wins.
            var roots = new List<string>();
            if (!string.IsNullOrEmpty(omegaDir)) roots.Add(Path.Combine(omegaDir, "DATA"));
            roots.Add("C:\\Omega\\DATA");
            roots.Add("C:\\apps\\Omega\\DATA");
            var seenRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                try
                {
                    // GetFullPath normalizes the root, so when the given installation is one of
                    // the fixed locations its DATA folder is scanned only once.
                    if (!seenRoots.Add(Path.GetFullPath(root))) continue;
                    if (!Directory.Exists(root)) continue;
                    foreach (var dir in Directory.GetDirectories(root))
                    {
                        string name = Path.GetFileName(dir);
                        // Names are deduplicated ignoring case, so "ABC" under two roots appears
                        // once.
                        if (seenNames.Add(name)) result.Add(name);
                    }
                }
                catch { }
            }
            return result;
        }

        int Minutes()
        {
            // Index -1 and index 1 both fall to the default of 30.
            switch (cmbFreq.SelectedIndex)
            {
                case 0: return 15;
                case 2: return 60;
                case 3: return 120;
                default: return 30;
            }
        }

        /// <summary>
        /// Any value other than 15, 60 or 120 is shown as 30 minutes.
        /// </summary>
        static string FreqText(int m) => m == 60 ? "každú hodinu" : m == 15 ? "každých 15 min" : m == 120 ? "každé 2 hodiny" : "každých 30 min";

        static string Sanitize(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s)
            {
                // Keeps only ASCII letters and digits and replaces everything else with '_'.
                // "Firma s.r.o." becomes "Firma_s_r_o_", a letter with a diacritic becomes '_',
                // and "" stays "".
                if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(ch);
                else sb.Append('_');
            }
            return sb.ToString();
        }

        void UpdateSummary()
        {
            if (chosen == null) return;
            string firm = FirmFolder();
            // In invoice mode the parts are joined with " + " only when both are checked. Both
            // checked gives "odoslané + došlé", and only received gives "došlé".
            string what = rdoInvoices.Checked
                ? (chkIssued.Checked ? "odoslané" : "") + (chkIssued.Checked && chkReceived.Checked ? " + " : "") + (chkReceived.Checked ? "došlé" : "")
                : "zaúčtované doklady (druhy dokladov podľa nastavení prenosu do Omegy vo elnoza.si)";
            // The folder shown here uses the same Sanitize call as the pairing's OutDir, so the
            // preview matches the folder that will be created.
            lblSummary.Text = "Zhrnutie:  " + chosen.Name + "  →  " + (firm.Length > 0 ? firm : "(vyberte firmu)") + ",  " + FreqText(Minutes()) + ",  " + what + (chkAutoImport.Checked ? ",  automatický import do Omegy" : "") + ".  Priečinok: C:\\OmegaImport\\" + Sanitize(firm);
        }

        void FinishPairing(bool skipVerify)
        {
            // Ignored while a verification is running, so the same pairing cannot be submitted
            // twice.
            if (verifying) return;
            infoOmega.Clear();
            OfferSaveUnverified(false);
            var firm = cmbFirma.SelectedItem as OmegaFirm;
            string omegaFirm = FirmFolder();
            if (omegaFirm.Length == 0) { infoOmega.Show("Vyberte alebo napíšte firmu v Omege.", Brand.Warn); return; }
            if (rdoInvoices.Checked && !chkIssued.Checked && !chkReceived.Checked)
            { infoOmega.Show("Vyberte aspoň odoslané alebo došlé faktúry.", Brand.Warn); return; }
            // One pairing per subject: an existing pairing must be removed in the overview first.
            foreach (var existing in pairings)
                if (existing.SubjectId == chosen.Id)
                { infoOmega.Show("Subjekt „" + chosen.Name + "“ už je spárovaný. Odstráňte staré párovanie v prehľade, ak ho chcete zmeniť.", Brand.Warn); return; }
            string user = cmbUser.Text.Trim();
            // Auto-import is on only for a firm picked from a real list with the checkbox enabled
            // and checked. Typed firm names never auto-import.
            bool auto = firm != null && chkAutoImport.Enabled && chkAutoImport.Checked;
            if (auto && user.Length == 0)
            {
                infoOmega.Show("Zadajte používateľa Omegy.", Brand.Warn);
                return;
            }
            var p = new Pairing();
            p.SubjectId = chosen.Id;
            p.SubjectName = chosen.Name;
            p.OmegaFirm = omegaFirm;
            p.EveryMinutes = Minutes();
            p.Mode = ChosenMode();
            p.Issued = chkIssued.Checked;
            p.Received = chkReceived.Checked;
            // The output folder is the sanitized firm name under the fixed import root, the same
            // value UpdateSummary shows.
            p.OutDir = Path.Combine("C:\\OmegaImport", Sanitize(omegaFirm));
            // Left empty, so ImportsItself decides from AutoImport alone for pairings made here.
            p.AutoImportBat = "";
            p.OmegaFirmId = firm != null ? firm.Id : "";
            p.OmegaDbPath = ((firm != null ? firm.DbPath : null) ?? "").Trim();
            p.OmegaUser = user;
            p.AutoImport = auto;
            // Only auto-importing pairings with a known firm id get verified. Saving without
            // verification and manual-import pairings go straight to SavePairing, marked
            // unverified.
            if (auto && p.OmegaFirmId.Length > 0 && !skipVerify)
            {
                // A non-null message means the check cannot run now, for example because of the
                // open-firm rules. The user sees why and can still save without verification.
                string block = OmegaInstall.ImportBlockedBy(p.OmegaDbPath, firm.Name, ImportWhileOpen);
                if (block != null)
                {
                    infoOmega.Show(block, Brand.Warn);
                    OfferSaveUnverified(true);
                    return;
                }
                StartVerify(p, firm.Name);
                return;
            }
            SavePairing(p, false);
        }

        void StartVerify(Pairing pairing, string firmName)
        {
            verifying = true;
            SetStep3Inputs(false);
            Status("Overujem používateľa v Omege…", Brand.Muted);
            infoOmega.Show("Overujem používateľa " + pairing.OmegaUser + " vo firme " + firmName + "… Omega spustí prázdny import, trvá to niekoľko sekúnd.", Brand.Muted);
            // The folder and flag are copied into locals before Task.Run, so the worker does not
            // read form fields or settings while the UI thread may change them.
            string dir = omegaDir;
            bool importWhileOpen = ImportWhileOpen;
            Task.Run(() =>
            {
                OmegaProbeResult result;
                try
                {
                    result = OmegaInstall.VerifyUser(dir, pairing.OmegaFirmId, pairing.OmegaDbPath, firmName, pairing.OmegaUser, importWhileOpen, 60000);
                }
                catch (Exception ex)
                {
                    // An exception becomes a failed result, so VerifyFinished always receives
                    // something to show.
                    result = OmegaProbeResult.Fail("Používateľa sa nepodarilo overiť (" + ex.Message + ").");
                }
                try
                {
                    // Results are dropped if the form is gone. The catch covers a handle destroyed
                    // between the check and BeginInvoke.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() => VerifyFinished(result, pairing, firmName)));
                }
                catch { }
            });
        }

        void VerifyFinished(OmegaProbeResult result, Pairing pairing, string firmName)
        {
            // The flag is cleared before the disposed check, so the guard never stays set.
            verifying = false;
            if (IsDisposed) return;
            SetStep3Inputs(true);
            Status("", Brand.Muted);
            // If the user left step 3 meanwhile, the result is discarded and nothing is saved.
            if (step != 3) return;
            if (result.Status == OmegaProbeStatus.Ok)
            {
                SavePairing(pairing, true);
                return;
            }
            // An unknown user is a hard error with no save-without-verification offer. Any other
            // non-OK status offers that option.
            if (result.Status == OmegaProbeStatus.InvalidUser)
            {
                infoOmega.Show("Používateľ '" + pairing.OmegaUser + "' vo firme " + firmName + " neexistuje. Vyberte e-mail KROS účtu zo zoznamu alebo zadajte presné prihlasovacie meno.", Brand.Bad);
                return;
            }
            infoOmega.Show(result.Message, Brand.Warn);
            OfferSaveUnverified(true);
        }

        void SetStep3Inputs(bool enabled)
        {
            cmbFirma.Enabled = enabled;
            cmbUser.Enabled = enabled;
            cmbFreq.Enabled = enabled;
            rdoJournal.Enabled = enabled;
            rdoInvoices.Enabled = enabled;
            lnkOmegaDir.Enabled = enabled;
            // Re-enabling keeps the mode and firm-list rules: issued/received only in invoice
            // mode, and auto-import only with a listed firm.
            chkIssued.Enabled = enabled && rdoInvoices.Checked;
            chkReceived.Enabled = enabled && rdoInvoices.Checked;
            chkAutoImport.Enabled = enabled && cmbFirma.DropDownStyle == ComboBoxStyle.DropDownList;
            btnNext.Enabled = enabled;
            btnBack.Enabled = enabled;
        }

        void OfferSaveUnverified(bool on)
        {
            // Returns early when nothing changes. Otherwise it narrows the status label from 420
            // to 316 pixels so it ends at x 344, before the button at 352.
            if (btnSaveUnverified == null || btnSaveUnverified.Visible == on) return;
            btnSaveUnverified.Visible = on;
            lblStatus.Width = on ? 316 : 420;
        }

        // Keď používateľ zmení čo sa prenáša (faktúry ↔ zaúčtované doklady), starý súbor opačného režimu by ho v
        // Omege importoval napriek nastaveniu na konektore — preto sa takýto už existujúci súbor presunie preč.
        static int ParkForeignModeFiles(Pairing pairing)
        {
            try
            {
                // A missing or empty output folder means there is nothing to move.
                if (string.IsNullOrEmpty(pairing.OutDir) || !Directory.Exists(pairing.OutDir)) return 0;
                string target = null;
                int moved = 0;
                // Only top-level files matching elnoza_*.txt are examined. The extension is
                // checked again because a three-letter search pattern on Windows also matches
                // longer extensions such as .txt1.
                foreach (var file in Directory.GetFiles(pairing.OutDir, "elnoza_*.txt", SearchOption.TopDirectoryOnly))
                {
                    if (!Path.GetExtension(file).Equals(".txt", StringComparison.OrdinalIgnoreCase)) continue;
                    // A file with a .LOG file of the same name next to it is left in place.
                    if (File.Exists(Path.ChangeExtension(file, ".LOG"))) continue;
                    string mode = ImportFileMode(file);
                    // Files whose mode cannot be read, or whose mode equals the pairing's mode,
                    // stay where they are.
                    if (mode.Length == 0 || mode == pairing.Mode) continue;
                    if (target == null)
                    {
                        // The park folder is created lazily, on the first foreign file only, and
                        // named with a minute timestamp, so one call puts all its moves in one
                        // folder.
                        target = Path.Combine(pairing.OutDir, "_odlozene_" + DateTime.Now.ToString("yyyyMMdd_HHmm"));
                        Directory.CreateDirectory(target);
                    }
                    File.Move(file, Path.Combine(target, Path.GetFileName(file)));
                    moved++;
                }
                return moved;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as 0 moved, and pairing creation goes on.
                LogUi("park foreign mode files", ex);
                return 0;
            }
        }

        static string ImportFileMode(string path)
        {
            // Reads the file as code page 1250, line by line, and stops at the first line that
            // starts with either marker.
            foreach (string line in File.ReadLines(path, Encoding.GetEncoding(1250)))
            {
                if (line.StartsWith("R00\tT00", StringComparison.Ordinal)) return Pairing.ModeJournal;
                if (line.StartsWith("R00\tT01", StringComparison.Ordinal)) return Pairing.ModeInvoices;
            }
            // Files without either marker return "", which ParkForeignModeFiles leaves untouched.
            return "";
        }

        void SavePairing(Pairing pairing, bool verified)
        {
            string user = pairing.OmegaUser ?? "";
            // Foreign-mode files are moved before the pairing is stored, so the new mode never
            // sees them.
            int moved = ParkForeignModeFiles(pairing);
            pairings.Add(pairing);
            Pairing.SaveAll(pairings);
            if (user.Length > 0) settings["OmegaUser"] = user;
            if (omegaDir != null) settings["OmegaDir"] = omegaDir;
            // Clears the hand-typed login so it does not carry over to the next pairing.
            typedUser = "";
            WriteConfig();
            SaveSettings();
            // The task runs at the shortest interval of all pairings, capped at 120. Pairings with
            // 30 and 15 give 15, and a single 60 gives 60.
            int minutes = 120;
            foreach (var p in pairings) if (p.EveryMinutes < minutes) minutes = p.EveryMinutes;
            int rc = Scheduler.Register(minutes);
            ShowOverview();
            string extra = (verified ? "Používateľ overený. " : "") +
                (moved > 0 ? moved + " starších súborov iného režimu odložených do " + pairing.OutDir + @"\_odlozene_… " : "");
            // rc 0 means the task was registered. Any other code keeps the pairing and tells the
            // user to restart the task with elevated rights.
            if (rc == 0)
                infoOverview.Show(extra + "Párovanie uložené a automatika beží (" + FreqText(minutes) + "). Prvé sťahovanie prebehne do niekoľkých minút; výsledok nájdete v logoch.", Brand.Ok);
            else
                infoOverview.Show(extra + "Párovanie uložené, ale naplánovanú úlohu sa nepodarilo vytvoriť (kód " + rc + "). Spustite konektor ako správca a kliknite na „Zastaviť / spustiť automatiku“.", Brand.Warn);
            if (verified) Status("Používateľ " + user + " overený v Omege.", Brand.Ok);
        }

        static string PairingState(Pairing p, out string full)
        {
            full = "";
            try
            {
                // State file name built from SubjectId with every character outside A–Z, a–z, 0–9,
                // '_' and '-' replaced: "ab/c d" gives pairing_ab_c_d.json.
                string f = Path.Combine(Paths.Home, "state", "pairing_" + Regex.Replace(p.SubjectId, "[^A-Za-z0-9_-]", "_") + ".json");
                if (!File.Exists(f)) { full = "zatiaľ nebežalo"; return full; }
                var st = Json.Parse(File.ReadAllText(f, Encoding.UTF8));
                string err = Json.Str(st, "lastError");
                string last = Json.Str(st, "lastRun");
                string info = Json.Str(st, "lastImportInfo");
                // A stored error takes precedence over the OK line. A lastRun that does not parse
                // yields a plain "OK".
                if (err.Length > 0)
                    full = "⚠ " + err;
                else
                {
                    DateTime dt;
                    full = DateTime.TryParse(last, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)
                        ? "OK · " + dt.ToLocalTime().ToString("dd.MM. HH:mm")
                        : "OK";
                }
                if (info.Length > 0) full += " · import: " + info;
                // The column text is cut to 45 characters: a longer text keeps 44 plus "…". The
                // full text goes to the row tooltip. Any read or parse failure yields "".
                return full.Length > 45 ? full.Substring(0, 44) + "…" : full;
            }
            catch { return ""; }
        }

        void RefreshPairings()
        {
            lvPairings.Items.Clear();
            foreach (var p in pairings)
            {
                var it = new ListViewItem(p.SubjectName);
                it.SubItems.Add(p.OmegaFirm);
                it.SubItems.Add(FreqText(p.EveryMinutes));
                it.SubItems.Add(ModeText(p));
                string full;
                string state = PairingState(p, out full);
                it.SubItems.Add(state);
                it.ToolTipText = full;
                // Rows whose state starts with the warning sign are shown in the error colour.
                if (state.StartsWith("⚠")) it.ForeColor = Brand.Bad;
                it.Tag = p;
                lvPairings.Items.Add(it);
            }
        }

        void RefreshTask(bool quick = false)
        {
            // The timer's quick refresh queries the scheduler at most once a minute. Explicit
            // refreshes always query it. The pending counts below are recounted every time.
            if (!quick || (DateTime.Now - taskCheckedAt).TotalSeconds >= 60)
            {
                taskExists = Scheduler.Exists();
                taskUser = taskExists ? Scheduler.Principal(out taskLogon) : "";
                taskCheckedAt = DateTime.Now;
            }
            int pending = PendingTotal();
            int autoPending = PendingAutoImport();
            string why;
            int importable = PendingImportableNow(out why);
            string text = taskExists ? "●  Automatika beží" : "○  Automatika je zastavená";
            if (taskExists && taskUser.Length > 0)
            {
                text += taskLogon == "InteractiveToken"
                    ? " (kým je prihlásený " + taskUser + ")"
                    : " (účet " + taskUser + ")";
                // Warns when the task belongs to a different account name than the one running the
                // form.
                if (!SameAccount(taskUser, Environment.UserDomainName + "\\" + Environment.UserName))
                    text += " ⚠ konektor teraz beží ako " + Environment.UserName + ", úloha patrí inému účtu";
            }
            if (pending > 0)
            {
                text += "  ·  čaká na import do Omegy: " + pending + " súborov";
                // Example: 5 pending, 3 in auto-import pairings, all 3 importable gives "…5
                // súborov – importuje sa automaticky; 2 naimportujte v Omege ručne…". If 1 of the
                // 3 were blocked, it would say 2 import automatically and 1 waits, with the
                // reasons.
                if (autoPending > 0 && importable == autoPending)
                    text += DateTime.Now < nextAutoImport
                        ? " – ďalší automatický pokus o " + nextAutoImport.ToString("HH:mm") + ", alebo kliknite „Stiahnuť a importovať“"
                        : " – importuje sa automaticky";
                else if (autoPending > 0 && importable > 0)
                    text += " – " + importable + " sa importuje automaticky, " + (autoPending - importable) + " čaká (" + why + ")";
                else if (autoPending > 0)
                    text += " – " + why;
                if (pending > autoPending)
                    text += (autoPending > 0 ? "; " : " – ") + (pending - autoPending) + " naimportujte v Omege ručne (Firma → Import)";
            }
            lblTask.Text = text;
            lblTask.ForeColor = taskExists ? Brand.Ok : Brand.Muted;
        }

        static bool SameAccount(string a, string b)
        {
            string name = a.Substring(a.LastIndexOf('\\') + 1), other = b.Substring(b.LastIndexOf('\\') + 1);
            return string.Equals(name, other, StringComparison.OrdinalIgnoreCase);
        }

        string PullSummary(out bool hasError, bool withPull = true)
        {
            hasError = false;
            var lines = new List<string>();
            foreach (var p in pairings)
            {
                try
                {
                    string f = Path.Combine(Paths.Home, "state", "pairing_" + Regex.Replace(p.SubjectId, "[^A-Za-z0-9_-]", "_") + ".json");
                    // Pairings that have not run yet have no state file and add no line.
                    if (!File.Exists(f)) continue;
                    var st = Json.Parse(File.ReadAllText(f, Encoding.UTF8));
                    // withPull false, used after an import, leaves out the download info so only
                    // import results and errors appear.
                    string pull = withPull ? Json.Str(st, "lastPullInfo") : "";
                    string imp = Json.Str(st, "lastImportInfo");
                    string err = Json.Str(st, "lastError");
                    // Any pairing with a stored error sets hasError, which callers use to choose
                    // the warning colour.
                    if (err.Length > 0) hasError = true;
                    string all = pull
                        + (pull.Length > 0 && imp.Length > 0 ? "\n" : "")
                        + (imp.Length > 0 ? "import: " + imp : "")
                        + (err.Length > 0 ? "\n⚠ " + err : "");
                    if (all.Length > 0) lines.Add(p.SubjectName + ": " + all);
                }
                catch (Exception ex) { LogUi("pull summary", ex); }
            }
            return string.Join("\n", lines.ToArray());
        }

        void CompletePairingDbPaths()
        {
            try
            {
                var dir = OmegaInstall.FindDir(Get("OmegaDir", ""));
                string message;
                // The pairings and config are saved only when at least one database path was
                // actually filled.
                if (Pairing.FillMissingDbPaths(pairings, dir, out message) > 0)
                {
                    Pairing.SaveAll(pairings);
                    WriteConfig();
                }
            }
            catch (Exception ex) { LogUi("complete pairing db paths", ex); }
        }

        string ImportBlock(Pairing p)
        {
            // The checks run in order and null means the import may run. A running batch import
            // blocks even when importing into open firms is allowed.
            if (OmegaInstall.IsBatchImportRunning()) return "prebieha iný import do Omegy";
            if (ImportWhileOpen) return null;
            // SQL-backed firm databases are never blocked by the open-firm rule.
            if (OmegaInstall.IsSqlDatabase(p.OmegaDbPath)) return null;
            // Without a stored path, or with a path that no longer exists, the specific firm
            // cannot be checked. The import is then blocked only if the program is running at all.
            if (string.IsNullOrEmpty(p.OmegaDbPath))
            {
                if (!OmegaInstall.IsRunning()) return null;
                return "Omega beží " + OmegaInstall.RunningSessionNote()
                    + " (párovanie " + p.SubjectName + " nemá uloženú databázu firmy – zatvorte Omegu, alebo párovanie pridajte znova)";
            }
            if (!OmegaInstall.FirmDbExists(p.OmegaDbPath))
            {
                if (!OmegaInstall.IsRunning()) return null;
                return "Omega beží " + OmegaInstall.RunningSessionNote()
                    + " (databáza firmy " + p.OmegaFirm + " už nie je na uloženej ceste – zatvorte Omegu, alebo párovanie pridajte znova)";
            }
            // With a valid path, the import is blocked only while that firm is open.
            if (!OmegaInstall.IsFirmOpen(p.OmegaDbPath)) return null;
            return "firma " + p.OmegaFirm + " je v Omege otvorená, import prebehne po jej zatvorení";
        }

        int PendingImportableNow(out string why)
        {
            int n = 0;
            var reasons = new List<string>();
            foreach (var p in pairings)
            {
                // Counts only pairings that import on their own. Blocked pairings add their reason
                // once. Example: pairings A (3 pending, free) and B (2 pending, open) return 3
                // with B's reason in why.
                if (!ImportsItself(p)) continue;
                int pending = p.Pending();
                if (pending == 0) continue;
                var block = ImportBlock(p);
                if (block != null)
                {
                    if (!reasons.Contains(block)) reasons.Add(block);
                    continue;
                }
                n += pending;
            }
            why = string.Join("; ", reasons.ToArray());
            return n;
        }

        /// <summary>
        /// A pairing imports by itself when its AutoImport flag is set or when it carries a
        /// non-empty AutoImportBat.
        /// </summary>
        static bool ImportsItself(Pairing p) => p.AutoImport || !string.IsNullOrEmpty(p.AutoImportBat);

        int PendingTotal()
        {
            int n = 0;
            foreach (var p in pairings) n += p.Pending();
            return n;
        }

        void ToggleAuto()
        {
            // Acts as a toggle based on whether the task exists now, not on the cached taskExists.
            if (Scheduler.Exists())
            {
                Scheduler.Unregister();
                infoOverview.Show("Automatika zastavená. Súbory sa už nebudú sťahovať, kým ju znova nespustíte.", Brand.Muted);
            }
            else
            {
                if (pairings.Count == 0) { infoOverview.Show("Najprv pridajte aspoň jedno párovanie.", Brand.Warn); return; }
                // Restarting rewrites the config first and uses the same shortest-interval rule
                // (capped at 120) as SavePairing.
                WriteConfig();
                int minutes = 120;
                foreach (var p in pairings) if (p.EveryMinutes < minutes) minutes = p.EveryMinutes;
                int rc = Scheduler.Register(minutes);
                infoOverview.Show(rc == 0 ? "Automatika spustená (" + FreqText(minutes) + ")." : "Úlohu sa nepodarilo vytvoriť (kód " + rc + "). Skúste spustiť ako správca.", rc == 0 ? Brand.Ok : Brand.Warn);
            }
            // The full refresh re-queries the scheduler at once, so the status line reflects the
            // toggle.
            RefreshTask();
        }

        void PullNow()
        {
            if (busy) return;
            if (pairings.Count == 0) { infoOverview.Show("Najprv pridajte aspoň jedno párovanie.", Brand.Warn); return; }
            busy = true;
            try
            {
                WriteConfig();
                SaveSettings();
                infoOverview.Show("Sťahujem pre " + pairings.Count + " párovaní…", Brand.Muted);
                // Lets the "downloading" message paint before RunBridgeOnce runs synchronously on
                // the UI thread.
                Application.DoEvents();
                // The pull passes (true, false); the background import in StartImport passes
                // (false, true).
                int code = Program.RunBridgeOnce(true, false);
                RefreshPairings();
                RefreshTask();
                bool hasError;
                string detail = PullSummary(out hasError);
                // Red for a non-zero exit code, orange for a clean exit where some pairing reports
                // an error, green otherwise.
                string head = code == 0
                    ? (hasError ? "Sťahovanie dokončené, párovanie hlási chybu:\n" : "Sťahovanie dokončené bez chýb.\n")
                    : "Sťahovanie skončilo s chybou (kód " + code + ").\n";
                string tail = code == 0
                    ? (detail.Length > 0 ? detail : "Súbory sú pripravené pre Omegu v C:\\OmegaImport.")
                    : detail + "\nPodrobnosti sú v logoch (tlačidlo Otvoriť logy).";
                infoOverview.Show(head + tail, code != 0 ? Brand.Bad : (hasError ? Brand.Warn : Brand.Ok));
            }
            catch (Exception ex)
            {
                LogUi("pull", ex);
                infoOverview.Show("Sťahovanie sa nepodarilo spustiť: " + ex.Message + " Podrobnosti sú v logoch.", Brand.Bad);
            }
            finally
            {
                // busy is cleared even after an exception so later pulls and imports are not
                // locked out.
                busy = false;
            }
        }

        void ImportNow() => StartImport(false);

        void StartImport(bool fromTimer)
        {
            if (busy) return;
            // Checks run from cheapest to most specific. Timer calls stay silent, while button
            // calls explain why nothing happens.
            int total = PendingTotal();
            int autoPending = PendingAutoImport();
            if (total == 0)
            {
                if (!fromTimer) infoOverview.Show("Nič nečaká na import.", Brand.Muted);
                return;
            }
            if (autoPending == 0)
            {
                if (!fromTimer) infoOverview.Show("Čakajúce súbory patria párovaniu bez automatického importu – naimportujte ich v Omege (Firma → Import → Import z textového súboru).", Brand.Warn);
                return;
            }
            string why;
            if (PendingImportableNow(out why) == 0)
            {
                if (!fromTimer) infoOverview.Show("Import teraz nemôže prebehnúť: " + why + ".", Brand.Warn);
                return;
            }
            try
            {
                WriteConfig();
            }
            catch (Exception ex)
            {
                LogUi("write config", ex);
                // A config that cannot be written postpones the next automatic attempt by 10
                // minutes.
                nextAutoImport = DateTime.Now.AddSeconds(600);
                infoOverview.Show("Konfiguráciu sa nepodarilo zapísať: " + ex.Message, Brand.Bad);
                return;
            }
            busy = true;
            SetOverviewButtons(false);
            infoOverview.Show("Importujem do Omegy…", Brand.Muted);
            // A background thread, so an import still running when the app exits does not keep the
            // process alive. autoPending is captured to judge progress in ImportFinished.
            var thread = new System.Threading.Thread(() =>
            {
                int code;
                Exception error = null;
                // An exception becomes code -2 plus the error, which ImportFinished reports.
                try { code = Program.RunBridgeOnce(false, true); }
                catch (Exception ex) { code = -2; error = ex; }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() => ImportFinished(code, autoPending, error)));
                }
                catch { }
            }) { IsBackground = true };
            thread.Start();
        }

        void ImportFinished(int code, int pendingBefore, Exception error)
        {
            busy = false;
            if (IsDisposed) return;
            SetOverviewButtons(true);
            try
            {
                RefreshPairings();
                RefreshTask();
            }
            catch (Exception ex) { LogUi("refresh after import", ex); }
            int remaining = PendingAutoImport();
            if (error != null)
            {
                LogUi("import", error);
                infoOverview.Show("Import sa nepodarilo spustiť: " + error.Message + " Podrobnosti sú v logoch.", Brand.Bad);
            }
            else
            {
                bool hasError;
                string detail = PullSummary(out hasError, false);
                string head = code == 0
                    ? (hasError ? "Import do Omegy dokončený, párovanie hlási chybu:" : "Import do Omegy dokončený.")
                    : "Import skončil s chybou (kód " + code + ").";
                infoOverview.Show(head + "\n" + (detail.Length > 0 ? detail : "Podrobnosti sú v logoch."), code != 0 ? Brand.Bad : (hasError ? Brand.Warn : Brand.Ok));
            }
            // The next automatic attempt comes after 60 s when the import made progress, otherwise
            // after 600 s. Example: 4 files before, code 0, 1 left gives 60 s; 4 left, a non-zero
            // code or an error gives 600 s.
            nextAutoImport = DateTime.Now.AddSeconds(error != null || code != 0 || remaining >= pendingBefore ? 600 : 60);
        }

        void SetOverviewButtons(bool enabled)
        {
            // Null checks allow this to run even before the overview buttons exist.
            if (btnPull != null) btnPull.Enabled = enabled;
            if (btnImport != null) btnImport.Enabled = enabled;
        }

        int PendingAutoImport()
        {
            int n = 0;
            foreach (var p in pairings)
                if (ImportsItself(p)) n += p.Pending();
            return n;
        }

        void CollectDiagnostics()
        {
            if (diagnosing) return;
            diagnosing = true;
            btnDiag.Enabled = false;
            infoOverview.Show("Zbieram diagnostiku…", Brand.Muted);
            Task.Run(() =>
            {
                string zip = null;
                Exception error = null;
                // Collection runs off the UI thread. The zip path or the error comes back through
                // BeginInvoke, the same pattern as verification.
                try { zip = Diagnostics.Collect(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() => DiagnosticsFinished(zip, error)));
                }
                catch { }
            });
        }

        void DiagnosticsFinished(string zip, Exception error)
        {
            diagnosing = false;
            if (IsDisposed) return;
            btnDiag.Enabled = true;
            if (error != null)
            {
                LogUi("diagnostics", error);
                infoOverview.Show("Diagnostiku sa nepodarilo vytvoriť: " + error.Message + " Podrobnosti sú v logoch.", Brand.Bad);
                return;
            }
            infoOverview.Show("Diagnostika je uložená: " + zip + " – tento súbor pošlite podpore elnoza.si.", Brand.Ok);
            // Explorer's /select switch opens the folder with the new zip highlighted. A failure
            // to start Explorer is only logged.
            try { Process.Start("explorer.exe", "/select,\"" + zip + "\""); }
            catch (Exception ex) { LogUi("open diagnostics", ex); }
        }

        void OverviewTick()
        {
            // Does nothing while another job runs or while the wizard is shown.
            if (busy || step != 4) return;
            try
            {
                RefreshTask(true);
                // An automatic import starts only after the back-off time has passed and when at
                // least one pending file is not blocked.
                if (DateTime.Now >= nextAutoImport)
                {
                    string why;
                    if (PendingImportableNow(out why) > 0) StartImport(true);
                }
            }
            catch (Exception ex)
            {
                // An unexpected error postpones automatic imports by 10 minutes, so the tick does
                // not fail every 10 seconds.
                nextAutoImport = DateTime.Now.AddSeconds(600);
                LogUi("overview tick", ex);
                infoOverview.Show("Automatický import zlyhal: " + ex.Message + " Podrobnosti sú v logoch.", Brand.Bad);
            }
        }

        static void LogUi(string what, Exception ex)
        {
            try
            {
                // Appends to a daily file named gui_yyyyMMdd.log. Failures while logging are
                // swallowed so logging never raises a new error.
                File.AppendAllText(Path.Combine(Paths.LogDir, "gui_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + what + ": " + (ex == null ? null : ex.ToString()) + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }
        }

        void AdoptScheduledTask()
        {
            string task = Scheduler.CurrentCommand();
            string me = Assembly.GetExecutingAssembly().Location;
            // No task, or a task already running this executable (path compared ignoring case),
            // needs no change.
            if (task == null || string.Equals(task, me, StringComparison.OrdinalIgnoreCase)) return;
            int minutes = 120;
            foreach (var p in pairings) if (p.EveryMinutes < minutes) minutes = p.EveryMinutes;
            // Re-registers the task at the shortest interval and, when that returns 0, reports
            // that the task now runs this program.
            if (Scheduler.Register(minutes) == 0) Status("Naplánovaná úloha odteraz spúšťa tento program: " + me, Brand.Ok);
        }

        void RemovePairing()
        {
            if (lvPairings.SelectedItems.Count == 0) { infoOverview.Show("Vyberte párovanie v zozname.", Brand.Warn); return; }
            var p = (Pairing)lvPairings.SelectedItems[0].Tag;
            // The pairing is removed from the list, storage and config together. Removing the last
            // one also unregisters the task.
            pairings.Remove(p);
            Pairing.SaveAll(pairings);
            WriteConfig();
            RefreshPairings();
            infoOverview.Show("Párovanie odstránené: " + p.SubjectName, Brand.Muted);
            if (pairings.Count == 0)
            {
                Scheduler.Unregister();
                RefreshTask();
            }
        }

        string Mode() => chkApiKeyMode.Checked ? "apikey" : "oauth";

        string TokenEndpointFromStore()
        {
            var t = Vault.LoadTokens();
            // Empty when no tokens are stored; WriteConfig uses this when this session did no
            // discovery.
            return t == null ? "" : Json.Str(t, "token_endpoint");
        }

        void WriteConfig()
        {
            // Uses the current text-box values rather than the saved settings, and the freshly
            // discovered token endpoint when available. The installation folder is "" when none is
            // found.
            ConfigWriter.Write(txtApi.Text.Trim(), txtPrefix.Text.Trim(), Mode(), endpoints != null ? endpoints.Token : TokenEndpointFromStore(), OAuth.ClientId, OmegaInstall.FindDir(Get("OmegaDir", ""))??"",
                Get("AutoImportPrepocty", "1") != "0", ImportWhileOpen, pairings);
        }

        void SaveSettings()
        {
            settings["Api"] = txtApi.Text.Trim();
            settings["Auth"] = txtAuth.Text.Trim();
            settings["Disc"] = txtDisc.Text.Trim();
            settings["Prefix"] = txtPrefix.Text.Trim();
            settings["Mode"] = Mode();
            string user = cmbUser.Text.Trim();
            // A blank user box never erases the saved user.
            if (user.Length > 0) settings["OmegaUser"] = user;
            Settings.Save(settings);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (diagnosing)
            {
                infoOverview.Show("Zbieram diagnostiku, počkajte na jej dokončenie a zavrite okno znova.", Brand.Warn);
                // Closing is cancelled while diagnostics are being collected, so the pending
                // result always has a form to report to.
                e.Cancel = true;
                return;
            }
            overviewTimer.Stop();
            // Settings are saved on close, and a save failure never blocks closing.
            try { SaveSettings(); } catch { }
            base.OnFormClosing(e);
        }
    }
}
