/*
 * A Windows Forms start window that both offers this machine for remote control and starts
 * outgoing control sessions. On construction it loads settings, builds a two-card layout, attempts
 * a background service install, and registers with a rendezvous relay whose state changes and
 * incoming connections are marshalled onto the UI thread. Each incoming connection is wrapped in a
 * NetworkManager whose packets drive a host-side handshake: rate-limit check, then either a
 * signing challenge for a stored trusted key or a consent dialog, and only a fresh, device-matched
 * consent lets the password check run. An opened session hides this form and hands the host
 * network, or the typed partner ID and password, to a MainForm; closing that form brings this one
 * back with its pending state reset.
 */
using ALROLIA.Core;
using Sentry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;

namespace ALROLIA.Client
{
    /// <summary>
    /// Start window and host-side handshake controller. One host connection at a time lives in
    /// _hostNetwork, and the pending-viewer and consent fields describe only that connection until
    /// a session opens or a newer connection replaces it.
    /// </summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// txtMyID shows this device's ID, and the two partner boxes hold what the viewer types
        /// before ConnectViewer reads them.
        /// </summary>
        private TextBox txtMyID, txtPartnerID, txtPartnerPass;
        private Label lblMyPasswordDisplay;
        private Button btnConnect, btnRegenPassword;
        private Label lblStatus, lblServerInfo;
        private Label _lblEncrypted;
        private Panel _statusBanner;
        private Panel _recentList;
        /// <summary>
        /// The connection currently being negotiated as host. It is replaced by each new incoming
        /// session, passed to MainForm when access is granted, and set to null when that session
        /// ends.
        /// </summary>
        private NetworkManager? _hostNetwork;
        /// <summary>
        /// Relay registration that keeps this device reachable and delivers incoming sessions;
        /// disposed when the form closes.
        /// </summary>
        private RelayControlClient? _relay;
        /// <summary>
        /// True from OpenSession until the MainForm closes; BeginHostSession refuses new
        /// connections while it is set, and the Online status text depends on it.
        /// </summary>
        private bool _sessionInProgress;
        private AppSettings _settings;
        /// <summary>
        /// Claims from the latest ConnectionRequest, read again when its TrustProof or
        /// AuthenticationResponse arrives.
        /// </summary>
        private string? _pendingViewerId;
        private string? _pendingViewerName;
        /// <summary>
        /// Set only when the key sent in the ConnectionRequest hashes to the claimed viewer ID;
        /// otherwise null, which blocks both the trusted shortcut and remembering the device.
        /// </summary>
        private string? _pendingViewerPublicKey;

        private System.Drawing.Color clrHeader = ColorTranslator.FromHtml("#448EE4");
        private const string CompanyUrl = "https://company.example";
        private const string ProductUrl = "https://product.example";
        /// <summary>
        /// Shared width for the Settings button, the footer product link and the footer spacer, so
        /// the centred footer text stays balanced between two equal strips.
        /// </summary>
        private const int LinkStripW = 104;
        private readonly ToolTip _tips = new ToolTip { InitialDelay = 400 };
        /// <summary>
        /// Counts failed password attempts per viewer ID; consulted on each ConnectionRequest and
        /// updated on each AuthenticationResponse.
        /// </summary>
        private RateLimiter _rateLimiter = new RateLimiter();
        /// <summary>
        /// Consent is a triple: the flag, the device it was granted for, and when. All three must
        /// match before a password is even checked.
        /// </summary>
        private bool _consentGranted;
        private string? _consentGrantedForDevice;
        private DateTime _consentGrantedAtUtc;
        /// <summary>
        /// How long an approval stays usable. Example: consent granted and an
        /// AuthenticationResponse arriving 2 minutes 1 second later is refused and the viewer must
        /// ask again.
        /// </summary>
        private static readonly TimeSpan ConsentValidFor = TimeSpan.FromMinutes(2);

        // Proof-of-key-possession for the "never ask again" shortcut: before trusting a
        // public key that arrived in the viewer's own Hello (readable by anyone holding
        // the relay PIN), we challenge it to sign fresh random bytes with the matching
        // PRIVATE key, which never leaves the viewer's machine.
        private byte[]? _trustChallenge;
        /// <summary>
        /// Time the outstanding challenge was sent; a TrustProof older than 30 seconds from this
        /// moment is not accepted.
        /// </summary>
        private DateTime _trustChallengeSentUtc;

        /// <summary>
        /// Settings are loaded and saved before the UI is built, because the header shows the
        /// display name and the viewer card reads history; the relay starts last so its callbacks
        /// find the status label and ID box already created.
        /// </summary>
        public LoginForm()
        {
            // A failed or empty load falls back to defaults, so _settings is never null
            // afterwards.
            _settings = AppSettings.Load() ?? new AppSettings();

            if (string.IsNullOrWhiteSpace(_settings.LastUsedDisplayName))
                _settings.LastUsedDisplayName = Environment.UserName;

            // Persists the display-name default chosen above; a write failure is ignored and the
            // app runs on with the in-memory copy.
            try { _settings.Save(); } catch { }

            InitializeUI();

            // Fire-and-forget: the form opens without waiting for the service install, and the
            // method swallows its own errors.
            _ = EnsureServiceInstalledAsync();
            StartRelayRegistration();
        }

        // -------- rendezvous relay --------

        private void StartRelayRegistration()
        {
            // Builds the relay client from the current config and routes its events through
            // UiInvoke, since they can arrive on a background thread.
            var cfg = ClientConfig.Current;

            _relay = new RelayControlClient(cfg.ServerHost, cfg.ServerPort);

            _relay.OnLog += LogLine;
            // Maps relay state to banner colour: orange while connecting, green when online, muted
            // for every other state.
            _relay.OnStateChanged += (state, text) => UiInvoke(() =>
            {
                switch (state)
                {
                    case RelayControlClient.State.Connecting:
                        SetStatus(text, System.Drawing.Color.DarkOrange);
                        break;

                    // Once online the device ID is written again, in case it was not yet final
                    // when the host card was built.
                    case RelayControlClient.State.Online:
                        SetStatus(_sessionInProgress ? "In session" : "Ready to connect",
                                  System.Drawing.Color.SeaGreen);
                        txtMyID.Text = DeviceIdentity.NumericIdPretty;
                        break;

                    default:
                        SetStatus(text, ClrMuted);
                        break;
                }
            });

            // Each relay-delivered connection is handed to BeginHostSession on the UI thread, so
            // the pending fields are only ever touched there.
            _relay.OnIncomingSession += (client, stream) => UiInvoke(() =>
            {
                BeginHostSession(client, stream);
            });

            _relay.Start();
        }

        /// <summary>
        /// Starts host-side negotiation for one relay connection: refuses it during a live session,
        /// otherwise discards any half-negotiated previous connection and resets all pending and
        /// consent state before packets start flowing.
        /// </summary>
        private void BeginHostSession(TcpClient client, Stream stream)
        {
            // While a session is open the extra socket is closed at once and no state is touched.
            if (_sessionInProgress)
            {
                LogLine("Rejecting a second incoming session — one is already running.");
                try { client.Close(); } catch { }
                return;
            }

            // Every pending viewer field and the consent state are cleared before the new
            // NetworkManager starts delivering packets, so nothing from a previous session leaks
            // into this one. A connection still waiting for consent or its password gives way:
            // it is unhooked and closed, so its packets no longer reach the pending state.
            if (_hostNetwork != null)
            {
                _hostNetwork.OnPacketReceived -= OnHostPacketReceived;
                _hostNetwork.Close();
            }
            _pendingViewerId = _pendingViewerName = null;
            _pendingViewerPublicKey = null;
            _consentGranted = false;
            _consentGrantedForDevice = null;
            _trustChallenge = null;

            // Handlers are attached before StartHostListening so the first packet cannot arrive
            // unobserved.
            _hostNetwork = new NetworkManager();
            _hostNetwork.OnLogMessage += LogLine;
            _hostNetwork.OnPacketReceived += OnHostPacketReceived;
            _hostNetwork.StartHostListening(client, stream);

            SetStatus("Incoming connection…", System.Drawing.Color.DarkOrange);
            LogLine("Incoming session accepted from the relay.");
        }

        /// <summary>Marshals work onto the UI thread; a no-op once the form is gone.</summary>
        private void UiInvoke(Action a)
        {
            // After disposal the action is dropped silently rather than marshalled to a dead
            // handle.
            if (IsDisposed) return;
            try
            {
                // Off the UI thread the action is queued with BeginInvoke and runs later; on it,
                // it runs immediately. Any failure, such as a handle being torn down, is
                // swallowed.
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch { }
        }

        /// <summary>
        /// Appends one timestamped line to client.log under the user's application-data folder,
        /// creating the folder as needed; every I/O error is ignored so logging can never break a
        /// caller. Static and internal, so other classes can share it.
        /// </summary>
        internal static void LogLine(string m)
        {
            try
            {
                string p = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ALROLIA", "client.log");
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // Each line is stamped with local time and tagged "[relay]", whichever caller
                // logged it.
                File.AppendAllText(p, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [relay] {m}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// Only the relay is disposed here; any host connection or MainForm is left to its own
        /// lifetime.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            try { _relay?.Dispose(); } catch { }
            base.OnFormClosed(e);
        }

        // ---------------- UI build ----------------

        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* no default browser — don't let it crash the UI */ }
        }

        /// <summary>
        /// Builds the whole window: fixed-size 920×600, font-based scaling, then the header, status
        /// banner, content and footer.
        /// </summary>
        private void InitializeUI()
        {
            // Font scaling against a 7×15 base keeps the absolute card row heights proportional at
            // other DPI settings.
            AutoScaleMode = AutoScaleMode.Font;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            Text = "Deskbird — Remote Desktop";
            Icon = Program.LoadAppIcon();
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.White;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(920, 600);

            var header = BuildHeader();
            var statusBanner = BuildStatusBanner();
            var footer = BuildFooter();
            var content = BuildContent();

            // In WinForms docking runs from the highest child index down, so the footer (3) takes
            // the bottom edge, then the header (2) and banner (1) stack at the top, and the Fill
            // content (0) gets what remains.
            Controls.Add(content);
            Controls.Add(statusBanner);
            Controls.Add(header);
            Controls.Add(footer);
            Controls.SetChildIndex(content, 0);
            Controls.SetChildIndex(statusBanner, 1);
            Controls.SetChildIndex(header, 2);
            Controls.SetChildIndex(footer, 3);

            // Guarantee focus on first show so typing never lands in an empty void.
            Shown += (s, e) => { try { txtPartnerID.Focus(); } catch { } };
        }

        /// <summary>
        /// Blue header band with a four-column grid: logo, title and signed-in name (takes all
        /// spare width), the Settings button, and an empty trailing column.
        /// </summary>
        private Panel BuildHeader()
        {
            var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = clrHeader };

            var g = new TableLayoutPanel
            {
                Parent = header,
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                BackColor = System.Drawing.Color.Transparent,
                Padding = new Padding(22, 0, 22, 0)
            };
            // AutoSize columns hug the logo and the button; the 100% column absorbs the rest so
            // the titles can ellipsize instead of pushing the button off-screen.
            g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            g.Controls.Add(new PictureBox
            {
                Image = Program.LoadAppLogo(52),
                Size = new System.Drawing.Size(52, 52),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.Transparent,
                Margin = new Padding(0, 16, 12, 16)
            }, 0, 0);

            var titles = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = System.Drawing.Color.Transparent,
                Margin = Padding.Empty,
                Padding = new Padding(0, 18, 0, 18)
            };
            titles.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            titles.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            titles.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Text = "Deskbird",
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Bold),
                TextAlign = System.Drawing.ContentAlignment.BottomLeft,
                BackColor = System.Drawing.Color.Transparent,
                Margin = Padding.Empty
            }, 0, 0);
            titles.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                Text = "Signed in as " + _settings.LastUsedDisplayName,
                ForeColor = System.Drawing.Color.FromArgb(212, 231, 250),
                Font = new System.Drawing.Font("Segoe UI", 8.5F),
                TextAlign = System.Drawing.ContentAlignment.TopLeft,
                BackColor = System.Drawing.Color.Transparent,
                Margin = Padding.Empty
            }, 0, 1);
            g.Controls.Add(titles, 1, 0);

            // Opening Settings is modal; after it closes the settings are reloaded and the
            // autocomplete and recent list rebuilt, since the dialog may have changed what they
            // show.
            var settings = HeaderButton("⚙  Settings", LinkStripW);
            settings.Click += (s, e) =>
            {
                using var sf = new SettingsForm();
                sf.ShowDialog(this);
                // The dialog saves its own copy; reload so the next viewer meets the change.
                _settings = AppSettings.Load() ?? new AppSettings();
                ApplyPartnerIdHistory(txtPartnerID);
                RefreshRecentList();
            };
            MakeRounded(settings, 9);
            g.Controls.Add(settings, 2, 0);

            // Zero-width filler occupying the last column.
            g.Controls.Add(new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.Transparent,
                Margin = Padding.Empty,
                Width = 0
            }, 3, 0);

            return header;
        }

        /// <summary>
        /// White flat button for the header; the 25-pixel top and bottom margins centre it
        /// vertically in the 84-pixel band.
        /// </summary>
        private Button HeaderButton(string text, int width)
        {
            var b = new Button
            {
                Text = text,
                Width = width,
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 25, 0, 25)
            };
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = System.Drawing.Color.White;
            b.ForeColor = clrHeader;
            b.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Banner under the header with the status text on the left and an encryption caption
        /// pinned to the right; SetStatus later recolours its background.
        /// </summary>
        private Panel BuildStatusBanner()
        {
            _statusBanner = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = ClrPanelAlt };
            // A one-pixel line along the bottom edge separates the banner from the cards.
            _statusBanner.Paint += (s, e) =>
                UiHelpers.DrawHLine(e.Graphics, ClrBorder, 0, _statusBanner.Height - 1, _statusBanner.Width);

            lblStatus = new Label
            {
                Parent = _statusBanner,
                AutoSize = true,
                Text = "●  Starting…",
                Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold),
                ForeColor = ClrMuted,
                BackColor = System.Drawing.Color.Transparent,
                Location = new System.Drawing.Point(26, 9)
            };

            _lblEncrypted = new Label
            {
                Parent = _statusBanner,
                AutoSize = true,
                Text = "🔒  End-to-end encrypted",
                Font = new System.Drawing.Font("Segoe UI", 8.5F),
                ForeColor = ClrMuted,
                BackColor = System.Drawing.Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // The caption is placed manually 24 pixels from the right edge on each resize, using
            // its auto-sized width.
            _statusBanner.Resize += (s, e) =>
                _lblEncrypted.Location = new System.Drawing.Point(_statusBanner.Width - _lblEncrypted.Width - 24, 10);

            return _statusBanner;
        }

        /// <summary>
        /// Footer strip: server host and port centred, with a dev-mode marker and orange text when
        /// the config says so, and a clickable product link on the right.
        /// </summary>
        private Panel BuildFooter()
        {
            var cfg = ClientConfig.Current;

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = ClrPanelAlt };

            lblServerInfo = new Label
            {
                Dock = DockStyle.Fill,
                Text = $"Server: {cfg.ServerHost}:{cfg.ServerPort}" +
                       (cfg.DevMode ? "     •     DEV MODE" : "") +
                       "     •     v1.1.0 (2026-07-31)",
                Font = new System.Drawing.Font("Segoe UI", 8F),
                ForeColor = cfg.DevMode ? System.Drawing.Color.DarkOrange : ClrMuted,
                BackColor = System.Drawing.Color.Transparent,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };

            var productLink = new Label
            {
                Dock = DockStyle.Right,
                Width = LinkStripW,
                Text = "product.example",
                Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Underline),
                ForeColor = clrHeader,
                BackColor = System.Drawing.Color.Transparent,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand
            };
            productLink.Click += (s, e) => OpenUrl(ProductUrl);
            _tips.SetToolTip(productLink, ProductUrl);

            // An empty strip as wide as the link, docked left, so the centred server text sits in
            // the middle of the footer rather than the middle of the space left of the link.
            var spacer = new Panel { Dock = DockStyle.Left, Width = LinkStripW, BackColor = System.Drawing.Color.Transparent };

            footer.Controls.Add(lblServerInfo);
            footer.Controls.Add(spacer);
            footer.Controls.Add(productLink);
            footer.Controls.SetChildIndex(lblServerInfo, 0);   // Fill first, or it eats the docked area
            footer.Controls.SetChildIndex(spacer, 1);
            footer.Controls.SetChildIndex(productLink, 2);

            return footer;
        }

        /// <summary>
        /// Splits the content area 50/50 between the host card (left) and the viewer card (right).
        /// </summary>
        private TableLayoutPanel BuildContent()
        {
            // Two paired cards side by side, left = host / right = viewer. Each
            // card is a TableLayoutPanel so its internal spacing stays consistent
            // at every DPI and window size.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = System.Drawing.Color.White
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

            layout.Controls.Add(BuildHostCard(), 0, 0);
            layout.Controls.Add(BuildViewerCard(), 1, 0);

            return layout;
        }

        /// <summary>
        /// Common card grid of nine rows whose fixed heights give both cards the same vertical
        /// rhythm; only the last row stretches. Cards must place their controls in rows 0–8 in the
        /// order the row comments name.
        /// </summary>
        private static TableLayoutPanel CardShell(System.Drawing.Color back, bool leftDivider)
        {
            var card = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 9,
                BackColor = back,
                Margin = Padding.Empty,
                Padding = new Padding(32, 26, 32, 20)
            };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));  // title
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));  // caption
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));  // field
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));  // caption
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));  // field
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 18));  // gap
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));  // primary button
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));  // hint
            card.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // filler / credit

            // The viewer card draws a vertical line at its left edge, inset 24 pixels top and
            // bottom, as the divider between the two cards.
            if (leftDivider)
            {
                card.Paint += (s, e) =>
                {
                    using var pen = new Pen(ClrBorder);
                    e.Graphics.DrawLine(pen, 0, 24, 0, card.Height - 24);
                };
            }

            return card;
        }

        /// <summary>
        /// Card heading in the header blue, ellipsized if the card gets narrow.
        /// </summary>
        private static Label CardTitle(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                AutoEllipsis = true,
                Font = new System.Drawing.Font("Segoe UI", 13.5F, System.Drawing.FontStyle.Bold),
                ForeColor = ColorTranslator.FromHtml("#448EE4"),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
        }

        /// <summary>
        /// Small muted caption aligned to the bottom of its row so it sits just above the field
        /// below it.
        /// </summary>
        private static Label FieldCaption(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                Font = new System.Drawing.Font("Segoe UI", 9F),
                ForeColor = ClrMuted,
                TextAlign = System.Drawing.ContentAlignment.BottomLeft,
                Margin = new Padding(0, 0, 0, 2)
            };
        }

        /// <summary>
        /// Left card: this device's ID, the one-time password with a regenerate button, a copy
        /// button and a short hint, then the company credit in the stretching row.
        /// </summary>
        private TableLayoutPanel BuildHostCard()
        {
            var card = CardShell(System.Drawing.Color.White, leftDivider: false);

            card.Controls.Add(CardTitle("📡   Allow Remote Control"), 0, 0);

            card.Controls.Add(FieldCaption("Your ID"), 0, 1);
            // A read-only, borderless TextBox rather than a Label, so the user can still select
            // and copy the ID text.
            txtMyID = new TextBox
            {
                Dock = DockStyle.Fill,
                Text = DeviceIdentity.NumericIdPretty,
                ReadOnly = true,
                TabStop = false,
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Consolas", 17F, System.Drawing.FontStyle.Bold),
                ForeColor = ClrText,
                Cursor = Cursors.IBeam,
                Margin = new Padding(0, 2, 0, 0)
            };
            card.Controls.Add(txtMyID, 0, 2);

            card.Controls.Add(FieldCaption("One-time password"), 0, 3);
            // Password block, regenerate button.
            var passRow = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent, Margin = Padding.Empty };

            // Password pill of fixed size; the regenerate button sits 10 pixels to its right at
            // x=142.
            var passBox = new Panel
            {
                Parent = passRow,
                Location = new System.Drawing.Point(0, 2),
                Size = new System.Drawing.Size(132, 34),
                BackColor = System.Drawing.Color.FromArgb(250, 232, 197)
            };
            MakeRounded(passBox, 7);
            lblMyPasswordDisplay = new Label
            {
                Parent = passBox,
                Dock = DockStyle.Fill,
                Text = "······",
                Font = new System.Drawing.Font("Consolas", 17F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(120, 72, 10),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };

            // Icon-only button; its text is empty and the circular-arrow glyph comes from the
            // Paint handler below.
            btnRegenPassword = new Button
            {
                Parent = passRow,
                Location = new System.Drawing.Point(142, 6),
                Size = new System.Drawing.Size(30, 28),
                Text = "",                        // drawn as a glyph in Paint
                FlatStyle = FlatStyle.Flat,
                BackColor = System.Drawing.Color.White,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btnRegenPassword.FlatAppearance.BorderSize = 0;
            // Draws a 285° arc starting at 40° inside a 15×15 square, then two short strokes at
            // the arc's upper-right end to form an arrowhead.
            btnRegenPassword.Paint +=
                delegate (object? s, PaintEventArgs e)
                {
                    Graphics g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    var rc = new Rectangle(7, 6, 15, 15);
                    using var pen = new Pen(System.Drawing.Color.FromArgb(110, 122, 140), 1.8F);
                    g.DrawArc(pen, rc, 40, 285);
                    var tip = new PointF(rc.Right - 1.5F, rc.Top + 4.5F);
                    g.DrawLine(pen, tip.X, tip.Y, tip.X - 4.5F, tip.Y - 1.5F);
                    g.DrawLine(pen, tip.X, tip.Y, tip.X + 0.5F, tip.Y - 5.0F);
                };
            // A new password takes effect immediately for later AuthenticationResponse checks,
            // since the handshake verifies against SessionPassword directly.
            btnRegenPassword.Click += (s, e) => { SessionPassword.Regenerate(); RefreshPasswordDisplay(); };
            _tips.SetToolTip(btnRegenPassword, "Generate a new one-time password");
            card.Controls.Add(passRow, 0, 4);

            // Fills the label now that it exists; until then it shows placeholder dots.
            RefreshPasswordDisplay();

            card.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 5);

            // Copies ID and password as two lines on one click, with the button briefly showing a
            // confirmation.
            var btnCopyBoth = PrimaryButton("Copy ID and password");
            btnCopyBoth.Click += (s, e) => CopyToClipboard(
                "Deskbird ID: " + DeviceIdentity.NumericIdPretty + "\r\n" +
                "Password: " + SessionPassword.Current,
                btnCopyBoth, "Copy ID and password");
            card.Controls.Add(btnCopyBoth, 0, 6);
            card.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Give your partner the ID and the one-time password.\nThe password changes every time the app restarts.",
                ForeColor = ClrMuted,
                Font = new System.Drawing.Font("Segoe UI", 8.5F),
                TextAlign = System.Drawing.ContentAlignment.TopLeft,
                Margin = new Padding(0, 4, 0, 0)
            }, 0, 7);

            card.Controls.Add(BuildCredit(), 0, 8);
            return card;
        }

        /// <summary>
        /// Right card: partner ID and password fields, the Connect button, and a scrollable list of
        /// recent partners in the stretching row.
        /// </summary>
        private TableLayoutPanel BuildViewerCard()
        {
            var card = CardShell(ClrPanelAlt, leftDivider: true);

            card.Controls.Add(CardTitle("🖥️   Control Remote Computer"), 0, 0);

            card.Controls.Add(FieldCaption("Partner ID"), 0, 1);
            // Autocomplete from past viewer sessions is attached before the box is wrapped in its
            // border shell.
            txtPartnerID = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Consolas", 15F, System.Drawing.FontStyle.Bold),
                ForeColor = ClrText,
            };
            ApplyPartnerIdHistory(txtPartnerID);
            card.Controls.Add(FieldShell(txtPartnerID), 0, 2);

            card.Controls.Add(FieldCaption("Password"), 0, 3);
            txtPartnerPass = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Consolas", 15F, System.Drawing.FontStyle.Bold),
                ForeColor = ClrText,
            };
            card.Controls.Add(FieldShell(txtPartnerPass), 0, 4);

            card.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = System.Drawing.Color.Transparent }, 0, 5);

            btnConnect = PrimaryButton("➜   Connect to partner");
            btnConnect.Click += (s, e) => ConnectViewer();
            card.Controls.Add(btnConnect, 0, 6);

            card.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Recent",
                ForeColor = ClrMuted,
                Font = new System.Drawing.Font("Segoe UI", 8.5F),
                TextAlign = System.Drawing.ContentAlignment.BottomLeft,
                Margin = new Padding(0, 8, 0, 4)
            }, 0, 7);

            // Scrollable container that RefreshRecentList empties and refills.
            _recentList = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.White,
                AutoScroll = true,
                Margin = new Padding(0, 0, 0, 4)
            };
            _recentList.Paint += (s, e) =>
                ControlPaint.DrawBorder(e.Graphics, _recentList.ClientRectangle,
                    ClrBorder, ButtonBorderStyle.Solid);
            card.Controls.Add(_recentList, 0, 8);
            // Populated once here and again after each viewer session or settings change.
            RefreshRecentList();

            // Both viewer fields: Enter connects from either, not just the password box.
            void EnterConnects(TextBox t) => t.KeyDown += (s, e) =>
            {
                // Suppressing the key press stops the Enter from reaching the TextBox, so there is
                // no beep and no newline.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; ConnectViewer(); }
            };
            EnterConnects(txtPartnerID);
            EnterConnects(txtPartnerPass);
            return card;
        }

        /// <summary>
        /// Shows the current one-time password in the normal text colour; skipped if the label has
        /// not been built yet.
        /// </summary>
        private void RefreshPasswordDisplay()
        {
            if (lblMyPasswordDisplay == null) return;
            lblMyPasswordDisplay.Text = SessionPassword.Current;
            lblMyPasswordDisplay.ForeColor = ClrText;
        }

        /// <summary>
        /// The rounded region depends on the control's size, so it is applied now and again on
        /// every resize.
        /// </summary>
        private static void MakeRounded(Control c, int radius)
        {
            UiHelpers.ApplyRoundedRegion(c, radius);
            c.Resize += (s, e) => UiHelpers.ApplyRoundedRegion(c, radius);
        }

        /// <summary>Puts the box inside a white panel border, like the design's text fields.</summary>
        private static Panel FieldShell(Control inner)
        {
            // The inner control is docked to fill the padded area, so the 12×9 padding becomes the
            // visible gap between text and border.
            var shell = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.White, Padding = new Padding(12, 9, 12, 9), Margin = Padding.Empty };
            shell.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, shell.ClientRectangle, ClrBorder, ButtonBorderStyle.Solid);
            inner.Dock = DockStyle.Fill;
            shell.Controls.Add(inner);
            return shell;
        }

        private static TableLayoutPanel CaptionWithAction(string caption, string actionText, out Button action)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                BackColor = System.Drawing.Color.Transparent
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.Controls.Add(FieldCaption(caption), 0, 0);

            action = new Button
            {
                Text = actionText,
                Width = 88,
                Height = 26,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                Margin = new Padding(0, 0, 0, 2)
            };
            action.FlatStyle = FlatStyle.Flat;
            action.BackColor = ClrPanelAlt;
            action.ForeColor = ClrText;
            action.Font = new System.Drawing.Font("Segoe UI", 8F);
            action.Cursor = Cursors.Hand;
            action.FlatAppearance.BorderColor = ClrBorder;
            row.Controls.Add(action, 1, 0);
            return row;
        }

        /// <summary>
        /// Async void so callers can fire it from a click handler. If setting the clipboard throws,
        /// the method returns without changing the button; otherwise the button reads "Copied" for
        /// 1.2 seconds and then restores its text, unless it has been disposed in the meantime.
        /// </summary>
        private static async void CopyToClipboard(string text, Button btn, string restoreText)
        {
            try { Clipboard.SetText(text); }
            catch { return; }   // clipboard can be locked by another app - not fatal
            btn.Text = "Copied";
            await Task.Delay(1200);
            try { if (!btn.IsDisposed) btn.Text = restoreText; } catch { }
        }

        /// <summary>
        /// Shared palette used by the static builders; ClrMuted is also the neutral status colour
        /// that SetStatus maps to the plain banner.
        /// </summary>
        private static readonly System.Drawing.Color ClrBorder = System.Drawing.Color.FromArgb(222, 226, 232);
        private static readonly System.Drawing.Color ClrText = System.Drawing.Color.FromArgb(38, 45, 58);
        private static readonly System.Drawing.Color ClrMuted = System.Drawing.Color.FromArgb(122, 132, 148);
        private static readonly System.Drawing.Color ClrPanelAlt = System.Drawing.Color.FromArgb(248, 249, 251);

        /// <summary>
        /// Full-width filled button in the header blue, used for the main action on each card.
        /// </summary>
        private static Button PrimaryButton(string text)
        {
            var b = new Button { Dock = DockStyle.Fill, Text = text, Margin = new Padding(0) };
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = ColorTranslator.FromHtml("#448EE4");
            b.ForeColor = System.Drawing.Color.White;
            b.Font = new System.Drawing.Font("Segoe UI", 10.5F, System.Drawing.FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        /// <summary>
        /// Credit block for the bottom of the host card: a thin top divider, an optional company
        /// logo, and two text lines, all opening the company page on click.
        /// </summary>
        private Panel BuildCredit()
        {
            var credit = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = System.Drawing.Color.Transparent,
                Margin = new Padding(0, 10, 0, 0)
            };

            // Everything clickable shares the same handler.
            var block = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.Transparent };
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = ClrBorder };
            credit.Controls.Add(block);
            credit.Controls.Add(divider);
            // Divider at the higher index docks first and takes the top pixel; the block then
            // fills the rest.
            credit.Controls.SetChildIndex(block, 0);
            credit.Controls.SetChildIndex(divider, 1);

            int textLeft = 0;
            PictureBox? logo = null;

            // Without a logo the text starts at x=0; with one, the text starts 10 pixels right of
            // it.
            Image? logoImg = Program.LoadCompanyLogo(30);
            if (logoImg != null)
            {
                logo = new PictureBox
                {
                    Parent = block,
                    Image = logoImg,
                    Size = logoImg.Size,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = System.Drawing.Color.Transparent,
                    Location = new System.Drawing.Point(0, 12)
                };
                textLeft = logo.Right + 10;
            }

            var lblProduct = new Label
            {
                Parent = block,
                AutoSize = true,
                Text = "Product by",
                Font = new System.Drawing.Font("Segoe UI", 7.5F),
                ForeColor = ClrMuted,
                BackColor = System.Drawing.Color.Transparent,
                Location = new System.Drawing.Point(textLeft, 12)
            };
            var lblName = new Label
            {
                Parent = block,
                AutoSize = true,
                Text = "Example Software Ltd",
                Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold),
                ForeColor = ClrText,
                BackColor = System.Drawing.Color.Transparent,
                Location = new System.Drawing.Point(textLeft, 26)
            };

            // Both fonts are created once and swapped on hover, so hovering any of the three
            // targets underlines the company name.
            var plain = lblName.Font;
            var under = new System.Drawing.Font(plain, plain.Style | System.Drawing.FontStyle.Underline);
            // When no logo was loaded its slot is null and the loop's null check skips it.
            var linkTargets = new Control[] { logo!, lblProduct, lblName };
            foreach (var c in linkTargets)
            {
                if (c == null) continue;
                c.Cursor = Cursors.Hand;
                c.Click += (s, e) => OpenUrl(CompanyUrl);
                c.MouseEnter += (s, e) => lblName.Font = under;
                c.MouseLeave += (s, e) => lblName.Font = plain;
                _tips.SetToolTip(c, CompanyUrl);
            }
            return credit;
        }

        // ---------------- password + integrity ----------------

        private async Task EnsureServiceInstalledAsync()
        {
            // Returns early when the service already exists or no service executable is found;
            // otherwise runs the elevated install on a worker thread so the UI stays responsive.
            // Any failure is swallowed.
            try
            {
                if (ServiceManager.IsInstalled()) return;
                if (ServiceManager.FindServiceExe() == null) return;   // portable build — nothing to install
                await Task.Run(() => ServiceManager.InstallElevated());
            }
            catch { /* best effort - the app still works without the service */ }
        }

        private bool ValidateCert(object? s, X509Certificate? c, X509Chain? ch, SslPolicyErrors e)
        {
            var cfg = ClientConfig.Current;

            if (cfg.SkipCertValidation) return true;
            if (c == null) return false;

            if (!string.IsNullOrWhiteSpace(cfg.PinnedCertThumbprint))
                return new X509Certificate2(c).Thumbprint.Equals(cfg.PinnedCertThumbprint, StringComparison.OrdinalIgnoreCase);

            return e == SslPolicyErrors.None;
        }

        /// <summary>
        /// Host-side handshake driven by incoming packets. ConnectionRequest resets and records the
        /// claim, then locks out, challenges a stored trusted key, or asks the user. TrustProof
        /// either auto-approves or falls back to the dialog. AuthenticationResponse checks the
        /// password only under a fresh approval for the same device. Async void, with every
        /// exception swallowed, so a malformed packet ends that packet's handling without
        /// surfacing.
        /// </summary>
        private async void OnHostPacketReceived(Packet packet)
        {
            try
            {
                if (packet.Type == PacketType.ConnectionRequest)
                {
                    // Payload is UTF-8 "id|name|key". Missing parts fall back to "unknown",
                    // "Unknown" and no key; extra parts are ignored.
                    string[] info = System.Text.Encoding.UTF8.GetString(packet.Data).Split('|');
                    string viewerId = info.Length > 0 ? info[0] : "unknown";
                    string viewerName = info.Length > 1 ? info[1] : "Unknown";
                    string? viewerKey = info.Length > 2 ? info[2] : null;
                    // The key counts only if the ID derived from it equals the claimed ID,
                    // case-insensitively. A key that does not hash to the claimed ID is treated as
                    // no key.
                    bool viewerKeyBound = viewerKey is not null &&
                        string.Equals(DeviceIdentity.IdFromPublicKey(viewerKey), viewerId,
                                        StringComparison.OrdinalIgnoreCase);

                    // Every new attempt starts unapproved, no matter how the previous one ended.
                    _consentGranted = false;
                    _consentGrantedForDevice = null;
                    _trustChallenge = null;
                    _pendingViewerId = viewerId;
                    _pendingViewerName = viewerName;
                    _pendingViewerPublicKey = viewerKeyBound ? viewerKey : null;

                    // Refused outright once that device has failed repeatedly.
                    if (_rateLimiter.IsLocked(viewerId, out TimeSpan wait))
                    {
                        // Reports the remaining lockout in whole minutes, at least 1. Example: 4
                        // minutes 30 seconds left gives TotalMinutes 4.5, truncated to "LOCKED|4";
                        // 20 seconds left truncates to 0 and is raised to "LOCKED|1".
                        await _hostNetwork!.SendPacketAsync(
                            new Packet(PacketType.ConsentDenied,
                                System.Text.Encoding.UTF8.GetBytes(
                                    $"LOCKED|{Math.Max(1, (int)wait.TotalMinutes)}")));
                        ToastNotification.Show("Connection Blocked",
                            "Too many failed attempts — locked out.",
                            ToastNotification.ToastType.Warning, 5000);
                        return;
                    }

                    // The public key recorded when this viewer was last trusted, if any; compared
                    // byte-for-byte as a string below.
                    string? storedKey = TrustedDevices.GetPublicKey(viewerId);

                    // Only an EXACT match against what we already have on file may skip the
                    // dialog. The key the client SENDS in its Hello is readable by anyone who
                    // knows the shared relay PIN and is free to replay elsewhere — so holding a
                    // key like that is not by itself proof of who it belongs to.
                    bool keyMatchesStored = viewerKeyBound
                        && !_settings.RequireConsentEvenForTrusted
                        && !string.IsNullOrEmpty(storedKey)
                        && storedKey == viewerKey;

                    // Even with a match, the RequireConsentEvenForTrusted setting forces the
                    // dialog path, because keyMatchesStored is false when it is set.
                    if (keyMatchesStored)
                    {
                        // Prove POSSESSION of the private half before trusting the match.
                        // Without this, anyone who could replay the ID + public key - both
                        // visible in a Hello - could impersonate a real operator and skip
                        // the consent dialog outright.
                        _trustChallenge = DeviceIdentity.NewChallenge();
                        _trustChallengeSentUtc = DateTime.UtcNow;
                        // Only the challenge is sent here; consent stays ungranted until a valid
                        // TrustProof arrives, so an AuthenticationResponse sent meanwhile is
                        // refused.
                        await _hostNetwork!.SendPacketAsync(new Packet(PacketType.TrustChallenge, _trustChallenge));
                        return;   // the answer arrives as a TrustProof, handled below
                    }

                    await AskForConsentAsync(viewerId, viewerName, _pendingViewerPublicKey);
                    return;
                }

                // A TrustProof answers the challenge sent for the current ConnectionRequest; its
                // data is the viewer's signature over those challenge bytes.
                if (packet.Type == PacketType.TrustProof)
                {
                    // All four conditions must hold: a challenge is outstanding, it is under 30
                    // seconds old, the bound key is known, and the signature verifies over exactly
                    // those challenge bytes. A TrustProof with no challenge pending counts as
                    // unproven and falls through to the dialog.
                    bool proven =
                        _trustChallenge is not null &&
                        (DateTime.UtcNow - _trustChallengeSentUtc) < TimeSpan.FromSeconds(30) &&
                        _pendingViewerPublicKey is not null &&
                        DeviceIdentity.Verify(_pendingViewerPublicKey, _trustChallenge, packet.Data);

                    _trustChallenge = null;   // single use, pass or fail

                    if (proven)
                    {
                        // Success records the trusted device as used and grants consent exactly as
                        // the dialog would, so the following AuthenticationResponse still has to
                        // pass the password check.
                        TrustedDevices.MarkUsed(_pendingViewerId!);
                        GrantConsent(_pendingViewerId!);
                        await _hostNetwork!.SendPacketAsync(new Packet(PacketType.ConsentGranted, Array.Empty<byte>()));
                        ToastNotification.Show("Trusted Device Connected",
                            _pendingViewerName + " — auto-allowed.",
                            ToastNotification.ToastType.Info, 5000);
                    }
                    else
                    {
                        await AskForConsentAsync(_pendingViewerId!, _pendingViewerName!, _pendingViewerPublicKey);
                    }
                    return;
                }

                // Final step of the handshake: requires a current approval, then checks the
                // password and either opens the session or counts a failure.
                if (packet.Type == PacketType.AuthenticationResponse)
                {
                    // The relay's PIN already gates who can connect, but this password is the
                    // only check that the person on THIS machine agreed to hand over control.
                    // No prior consent means none was shown at all — refuse.
                    string viewerId = _pendingViewerId ?? "unknown";
                    // Refused when there is no approval, when it was granted for a different
                    // device ID than the one now pending, or when it is older than
                    // ConsentValidFor.
                    if (!_consentGranted
                        || _consentGrantedForDevice != viewerId
                        || DateTime.UtcNow - _consentGrantedAtUtc > ConsentValidFor)
                    {
                        await _hostNetwork!.SendPacketAsync(new Packet(PacketType.ConsentDenied, Array.Empty<byte>()));
                        ToastNotification.Show("Connection Blocked",
                            "A connection tried to authenticate without approval.",
                            ToastNotification.ToastType.Warning, 5000);
                        return;
                    }

                    // The password arrives as raw UTF-8 bytes with no framing.
                    string providedPassword = System.Text.Encoding.UTF8.GetString(packet.Data);

                    // The transient password wins first; the saved one is the fallback it does not replace.
                    bool verified = SessionPassword.Verify(providedPassword);

                    // The saved unattended password is tried only when the one-time password
                    // failed, unattended access is enabled and a hash is stored.
                    if (!verified && _settings.UnattendedAccessEnabled && !string.IsNullOrEmpty(_settings.HashedPassword))
                    {
                        verified = PasswordHelper.VerifyPassword(providedPassword, _settings.HashedPassword);
                        if (verified) LogLine("Authenticated with the unattended password.");
                    }

                    // Success clears this viewer's failure count; failure adds one, and at the
                    // limit the next ConnectionRequest from that ID is locked out.
                    if (verified)
                    {
                        _rateLimiter.RegisterSuccess(viewerId);
                        // Cleared before the session opens, so a second AuthenticationResponse on the
                        // same approval is refused by the check above.
                        _consentGranted = false;   // one approval opens one session

                        // Sent as the display name of this host, e.g. machine name followed by the
                        // user name in parentheses.
                        string machineName = Environment.MachineName + " (" + Environment.UserName + ")";

                        await _hostNetwork!.SendPacketAsync(new Packet(PacketType.AccessGranted, System.Text.Encoding.UTF8.GetBytes(machineName)));
                        // The session opens with the claimed viewer ID and name from the
                        // ConnectionRequest.
                        OpenSession(isHost: true, partnerDisplayName: _pendingViewerName ?? "Partner", partnerDeviceId: _pendingViewerId ?? "unknown");
                    }
                    else
                    {
                        _rateLimiter.RegisterFailure(viewerId);
                        // Reported to the viewer in the "DENIED|n" reply and in the local toast.
                        int remaining = _rateLimiter.RemainingAttempts(viewerId);   // AFTER this failure

                        await _hostNetwork!.SendPacketAsync(new Packet(PacketType.AccessDenied, System.Text.Encoding.UTF8.GetBytes($"DENIED|{remaining}")));
                        ToastNotification.Show("Failed Authentication", $"Wrong password. {remaining} attempts left.", ToastNotification.ToastType.Warning, 5000);
                    }
                }
            }
            catch { }
        }

        // ---------------- consent ----------------

        private void GrantConsent(string deviceId)
        {
            // Stamps the approval with the device and the current UTC time, which the
            // AuthenticationResponse check compares against ConsentValidFor.
            _consentGranted = true;
            _consentGrantedForDevice = deviceId;
            _consentGrantedAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Shows the modal consent dialog on the UI thread and sends the answer. Deny sends
        /// ConsentDenied and grants nothing; Allow grants consent for this viewer; AllowAndTrust
        /// also stores the device key when one is bound, so a later connection with that key can
        /// take the challenge path.
        /// </summary>
        private async Task AskForConsentAsync(string viewerId, string viewerName, string? viewerPublicKey)
        {
            ConsentDialog.ConsentResult consent = ConsentDialog.ConsentResult.Deny;
            // The answer goes to the connection that asked, even if a newer one has replaced it.
            var network = _hostNetwork!;
            // InvokeAsync runs the dialog on the UI thread and lets this handler await it; the
            // result defaults to Deny if the dialog produces nothing else.
            await this.InvokeAsync(() =>
            {
                using var dlg = new ConsentDialog(viewerId, viewerName);
                dlg.ShowDialog(this);
                consent = dlg.Result;
            });

            // A denial leaves the consent fields cleared from the ConnectionRequest, so any
            // password that follows is also refused.
            if (consent == ConsentDialog.ConsentResult.Deny)
            {
                await network.SendPacketAsync(new Packet(PacketType.ConsentDenied, Array.Empty<byte>()));
                return;
            }

            // Trust is stored with the bound key only; a viewer whose key did not match its ID is
            // allowed once but never remembered.
            if (consent == ConsentDialog.ConsentResult.AllowAndTrust)
            {
                if (string.IsNullOrEmpty(viewerPublicKey))
                {
                    // Without a key there's nothing to match against next time, so don't
                    // record a trusted entry that can never be recognised again.
                    ToastNotification.Show("Allowed for this session only",
                        "That client didn't present a verifiable device key, so it can't be remembered.",
                        ToastNotification.ToastType.Warning, 7000);
                }
                else
                {
                    TrustedDevices.Add(viewerId, viewerName, viewerPublicKey);
                    ToastNotification.Show("Device Trusted", viewerName + " can now connect without asking.",
                        ToastNotification.ToastType.Success, 5000);
                }
            }

            // Consent is recorded before ConsentGranted is sent, so an AuthenticationResponse that
            // follows right after finds the approval already in place.
            GrantConsent(viewerId);
            // Sent through the captured connection, so the reply reaches the viewer that asked
            // even if BeginHostSession replaced _hostNetwork while the dialog was open.
            await network.SendPacketAsync(new Packet(PacketType.ConsentGranted, Array.Empty<byte>()));
        }

        // ---------------- viewer ----------------

        private async void ConnectViewer()
        {
            // Validate before disabling the button or touching anything else.
            string id = new string((txtPartnerID.Text ?? "").Where(char.IsDigit).ToArray());

            // Non-digits are stripped first, so "123 456 789" and "123-456-789" both become the
            // 9-digit ID; any other digit count is rejected before anything changes.
            if (id.Length != 9)
            {
                MessageBox.Show("Enter your partner's 9-digit ID.",
                    "Deskbird", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPartnerID.Focus();
                return;
            }

            // Compared against the raw numeric ID, not the spaced display form.
            if (id == DeviceIdentity.NumericId)
            {
                // Allowing it would register this PC into its own session - the remote
                // screen is then our own monitor (blacked out for us in response), which
                // freezes the view and starts a synthetic mouse/keyboard loop.
                MessageBox.Show(
                    "That is this computer's own ID.\n\n" +
                    "Remote control needs two different computers — connecting to yourself " +
                    "makes the screen repeat endlessly and the mouse fight itself.",
                    "Deskbird", MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtPartnerID.SelectAll();
                txtPartnerID.Focus();
                return;
            }

            // Only emptiness is checked here; the password itself is verified by the host.
            if (string.IsNullOrWhiteSpace(txtPartnerPass.Text))
            {
                MessageBox.Show("Enter your partner's one-time password.",
                    "Deskbird", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtPartnerPass.Focus();
                return;
            }

            // The button is disabled for the 150 ms delay and re-enabled once OpenSession has
            // queued the session window, so a double click cannot start two sessions.
            btnConnect.Enabled = false;
            await Task.Delay(150);
            // The partner's ID doubles as its display name, since nothing else is known about it
            // yet.
            OpenSession(isHost: false, partnerDisplayName: id, partnerDeviceId: id);
            btnConnect.Enabled = true;
        }

        /// <summary>
        /// Hides this form and opens a MainForm for one session. Host sessions take over the
        /// negotiated _hostNetwork; viewer sessions pass the partner ID and the typed password so
        /// MainForm makes its own connection.
        /// </summary>
        private void OpenSession(bool isHost, string partnerDisplayName, string partnerDeviceId)
        {
            // Queued with BeginInvoke, so it runs on the UI thread after the current handler
            // returns, including when called from the async packet handler.
            BeginInvoke((MethodInvoker)delegate ()
            {
                _sessionInProgress = true;
                Hide();

                MainForm mf;
                if (isHost)
                {
                    // Unhooked so later packets on this connection reach only MainForm and no
                    // longer drive the handshake here.
                    _hostNetwork!.OnPacketReceived -= OnHostPacketReceived;
                    mf = new MainForm(isHost: true, _hostNetwork!, _settings, partnerDisplayName, partnerDeviceId, string.Empty, string.Empty);
                }
                else
                {
                    // The password is read when the queued delegate runs, not when ConnectViewer
                    // was called.
                    mf = new MainForm(isHost: false, hostNm: null, _settings, partnerDisplayName, partnerDeviceId, partnerDeviceId, txtPartnerPass.Text);
                }

                // Closing the session window is the only way this form comes back and clears
                // _sessionInProgress.
                mf.FormClosed += (s, e) => OnSessionFinished(isHost);
                mf.Show();
            });
        }

        /// <summary>Returns to the idle page after a session and puts indicators back to steady-state.</summary>
        private void OnSessionFinished(bool wasHost)
        {
            // Clears the session flag and the pending viewer state, brings the form back to the
            // front, and restores the status from the relay's current state.
            if (IsDisposed) return;

            _sessionInProgress = false;
            _pendingViewerId = null;
            _pendingViewerName = null;
            _pendingViewerPublicKey = null;
            _consentGranted = false;
            // Dropped without closing, since MainForm received this connection and owns it now.
            _hostNetwork = null;

            Show();
            WindowState = FormWindowState.Normal;
            Activate();

            // Restore the reachability indicator for whichever role we ended as.
            bool registered = _relay?.CurrentState == RelayControlClient.State.Online;
            // "Ready to connect" only if the relay is still online; otherwise "Reconnecting…" in
            // orange until the relay's next state change updates it.
            SetStatus(registered ? "Ready to connect" : "Reconnecting…",
                      registered ? System.Drawing.Color.SeaGreen : System.Drawing.Color.DarkOrange);

            // Only viewer sessions add history entries that the list shows, so only they rebuild
            // it and clear the password box.
            if (!wasHost)
            {
                ApplyPartnerIdHistory(txtPartnerID);
                RefreshRecentList();
                txtPartnerPass.Clear();
            }
        }
        // ---------------- status + history ----------------

        private void SetStatus(string text, System.Drawing.Color color)
        {
            // Prefixes a bullet, colours the text and tints the banner; does nothing once the
            // label is gone.
            if (lblStatus == null || lblStatus.IsDisposed) return;
            lblStatus.Text = "●  " + text;
            lblStatus.ForeColor = color;

            // Banner + right-hand caption track the same state.
            if (_statusBanner != null && !_statusBanner.IsDisposed)
            {
                // Only the exact SeaGreen and DarkOrange values choose a tint, light green and
                // light amber; any other colour, such as ClrMuted, gives the neutral background.
                _statusBanner.BackColor =
                    color == System.Drawing.Color.SeaGreen ? System.Drawing.Color.FromArgb(233, 246, 238) :
                    color == System.Drawing.Color.DarkOrange ? System.Drawing.Color.FromArgb(255, 246, 232) :
                    ClrPanelAlt;
                _statusBanner.Invalidate();
            }
        }

        /// <summary>
        /// One entry of the recent list: a 9-digit ID, an optional friendly name, and when that
        /// session started.
        /// </summary>
        private sealed class RecentPeer
        {
            public string Id = "";
            public string? Name;
            public DateTime WhenUtc;
        }

        /// <summary>
        /// Reads session history and keeps viewer-role entries whose partner ID has exactly 9
        /// digits once non-digits are stripped. Each ID is kept at its first occurrence in history
        /// order, and at most 12 entries are returned. Any error yields whatever was collected so
        /// far, possibly an empty list.
        /// </summary>
        private static List<RecentPeer> LoadRecentPeers()
        {
            var peers = new List<RecentPeer>();
            try
            {
                var seen = new HashSet<string>();
                foreach (var r in SessionHistory.LoadAll())
                {
                    // Sessions where this machine was the host are skipped; the list only offers
                    // partners this user connected to.
                    if (!string.Equals(r.Role, "Viewer", StringComparison.OrdinalIgnoreCase)) continue;

                    string id = new string((r.PartnerId ?? "").Where(char.IsDigit).ToArray());
                    // HashSet.Add returns false for an ID already seen, so later duplicates are
                    // dropped.
                    if (id.Length != 9 || !seen.Add(id)) continue;

                    string? name = r.PartnerName;
                    // A name that is blank or just repeats the raw partner ID carries no
                    // information and is dropped, so the row shows a placeholder instead.
                    if (string.IsNullOrWhiteSpace(name) || name == r.PartnerId) name = null;

                    peers.Add(new RecentPeer { Id = id, Name = name, WhenUtc = r.StartUtc });
                    // Stops after 12 entries.
                    if (peers.Count >= 12) break;
                }
            }
            catch { /* corrupt history must never block the UI */ }
            return peers;
        }

        /// <summary>
        /// Groups a 9-character ID into threes, e.g. "123456789" becomes "123 456 789"; any other
        /// length, or null, comes back unchanged.
        /// </summary>
        private static string PrettyId(string id) =>
            id?.Length == 9 ? $"{id.Substring(0, 3)} {id.Substring(3, 3)} {id.Substring(6, 3)}" : id;

        /// <summary>
        /// Coarse relative time: under an hour is "just now", then whole hours, then whole days up
        /// to 30, then a short local day-and-month.
        /// </summary>
        private static string Ago(DateTime utc)
        {
            TimeSpan d = DateTime.UtcNow - utc;
            // Example: 3 hours 40 minutes ago gives "3h ago"; 50 hours gives "2d ago". A start
            // time in the future also has a negative difference and reads "just now".
            if (d.TotalMinutes < 60) return "just now";
            if (d.TotalHours < 24) return $"{(int)d.TotalHours}h ago";
            if (d.TotalDays < 30) return $"{(int)d.TotalDays}d ago";
            return utc.ToLocalTime().ToString("d MMM");
        }

        /// <summary>
        /// Inline autocomplete surfaces past ID history as the viewer types, without
        /// adding another control. Rebuilt after each completed session so a new
        /// recent connection shows up immediately.
        /// </summary>
        private static void ApplyPartnerIdHistory(TextBox box)
        {
            // Autocomplete is switched off entirely when there is no history, rather than left
            // with an empty source.
            try
            {
                var peers = LoadRecentPeers();
                if (peers.Count == 0)
                {
                    box.AutoCompleteMode = AutoCompleteMode.None;
                    box.AutoCompleteSource = AutoCompleteSource.None;
                    return;
                }

                // Suggestions are the plain 9-digit IDs, so they match when the user types digits
                // without spaces.
                var source = new AutoCompleteStringCollection();
                foreach (var p in peers) source.Add(p.Id);

                box.AutoCompleteCustomSource = source;
                box.AutoCompleteSource = AutoCompleteSource.CustomSource;
                box.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            }
            catch { /* a bad history file must never block the UI */ }
        }

        /// <summary>Clickable rows under the Connect button — no protocol work.</summary>
        private void RefreshRecentList()
        {
            // Also called from the Settings handler, so it checks the panel still exists before
            // rebuilding it.
            if (_recentList == null || _recentList.IsDisposed) return;

            // Old rows are disposed, not just removed, so their fonts, handles and handlers are
            // released; the list is copied first because disposing a child removes it from the
            // collection being enumerated.
            foreach (Control c in _recentList.Controls.Cast<Control>().ToList()) c.Dispose();
            _recentList.Controls.Clear();

            var peers = LoadRecentPeers();
            if (peers.Count == 0)
            {
                _recentList.Controls.Add(new Label
                {
                    Dock = DockStyle.Top,
                    Height = 44,
                    Text = "   No recent connections yet",
                    ForeColor = ClrMuted,
                    Font = new System.Drawing.Font("Segoe UI", 8.5F),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                });
                return;
            }

            // With Dock=Top the last control added docks first, so adding in reverse puts
            // peers[0], the first entry from history, at the top.
            for (int i = peers.Count - 1; i >= 0; i--)
                _recentList.Controls.Add(BuildRecentRow(peers[i]));
        }

        /// <summary>
        /// One clickable row: drawn laptop glyph, name, spaced ID and relative time. Clicking
        /// anywhere on it fills the ID and moves focus to the password.
        /// </summary>
        private Panel BuildRecentRow(RecentPeer peer)
        {
            var row = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = System.Drawing.Color.White,
                Cursor = Cursors.Hand
            };

            // Laptop glyph - drawn, not font-dependent, so it exists on every machine.
            var glyph = new Panel
            {
                Parent = row,
                Location = new System.Drawing.Point(10, 13),
                Size = new System.Drawing.Size(20, 18),
                BackColor = System.Drawing.Color.Transparent
            };
            // Screen outline, base line, and a short stand joining them.
            glyph.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var pen = new Pen(System.Drawing.Color.FromArgb(120, 132, 150), 1.5F);
                e.Graphics.DrawRectangle(pen, 1, 1, 17, 11);      // screen
                e.Graphics.DrawLine(pen, 5, 16, 15, 16);          // base
                e.Graphics.DrawLine(pen, 10, 12, 10, 16);
            };

            var lblName = new Label
            {
                Parent = row,
                Location = new System.Drawing.Point(38, 5),
                AutoSize = false,
                Size = new System.Drawing.Size(150, 18),
                Text = peer.Name ?? "Unknown PC",
                AutoEllipsis = true,
                Font = new System.Drawing.Font("Segoe UI", 9F),
                ForeColor = ClrText,
                BackColor = System.Drawing.Color.Transparent
            };
            var lblId = new Label
            {
                Parent = row,
                Location = new System.Drawing.Point(38, 22),
                AutoSize = false,
                Size = new System.Drawing.Size(150, 16),
                Text = PrettyId(peer.Id),
                Font = new System.Drawing.Font("Consolas", 8.5F),
                ForeColor = ClrMuted,
                BackColor = System.Drawing.Color.Transparent
            };
            var lblWhen = new Label
            {
                Parent = row,
                AutoSize = false,
                Size = new System.Drawing.Size(52, 16),
                Text = Ago(peer.WhenUtc),
                Font = new System.Drawing.Font("Segoe UI", 8F),
                ForeColor = ClrMuted,
                BackColor = System.Drawing.Color.Transparent,
                TextAlign = System.Drawing.ContentAlignment.MiddleRight,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // The time label tracks the right edge, 62 pixels in, but never left of x=190 so it
            // cannot overlap the 150-pixel name column starting at 38; it is also placed once now
            // for the initial width.
            row.Resize += (s, e) =>
                lblWhen.Location = new System.Drawing.Point(Math.Max(190, row.Width - 62), 14);
            lblWhen.Location = new System.Drawing.Point(Math.Max(190, row.Width - 62), 14);
            row.Paint += (s, e) =>
                UiHelpers.DrawHLine(e.Graphics, ClrBorder, 8, row.Height - 1, row.Width - 8);

            // The password box is cleared on purpose: one-time passwords change, so a previous one
            // is never reused.
            void Fill()
            {
                txtPartnerID.Text = PrettyId(peer.Id);
                txtPartnerPass.Clear();
                txtPartnerPass.Focus();
            }

            void Hover(bool on)
            {
                row.BackColor = on ? System.Drawing.Color.FromArgb(240, 246, 253) : System.Drawing.Color.White;
            }

            // Every child gets the same handlers, because a click or hover on a label would
            // otherwise never reach the row.
            foreach (Control c in new Control[] { row, glyph, lblName, lblId, lblWhen })
            {
                c.Click += (s, e) => Fill();
                c.MouseEnter += (s, e) => Hover(true);
                // Moving from the row onto one of its labels raises MouseLeave on the row, so the
                // highlight is removed only when the cursor has really left the row's bounds.
                c.MouseLeave += (s, e) =>
                {
                    if (!row.ClientRectangle.Contains(row.PointToClient(Cursor.Position)))
                        Hover(false);
                };
            }
            return row;
        }
    }
}
