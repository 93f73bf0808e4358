/*
 * Runs the main window and tray icon for a protection manager reached through app.Manager. It
 * shows the manager's status, turns button, menu, check box and combo box changes into manager
 * calls, and hides to the tray when the window is closed. Manager calls from controls, menus and
 * the timer go through QueueManagerAction, which runs them on thread-pool threads while busyFlag
 * lets one run at a time. The resulting GuardianStatus is posted back to the UI thread for
 * RefreshView, and the refreshing flag keeps change handlers from echoing those updates to the
 * manager. A pending-user-action flag makes background refreshes stand aside for user actions, and
 * an exit-blocking flag stops the tray's exit until such an action ends. The constructor builds
 * the controls and InitializePlaceholderState shows loading text; the first real status comes from
 * QueueInitialLoad once the window is shown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SurfsharkGuardianNative
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Gives access to Paths.ExePath for the window icon and to Manager, which every status and
        /// protection call in this form goes through.
        /// </summary>
        private readonly GuardianApplication app;
        /// <summary>
        /// True when the process was launched by autostart. QueueInitialLoad then hides the window
        /// once setup is complete, even if GuiStartMinimized is off.
        /// </summary>
        private readonly bool startedFromAutostart;
        private readonly Label titleLabel;
        private readonly Label subtitleLabel;
        private readonly Label statusProtection;
        private readonly Label statusSurfshark;
        private readonly Label statusTasks;
        private readonly Label statusDns;
        private readonly Label statusHealth;
        private readonly Label statusChecks;
        private readonly Label vpnProviderLabel;
        private readonly ComboBox vpnProviderCombo;
        private readonly Label languageLabel;
        private readonly ComboBox languageCombo;
        private readonly LinkLabel authorLink;
        private readonly LinkLabel supportLink;
        private readonly LinkLabel licenseLink;
        private readonly LinkLabel nasLink;
        private readonly LinkLabel forumLink;
        private readonly Label recentEventsTitle;
        private readonly TextBox recentEventsBox;
        private readonly Label detailsLabel;
        private readonly Button enableButton;
        private readonly Button disableButton;
        private readonly Button repairButton;
        private readonly Button diagnosticButton;
        private readonly Button internetDiagnosisButton;
        private readonly Button exportButton;
        private readonly Button importButton;
        private readonly CheckBox autostartCheck;
        private readonly CheckBox autoEnableCheck;
        private readonly CheckBox secureDnsCheck;
        private readonly CheckBox dohOnlyCheck;
        private readonly CheckBox paranoidModeCheck;
        private readonly CheckBox lanCutCheck;
        private readonly CheckBox strictTunnelCheck;
        private readonly CheckBox wireGuardOnlyCheck;
        private readonly CheckBox privacyGuardCheck;
        private readonly CheckBox blockNtpCheck;
        private readonly CheckBox blockStunCheck;
        private readonly CheckBox connectivityChecksCheck;
        private readonly CheckBox minimizedCheck;
        private readonly CheckBox advancedViewCheck;
        private readonly Label privacyTestsTitle;
        private readonly LinkLabel dnsIpLeakLink;
        private readonly LinkLabel webRtcLeakLink;
        private readonly LinkLabel echTestLink;
        private readonly LinkLabel privacyGuideLink;
        /// <summary>
        /// Tray icon that keeps the app reachable while the window is hidden. Its text mirrors the
        /// protection state shown in the window.
        /// </summary>
        private readonly NotifyIcon notifyIcon;
        /// <summary>
        /// Rebuilt in full by RebuildTrayMenu every time static texts are applied.
        /// </summary>
        private readonly ContextMenuStrip trayMenu;
        /// <summary>
        /// Fires QueueBackgroundRefresh every 8 seconds. It is first started in QueueInitialLoad's
        /// success callback.
        /// </summary>
        private readonly Timer refreshTimer;
        /// <summary>
        /// Cycles the step texts of a long action in detailsLabel.
        /// </summary>
        private readonly Timer operationProgressTimer;
        /// <summary>
        /// Language code passed to GuardianLocalization.T for every visible text. It starts as "pl"
        /// so the constructor can build texts, and RefreshView replaces it with the normalized code
        /// from each status.
        /// </summary>
        private string currentLanguage;
        /// <summary>
        /// True only while RefreshView writes status values into controls. The CheckedChanged and
        /// SelectedIndexChanged handlers return early while it is set, so loading a status never
        /// sends that status back to the manager as a user change.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Lets FormClosing do a real close instead of hiding to the tray. RequestExitFromTray sets
        /// it, and FormClosing clears it again if the close is refused while busy.
        /// </summary>
        private bool allowRealClose;
        /// <summary>
        /// While true, hiding the window shows no tray balloon. It is set together with
        /// allowRealClose on the exit path.
        /// </summary>
        private bool exitingFromTray;
        /// <summary>
        /// 1 while one manager action owns the single execution slot, 0 otherwise. It is changed
        /// only through Interlocked, so pool threads and the UI thread see the same value.
        /// </summary>
        private int busyFlag;
        /// <summary>
        /// 1 while the action in the slot was queued with blocksExit. RequestExitFromTray refuses
        /// to exit while it is set.
        /// </summary>
        private int exitBlockingBusyFlag;
        /// <summary>
        /// Set to 1 as soon as a user action is queued, and cleared when an exit-blocking action
        /// completes or fails. While set, background refreshes and other non-exit-blocking actions
        /// are dropped instead of competing for the slot.
        /// </summary>
        private int pendingUserActionFlag;
        /// <summary>
        /// Protection state shown before the manager confirms it. Only the enable paths set it, to
        /// true. It is cleared when an exit-blocking action ends, and RefreshView then shows the
        /// real value.
        /// </summary>
        private bool? pendingProtectionState;
        /// <summary>
        /// Localized step texts cycled in detailsLabel during a long action. It holds an empty
        /// array when nothing is cycling and is never null after construction.
        /// </summary>
        private string[] operationProgressMessages;
        /// <summary>
        /// Index into operationProgressMessages of the text now shown.
        /// </summary>
        private int operationProgressIndex;

        /// <summary>
        /// Builds every control at fixed pixel positions, wires each one to a manager call, and
        /// creates the tray icon and timers. No manager call happens here; the first status load
        /// waits for the Shown event.
        /// </summary>
        public MainForm(GuardianApplication application, bool fromAutostart)
        {
            // Set before the first T call below, since T reads currentLanguage.
            currentLanguage = "pl";
            // An empty array rather than null, so the progress methods can read Length at once.
            operationProgressMessages = new string[0];
            app = application;
            startedFromAutostart = fromAutostart;
            Text = GuardianLocalization.AppTitle;
            Size = new Size(620, 760);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            BackColor = Color.FromArgb(245, 247, 250);

            // Uses the executable's own icon. If extraction fails, the error is ignored and the
            // form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(app.Paths.ExePath); } catch { }

            titleLabel = new Label
            {
                Location = new Point(18, 15),
                Size = new Size(450, 28),
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                Text = GuardianLocalization.AppTitle
            };
            Controls.Add(titleLabel);

            subtitleLabel = new Label
            {
                Location = new Point(20, 45),
                Size = new Size(455, 18),
                Font = new Font("Segoe UI", 9),
                Text = T("Subtitle")
            };
            Controls.Add(subtitleLabel);

            // These labels start empty. InitializePlaceholderState gives them loading texts and
            // RefreshView fills them from each status. The heights of 48, 34 and 56 leave room for
            // the multi-line texts built in RefreshView.
            statusProtection = AddLabel(20, 80, 350, 20, new Font("Segoe UI", 10, FontStyle.Bold));
            statusSurfshark = AddLabel(20, 105, 350, 20, null);
            statusTasks = AddLabel(20, 130, 540, 20, null);
            statusDns = AddLabel(20, 155, 560, 48, null);
            statusHealth = AddLabel(20, 210, 560, 34, new Font("Segoe UI", 9, FontStyle.Bold));
            statusChecks = AddLabel(20, 248, 560, 56, null);
            vpnProviderLabel = AddLabel(390, 78, 35, 22, null);
            vpnProviderLabel.Text = T("VpnLabel");
            vpnProviderCombo = new ComboBox
            {
                Location = new Point(430, 75),
                Size = new Size(150, 24),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Items are added later by RefreshVpnProviderCombo. Changes made there arrive while
            // refreshing is true and are ignored, so only a user's pick reaches
            // SetVpnProviderIfNeeded.
            vpnProviderCombo.SelectedIndexChanged += (s, e) => SetVpnProviderIfNeeded();
            Controls.Add(vpnProviderCombo);

            languageLabel = AddLabel(390, 103, 50, 22, null);
            languageLabel.Text = T("LanguageLabel");
            languageCombo = new ComboBox
            {
                Location = new Point(445, 100),
                Size = new Size(135, 24),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Same pattern as the provider box: RefreshLanguageCombo fills it, and only user picks
            // reach SetLanguageIfNeeded.
            languageCombo.SelectedIndexChanged += (s, e) => SetLanguageIfNeeded();
            Controls.Add(languageCombo);

            authorLink = new LinkLabel
            {
                Location = new Point(20, 695),
                Size = new Size(260, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            // Links open through OpenExternalLink, which hands the address to the shell and
            // reports failures in a message box.
            authorLink.LinkClicked += (s, e) => OpenExternalLink("https://author.example");
            Controls.Add(authorLink);

            supportLink = new LinkLabel
            {
                Location = new Point(20, 720),
                Size = new Size(220, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            supportLink.LinkClicked += (s, e) =>
                OpenExternalLink("https://www.paypal.com/cgi-bin/webscr?cmd=_donations&business=donations%40author.example&currency_code=EUR&item_name=VPN%20Guardian");
            Controls.Add(supportLink);

            licenseLink = new LinkLabel
            {
                Location = new Point(250, 720),
                Size = new Size(120, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            licenseLink.LinkClicked += (s, e) => ShowLicenseDialog();
            Controls.Add(licenseLink);

            nasLink = new LinkLabel
            {
                Location = new Point(20, 745),
                Size = new Size(560, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            nasLink.LinkClicked += (s, e) => OpenExternalLink("https://nas-community.example");
            Controls.Add(nasLink);

            forumLink = new LinkLabel
            {
                Location = new Point(20, 770),
                Size = new Size(560, 22),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            forumLink.LinkClicked += (s, e) => OpenExternalLink("https://forum.ithardware.pl/");
            Controls.Add(forumLink);

            recentEventsTitle = AddLabel(20, 585, 180, 20, new Font("Segoe UI", 9, FontStyle.Bold));
            recentEventsTitle.Text = T("RecentEvents");

            // Read-only; every refresh replaces its lines with status.RecentLogLines.
            recentEventsBox = new TextBox
            {
                Location = new Point(20, 610),
                Size = new Size(560, 80),
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical
            };
            Controls.Add(recentEventsBox);

            // One line shared by progress steps, the last DNS scan, the last log line, error
            // messages and link notices. Each writer overwrites it, so the last write wins.
            detailsLabel = AddLabel(20, 795, 560, 24, null);

            enableButton = new Button
            {
                Location = new Point(20, 305),
                Size = new Size(175, 40),
                Text = T("EnableProtection"),
                BackColor = Color.FromArgb(34, 139, 34),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Passes true as the requested protection state, so the status label, buttons and tray
            // text switch to enabled at once. After EnableProtection the view is refreshed from
            // GetStatus rather than GetFastStatus.
            enableButton.Click += (s, e) => QueueUserManagerAction(
                T("Enabling"),
                true,
                true,
                () =>
                {
                    app.Manager.EnableProtection();
                    return app.Manager.GetStatus();
                },
                null);
            Controls.Add(enableButton);

            disableButton = new Button
            {
                Location = new Point(205, 305),
                Size = new Size(175, 40),
                Text = T("DisableProtection"),
                BackColor = Color.FromArgb(178, 34, 34),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Passes null, so nothing is shown in advance; the view keeps the old state until the
            // returned status arrives.
            disableButton.Click += (s, e) => QueueUserManagerAction(
                T("Disabling"),
                true,
                null,
                () =>
                {
                    app.Manager.DisableProtection();
                    return app.Manager.GetStatus();
                },
                null);
            Controls.Add(disableButton);

            repairButton = new Button
            {
                Location = new Point(390, 305),
                Size = new Size(175, 40),
                Text = T("RepairNow"),
                BackColor = Color.FromArgb(30, 90, 160),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // RepairProtection returns the status itself, so no separate status call follows.
            repairButton.Click += (s, e) => QueueUserManagerAction(
                T("Repairing"),
                true,
                null,
                () => app.Manager.RepairProtection(),
                null);
            Controls.Add(repairButton);

            diagnosticButton = new Button
            {
                Location = new Point(20, 355),
                Size = new Size(175, 34),
                Text = T("DiagnosticReport")
            };
            // These buttons call Run methods, which may ask for a file before anything is queued.
            diagnosticButton.Click += (s, e) => RunDiagnosticReport();
            Controls.Add(diagnosticButton);

            internetDiagnosisButton = new Button
            {
                Location = new Point(20, 395),
                Size = new Size(175, 34),
                Text = T("InternetDiagnosis")
            };
            internetDiagnosisButton.Click += (s, e) => RunInternetDiagnosis();
            Controls.Add(internetDiagnosisButton);

            exportButton = new Button
            {
                Location = new Point(205, 355),
                Size = new Size(175, 34),
                Text = T("ExportSettings")
            };
            exportButton.Click += (s, e) => RunExportSettings();
            Controls.Add(exportButton);

            importButton = new Button
            {
                Location = new Point(390, 355),
                Size = new Size(175, 34),
                Text = T("ImportSettings")
            };
            importButton.Click += (s, e) => RunImportSettings();
            Controls.Add(importButton);

            // Each option check box sends its own option name and new value through
            // SetOptionIfNeeded. The names are the manager's option keys, so renaming one here
            // changes which setting is written.
            autostartCheck = AddCheckBox(20, 405, 220, T("StartGui"));
            autostartCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("StartGuiWithWindows", autostartCheck.Checked);

            autoEnableCheck = AddCheckBox(20, 430, 320, T("AutoEnable"));
            autoEnableCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("AutoEnableOnStartup", autoEnableCheck.Checked);

            secureDnsCheck = AddCheckBox(20, 455, 330, T("SecureDns"));
            secureDnsCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("EnableSecureDnsBootstrap", secureDnsCheck.Checked);

            // dohOnlyCheck, lanCutCheck, wireGuardOnlyCheck, blockNtpCheck and blockStunCheck
            // depend on a parent option. They are enabled only while that option is on, as
            // SetInputEnabled and RefreshView enforce.
            dohOnlyCheck = AddCheckBox(390, 455, 170, T("DohOnly"));
            dohOnlyCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("RequireDohBootstrap", dohOnlyCheck.Checked);

            paranoidModeCheck = AddCheckBox(20, 480, 330, T("Paranoid"));
            paranoidModeCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("EnableParanoidMode", paranoidModeCheck.Checked);

            lanCutCheck = AddCheckBox(390, 480, 170, T("LanCut"));
            lanCutCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("EnableLanCutMode", lanCutCheck.Checked);

            strictTunnelCheck = AddCheckBox(20, 505, 330, T("StrictTunnel"));
            strictTunnelCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("EnableStrictTunnelValidation", strictTunnelCheck.Checked);

            wireGuardOnlyCheck = AddCheckBox(20, 530, 280, T("WireGuardOnly"));
            wireGuardOnlyCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("RequireWireGuardTunnel", wireGuardOnlyCheck.Checked);

            privacyGuardCheck = AddCheckBox(20, 555, 280, T("PrivacyGuard"));
            privacyGuardCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("EnablePrivacyGuard", privacyGuardCheck.Checked);

            blockNtpCheck = AddCheckBox(20, 580, 300, T("BlockNtp"));
            blockNtpCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("BlockNtpOutsideVpn", blockNtpCheck.Checked);

            blockStunCheck = AddCheckBox(20, 605, 300, T("BlockStun"));
            blockStunCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("BlockStunOutsideVpn", blockStunCheck.Checked);

            connectivityChecksCheck = AddCheckBox(20, 630, 360, T("DisableNcsi"));
            connectivityChecksCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("DisableWindowsConnectivityChecks", connectivityChecksCheck.Checked);

            privacyTestsTitle = AddLabel(390, 555, 180, 20, new Font("Segoe UI", 9, FontStyle.Bold));
            privacyTestsTitle.Text = T("PrivacyTests");

            // Each privacy test link captures its own fixed address in AddPrivacyLink.
            dnsIpLeakLink = AddPrivacyLink(390, 580, T("DnsIpLeakTest"), "https://ipleak.net");
            webRtcLeakLink = AddPrivacyLink(390, 605, T("WebRtcLeakTest"), "https://browserleaks.com/webrtc");
            echTestLink = AddPrivacyLink(390, 630, T("EchTest"), "https://www.cloudflare.com/ssl/encrypted-sni/");
            privacyGuideLink = AddPrivacyLink(390, 655, T("PrivacyGuide"), "https://mullvad.net/en/browser");

            minimizedCheck = AddCheckBox(390, 405, 160, T("StartMinimized"));
            minimizedCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("GuiStartMinimized", minimizedCheck.Checked);

            advancedViewCheck = AddCheckBox(390, 430, 170, T("AdvancedView"));
            advancedViewCheck.CheckedChanged += (s, e) =>
                SetOptionIfNeeded("ShowAdvancedView", advancedViewCheck.Checked);

            // Visible from construction, so the tray icon exists even when the window starts
            // hidden. FormClosing hides it on a real exit.
            notifyIcon = new NotifyIcon
            {
                Icon = Icon ?? SystemIcons.Shield,
                Text = "VPN Guardian",
                Visible = true
            };
            notifyIcon.DoubleClick += (s, e) => ShowWindow();

            // The menu is assigned before RebuildTrayMenu runs; that method returns early only if
            // it is called before this point.
            trayMenu = new ContextMenuStrip();
            notifyIcon.ContextMenuStrip = trayMenu;
            RebuildTrayMenu();

            // Minimizing hides the window entirely, leaving only the tray icon. ShowWindow from
            // the tray brings it back.
            Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) Hide(); };
            // Closing is in two stages. A normal close (X button, Alt+F4) only hides the window to
            // the tray. A real close needs allowRealClose, which only RequestExitFromTray sets. If
            // an action is still running, the close is cancelled, both flags are reset and the
            // refresh timer runs again, so the next X click hides again instead of exiting. A
            // Windows logoff or shutdown always closes for real, at once.
            FormClosing += (s, e) =>
            {
                bool sessionEnding = e.CloseReason == CloseReason.WindowsShutDown;
                if (!allowRealClose && !sessionEnding)
                {
                    e.Cancel = true;
                    Hide();
                    ShowTrayBalloonOnce();
                    return;
                }

                if (IsBusy() && !sessionEnding)
                {
                    e.Cancel = true;
                    exitingFromTray = false;
                    allowRealClose = false;
                    // Restarted here because RequestExitFromTray stopped the timer before calling
                    // Close.
                    refreshTimer.Start();
                    MessageBox.Show(
                        T("CloseBusy"),
                        "VPN Guardian",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Real exit: refreshes stop first so no new action starts, the tray icon is hidden
                // so it does not stay in the notification area, and then the manager runs its
                // GUI-exit handling.
                refreshTimer.Stop();
                notifyIcon.Visible = false;
                app.Manager.HandleGuiExit();
            };

            // Created after the FormClosing handler that uses it, which works because that handler
            // only runs later.
            refreshTimer = new Timer { Interval = 8000 };
            refreshTimer.Tick += (s, e) => QueueBackgroundRefresh();

            // Every 3500 ms, AdvanceOperationProgress shows the next step text of the running
            // action.
            operationProgressTimer = new Timer { Interval = 3500 };
            operationProgressTimer.Tick += (s, e) => AdvanceOperationProgress();

            // Shows loading texts in the advanced layout until the first status picks the saved
            // layout.
            InitializePlaceholderState();

            // The first load waits for Shown, because BeginSafeInvoke drops results while the
            // window handle does not exist.
            Shown += (s, e) => QueueInitialLoad();
        }

        /// <summary>
        /// Fills the status area with checking texts before any manager data exists.
        /// </summary>
        private void InitializePlaceholderState()
        {
            ApplyStaticTexts();
            statusProtection.Text = T("ProtectionLoading");
            statusProtection.ForeColor = Color.FromArgb(80, 80, 80);
            statusSurfshark.Text = T("VpnChecking");
            statusTasks.Text = T("MonitorChecking");
            statusDns.Text = T("SecureDnsChecking");
            statusHealth.Text = T("HealthChecking");
            statusChecks.Text = T("ChecksChecking");
            recentEventsBox.Text = string.Empty;
            detailsLabel.Text = T("Starting");
            ApplyViewModeLayout(true);
        }

        /// <summary>
        /// Runs InitializeForGui as a UI-locking action that waits for the slot. Because the
        /// six-argument overload passes lockUi as blocksExit, it is also exit-blocking and clears
        /// the pending flag when it ends.
        /// </summary>
        private void QueueInitialLoad()
        {
            QueueManagerAction(
                T("CheckingStatus"),
                true,
                true,
                true,
                () => app.Manager.InitializeForGui(),
                (status) =>
                {
                    // The periodic 8-second refresh is started only after this first load
                    // succeeds.
                    refreshTimer.Start();
                    // The window is hidden only when setup is completed, so a first run shows it.
                    // Example: an autostart launch with SetupCompleted false keeps the window
                    // visible.
                    if ((startedFromAutostart || status.GuiStartMinimized) && status.SetupCompleted)
                    {
                        // Setting Minimized also triggers the Resize handler's Hide; the explicit
                        // Hide follows anyway.
                        WindowState = FormWindowState.Minimized;
                        Hide();
                    }
                });
        }

        /// <summary>
        /// Timer tick that reads the fast status without locking the UI, showing errors or waiting
        /// for the slot. It is dropped when a user action is pending or the slot is taken, and the
        /// next tick 8 seconds later tries again.
        /// </summary>
        private void QueueBackgroundRefresh()
        {
            if (HasPendingUserAction())
            {
                // The pending check is also repeated in QueueManagerAction; returning here skips
                // even that call.
                return;
            }

            QueueManagerAction(
                null,
                false,
                false,
                false,
                false,
                () => app.Manager.GetFastStatus(),
                null);
        }

        /// <summary>
        /// Ignores events raised by RefreshView. Otherwise it saves the option as a locking user
        /// action and shows the fast status that follows.
        /// </summary>
        private void SetOptionIfNeeded(string optionName, bool value)
        {
            if (refreshing)
            {
                return;
            }

            QueueUserManagerAction(
                T("Saving"),
                true,
                null,
                () =>
                {
                    app.Manager.SetOption(optionName, value);
                    return app.Manager.GetFastStatus();
                },
                null);
        }

        /// <summary>
        /// The texts switch to the new language at once, before the manager stores it. The save
        /// neither locks the UI nor blocks exit, so QueueManagerAction drops it while a user action
        /// is pending. Whatever code the next status reports is then applied by RefreshView.
        /// </summary>
        private void SetLanguageIfNeeded()
        {
            if (refreshing)
            {
                return;
            }

            LanguageItem item = languageCombo.SelectedItem as LanguageItem;
            if (item == null)
            {
                return;
            }

            // Set before ApplyStaticTexts so T already returns texts in the new language.
            currentLanguage = item.Code;
            ApplyStaticTexts();
            QueueManagerAction(
                T("ChangingLanguage"),
                false,
                true,
                true,
                false,
                () =>
                {
                    app.Manager.SetLanguage(item.Code);
                    return app.Manager.GetFastStatus();
                },
                null);
        }

        /// <summary>
        /// Sends the chosen provider id as a locking user action. The returned fast status rebuilds
        /// the provider box and enables or disables the protection options depending on whether the
        /// id is no-vpn.
        /// </summary>
        private void SetVpnProviderIfNeeded()
        {
            if (refreshing)
            {
                return;
            }

            VpnProviderItem item = vpnProviderCombo.SelectedItem as VpnProviderItem;
            if (item == null)
            {
                return;
            }

            QueueUserManagerAction(
                T("ChangingVpn"),
                true,
                null,
                () =>
                {
                    app.Manager.SetVpnProvider(item.Id);
                    return app.Manager.GetFastStatus();
                },
                null);
        }

        /// <summary>
        /// Entry for anything the user starts. It first marks a pending user action so background
        /// refreshes stop taking the slot, and optionally shows the requested protection state at
        /// once. It then queues the action as waiting and error-showing; it is exit-blocking
        /// whenever lockUi is true, because the six-argument overload passes lockUi as blocksExit.
        /// </summary>
        private void QueueUserManagerAction(string busyMessage, bool lockUi, bool? requestedProtectionState, Func<GuardianStatus> action, Action<GuardianStatus> afterSuccess)
        {
            MarkUserActionPending();
            if (requestedProtectionState.HasValue)
            {
                pendingProtectionState = requestedProtectionState.Value;
                ApplyPendingProtectionState();
            }

            QueueManagerAction(busyMessage, lockUi, true, true, action, afterSuccess);
        }

        /// <summary>
        /// Six-argument form; lockUi doubles as blocksExit. Example: lockUi true means the action
        /// blocks exit and clears the pending flag when it ends.
        /// </summary>
        private void QueueManagerAction(
            string busyMessage,
            bool lockUi,
            bool showErrors,
            bool waitForTurn,
            Func<GuardianStatus> action,
            Action<GuardianStatus> afterSuccess)
        {
            QueueManagerAction(busyMessage, lockUi, showErrors, waitForTurn, lockUi, action, afterSuccess);
        }

        /// <summary>
        /// Core scheduler. Only one manager action runs at a time, guarded by busyFlag.
        /// With waitForTurn, a pool thread polls every 150 ms until the slot is free. Without it,
        /// the request is dropped when the slot is taken. blocksExit marks the action as one that
        /// must finish before the app may exit, and also as a user action that clears the pending
        /// flag when it ends.
        /// </summary>
        private void QueueManagerAction(
            string busyMessage,
            bool lockUi,
            bool showErrors,
            bool waitForTurn,
            bool blocksExit,
            Func<GuardianStatus> action,
            Action<GuardianStatus> afterSuccess)
        {
            // A disposed form has no controls to update, so nothing is queued.
            if (IsDisposed)
            {
                return;
            }

            // Controls are locked before the pending check. If the request is then dropped, they
            // are unlocked again.
            if (lockUi)
            {
                SetInputEnabled(false);
            }

            // Non-exit-blocking work gives way to any pending user action. This covers background
            // refreshes, language changes and internet diagnosis.
            if (!blocksExit && HasPendingUserAction())
            {
                if (lockUi)
                {
                    SetInputEnabled(true);
                }
                return;
            }

            // The progress text starts now, even if the action still has to wait for the slot.
            StartOperationProgress(busyMessage);

            if (waitForTurn)
            {
                // A pool thread polls every 150 ms until the slot is free or the form is disposed,
                // so the UI thread never blocks. Example: a user action queued while a background
                // refresh holds the slot starts within about 150 ms after that refresh releases
                // it.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    while (!IsDisposed && !TryEnterBusy(blocksExit))
                    {
                        Thread.Sleep(150);
                    }

                    if (IsDisposed)
                    {
                        return;
                    }

                    // The polling thread queues the real work as one more pool item and ends.
                    ExecuteManagerAction(lockUi, showErrors, blocksExit, action, afterSuccess);
                });
                return;
            }

            // Immediate mode makes a single attempt. On failure the progress timer stops, the
            // controls unlock and the request is dropped.
            if (!TryEnterBusy(blocksExit))
            {
                StopOperationProgress();
                if (lockUi)
                {
                    SetInputEnabled(true);
                }
                return;
            }

            ExecuteManagerAction(lockUi, showErrors, blocksExit, action, afterSuccess);
        }

        /// <summary>
        /// Runs action on a pool thread and posts the outcome to the UI thread. Success and failure
        /// share the same cleanup order: stop progress, release the slot, unlock controls, clear
        /// the pending flags if exit-blocking, then update the view.
        /// </summary>
        private void ExecuteManagerAction(
            bool lockUi,
            bool showErrors,
            bool blocksExit,
            Func<GuardianStatus> action,
            Action<GuardianStatus> afterSuccess)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    GuardianStatus status = action();
                    BeginSafeInvoke(delegate
                    {
                        StopOperationProgress();
                        // The slot is released before RefreshView, so IsBusy is false there unless
                        // a waiting action took the slot in between. RefreshView then sets the
                        // per-status enabled states over the blanket SetInputEnabled(true).
                        // Example: after enabling, both protection buttons are first enabled, then
                        // RefreshView leaves only Disable enabled.
                        LeaveBusy(blocksExit);
                        if (lockUi)
                        {
                            SetInputEnabled(true);
                        }
                        if (blocksExit)
                        {
                            ClearPendingUserAction();
                            pendingProtectionState = null;
                        }
                        RefreshView(status);
                        // afterSuccess runs last, after the view shows the new status. It never
                        // runs when the action throws.
                        if (afterSuccess != null)
                        {
                            afterSuccess(status);
                        }
                    });
                }
                catch (Exception ex)
                {
                    BeginSafeInvoke(delegate
                    {
                        StopOperationProgress();
                        LeaveBusy(blocksExit);
                        if (lockUi)
                        {
                            SetInputEnabled(true);
                        }
                        if (blocksExit)
                        {
                            ClearPendingUserAction();
                            pendingProtectionState = null;
                        }
                        // The recovery refresh runs first and ex.Message is written after it,
                        // because RefreshView overwrites detailsLabel.
                        TryRefreshStatusAfterFailure();
                        detailsLabel.Text = ex.Message;
                        // Background refreshes pass showErrors false, so their failures appear
                        // only in detailsLabel.
                        if (showErrors)
                        {
                            MessageBox.Show(ex.Message, "VPN Guardian", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Stops any earlier cycle, then either cycles the step texts matched to busyMessage or
        /// shows busyMessage itself. A null or blank message, as from a background refresh, leaves
        /// detailsLabel unchanged.
        /// </summary>
        private void StartOperationProgress(string busyMessage)
        {
            operationProgressTimer.Stop();
            operationProgressMessages = GetOperationProgressMessages(busyMessage);
            operationProgressIndex = 0;

            if (operationProgressMessages.Length > 0)
            {
                detailsLabel.Text = operationProgressMessages[0];
                operationProgressTimer.Start();
            }
            else if (!string.IsNullOrWhiteSpace(busyMessage))
            {
                detailsLabel.Text = busyMessage;
            }
        }

        /// <summary>
        /// Stops cycling without touching detailsLabel; the caller's following RefreshView or error
        /// text replaces it.
        /// </summary>
        private void StopOperationProgress()
        {
            operationProgressTimer.Stop();
            operationProgressMessages = new string[0];
            operationProgressIndex = 0;
        }

        /// <summary>
        /// Example: with the five enable steps, the ticks move the index 0, 1, 2, 3, 4 and then
        /// wrap to 0. Each text stays 3.5 seconds and the cycle repeats every 17.5 seconds.
        /// </summary>
        private void AdvanceOperationProgress()
        {
            if (operationProgressMessages == null || operationProgressMessages.Length == 0 || IsDisposed)
            {
                operationProgressTimer.Stop();
                return;
            }

            operationProgressIndex = (operationProgressIndex + 1) % operationProgressMessages.Length;
            detailsLabel.Text = operationProgressMessages[operationProgressIndex];
        }

        /// <summary>
        /// Picks step texts by an ordinal comparison of busyMessage with the localized busy texts
        /// of the current language. Any other message, such as Saving or Exporting, yields an empty
        /// array and is shown as plain text.
        /// </summary>
        private string[] GetOperationProgressMessages(string busyMessage)
        {
            if (string.Equals(busyMessage, T("Enabling"), StringComparison.Ordinal))
            {
                return new string[]
                {
                    T("ProgressEnableFirewall"),
                    T("ProgressEnableDns"),
                    T("ProgressEnablePrivacy"),
                    T("ProgressEnableMonitor"),
                    T("ProgressVerify")
                };
            }

            if (string.Equals(busyMessage, T("Disabling"), StringComparison.Ordinal))
            {
                return new string[]
                {
                    T("ProgressDisableMonitor"),
                    T("ProgressDisableRules"),
                    T("ProgressRestoreFirewall"),
                    T("ProgressRestoreDns"),
                    T("ProgressRestorePrivacy"),
                    T("ProgressVerify")
                };
            }

            if (string.Equals(busyMessage, T("Repairing"), StringComparison.Ordinal))
            {
                return new string[]
                {
                    T("ProgressRepairFirewall"),
                    T("ProgressRepairDns"),
                    T("ProgressRepairPrivacy"),
                    T("ProgressRepairMonitor"),
                    T("ProgressVerify")
                };
            }

            if (string.Equals(busyMessage, T("RestoringInternet"), StringComparison.Ordinal))
            {
                return new string[]
                {
                    T("ProgressEmergencyDisable"),
                    T("ProgressDisableRules"),
                    T("ProgressRestoreFirewall"),
                    T("ProgressRestoreDns"),
                    T("ProgressRestorePrivacy")
                };
            }

            return new string[0];
        }

        /// <summary>
        /// Writes one status into every control. refreshing stays true for the whole body,
        /// including the combo rebuilds and check box updates, and the finally resets it even when
        /// a step throws.
        /// </summary>
        private void RefreshView(GuardianStatus status)
        {
            refreshing = true;
            try
            {
                // The status decides the language, so a language stored by the manager is applied
                // on every refresh.
                currentLanguage = GuardianLocalization.NormalizeLanguageCode(status.LanguageCode);
                ApplyStaticTexts();
                RefreshLanguageCombo(status);
                bool actualProtectionEnabled = status.ProtectionEnabled;
                // Example: while enabling, pendingProtectionState is true and the status still
                // says off, so the label shows on until the action ends and the pending value is
                // cleared.
                bool shownProtectionEnabled = pendingProtectionState.HasValue
                    ? pendingProtectionState.Value
                    : actualProtectionEnabled;
                // The cleanup-failed warning only replaces the off text. While protection is shown
                // as on, CleanupFailed is not displayed.
                if (!shownProtectionEnabled && status.CleanupFailed)
                {
                    statusProtection.Text = T("ProtectionCleanupFailed");
                    statusProtection.ForeColor = Color.FromArgb(180, 95, 0);
                }
                else
                {
                    statusProtection.Text = shownProtectionEnabled ? T("ProtectionOn") : T("ProtectionOff");
                    statusProtection.ForeColor = shownProtectionEnabled
                        ? Color.FromArgb(0, 102, 0)
                        : Color.FromArgb(160, 0, 0);
                }
                RefreshVpnProviderCombo(status);

                // Falls back to the plain text VPN when the status gives no provider name.
                string vpnProviderName = string.IsNullOrWhiteSpace(status.SelectedVpnProviderName)
                    ? "VPN"
                    : status.SelectedVpnProviderName;

                // The no-vpn id, in any case, replaces the connection line with a fixed text and
                // disables the protection options further down.
                bool isNoVpnProvider = string.Equals(status.SelectedVpnProviderId, "no-vpn", StringComparison.OrdinalIgnoreCase);

                // VpnActive and VpnInactive are format strings that take the provider name as {0}.
                statusSurfshark.Text = isNoVpnProvider ? T("NoVpnActive") : string.Format(
                    status.SurfsharkConnected ? T("VpnActive") : T("VpnInactive"),
                    vpnProviderName);

                statusTasks.Text = string.Format(
                    T("MonitorLine"),
                    ToUi(status.MonitorTaskPresent),
                    ToUi(status.GuiTaskPresent));

                // A null or empty list shows the localized None text.
                string activeDnsNames = status.ActiveSecureDnsProviders != null && status.ActiveSecureDnsProviders.Length > 0
                    ? string.Join(", ", status.ActiveSecureDnsProviders)
                    : T("None");

                string activeDnsIps = status.ActiveSecureDnsServers != null && status.ActiveSecureDnsServers.Length > 0
                    ? string.Join(", ", status.ActiveSecureDnsServers)
                    : T("None");

                statusDns.Text = string.Format(
                    T("DnsLine"),
                    status.EnableSecureDnsBootstrap ? T("Yes") : T("No"),
                    activeDnsNames,
                    Environment.NewLine,
                    activeDnsIps);

                statusHealth.Text = T("HealthPrefix") +
                    (string.IsNullOrWhiteSpace(status.HealthSummary) ? T("NoData") : status.HealthSummary);

                // ChecksLinePrivacy takes eleven arguments: eight health cells, a line break at
                // {8}, then two more cells. For each cell, applicable means the matching option is
                // on while protection is on. Example: DnsHealthy null with protection and secure
                // DNS on gives None, but with secure DNS off it gives OffShort whatever DnsHealthy
                // holds.
                statusChecks.Text = string.Format(
                    T("ChecksLinePrivacy"),
                    ToHealthUi(status.DefaultRouteOnVpn, status.SurfsharkConnected),
                    ToHealthUi(status.FirewallHealthy, true),
                    ToHealthUi(status.DnsHealthy, status.ProtectionEnabled && status.EnableSecureDnsBootstrap),
                    ToHealthUi(status.DohBootstrapHealthy, status.ProtectionEnabled && status.RequireDohBootstrap),
                    ToHealthUi(status.MonitorHealthy, status.ProtectionEnabled),
                    ToHealthUi(status.NcsiPrivacyActive, status.ProtectionEnabled && status.DisableWindowsConnectivityChecks),
                    ToHealthUi(status.ParanoidModeHealthy, status.ProtectionEnabled && status.EnableParanoidMode),
                    ToHealthUi(status.LanCutModeHealthy, status.ProtectionEnabled && status.EnableLanCutMode),
                    Environment.NewLine,
                    ToHealthUi(status.StrictTunnelHealthy, status.ProtectionEnabled && status.EnableStrictTunnelValidation),
                    ToHealthUi(status.PrivacyGuardHealthy, status.ProtectionEnabled && status.EnablePrivacyGuard));

                recentEventsBox.Lines = status.RecentLogLines ?? new string[0];

                // Setting Checked raises CheckedChanged, but refreshing makes SetOptionIfNeeded
                // return, so these writes are not sent back.
                autostartCheck.Checked = status.StartGuiWithWindows;
                autoEnableCheck.Checked = status.AutoEnableOnStartup;
                secureDnsCheck.Checked = status.EnableSecureDnsBootstrap;
                dohOnlyCheck.Checked = status.RequireDohBootstrap;
                paranoidModeCheck.Checked = status.EnableParanoidMode;
                lanCutCheck.Checked = status.EnableLanCutMode;
                strictTunnelCheck.Checked = status.EnableStrictTunnelValidation;
                wireGuardOnlyCheck.Checked = status.RequireWireGuardTunnel;
                privacyGuardCheck.Checked = status.EnablePrivacyGuard;
                blockNtpCheck.Checked = status.BlockNtpOutsideVpn;
                blockStunCheck.Checked = status.BlockStunOutsideVpn;
                connectivityChecksCheck.Checked = status.DisableWindowsConnectivityChecks;
                minimizedCheck.Checked = status.GuiStartMinimized;
                advancedViewCheck.Checked = status.ShowAdvancedView;
                // The layout follows the saved setting on every refresh, so toggling
                // advancedViewCheck takes effect when the save returns its status.
                ApplyViewModeLayout(status.ShowAdvancedView);

                // Skipped when another action holds the slot, so its locked controls stay locked.
                // Dependent options are enabled from status values rather than from check box
                // states. With the no-vpn provider, every protection option is disabled while the
                // general ones stay enabled.
                if (!IsBusy())
                {
                    enableButton.Enabled = !shownProtectionEnabled;
                    disableButton.Enabled = shownProtectionEnabled;
                    vpnProviderCombo.Enabled = true;
                    autostartCheck.Enabled = true;
                    autoEnableCheck.Enabled = true;
                    secureDnsCheck.Enabled = !isNoVpnProvider;
                    dohOnlyCheck.Enabled = status.EnableSecureDnsBootstrap && !isNoVpnProvider;
                    paranoidModeCheck.Enabled = !isNoVpnProvider;
                    lanCutCheck.Enabled = status.EnableParanoidMode && !isNoVpnProvider;
                    strictTunnelCheck.Enabled = !isNoVpnProvider;
                    wireGuardOnlyCheck.Enabled = status.EnableStrictTunnelValidation && !isNoVpnProvider;
                    privacyGuardCheck.Enabled = !isNoVpnProvider;
                    blockNtpCheck.Enabled = status.EnablePrivacyGuard && !isNoVpnProvider;
                    blockStunCheck.Enabled = status.EnablePrivacyGuard && !isNoVpnProvider;
                    connectivityChecksCheck.Enabled = !isNoVpnProvider;
                    minimizedCheck.Enabled = true;
                    advancedViewCheck.Enabled = true;
                    repairButton.Enabled = true;
                    diagnosticButton.Enabled = true;
                    internetDiagnosisButton.Enabled = true;
                    exportButton.Enabled = true;
                    importButton.Enabled = true;
                    languageCombo.Enabled = true;
                }

                // The tray tooltip follows the shown state, pending value included.
                notifyIcon.Text = shownProtectionEnabled ? T("TrayOn") : T("TrayOff");

                // detailsLabel priority: last DNS scan time, else last log line, else Ready, each
                // with the tunnel mode or None. A LastLogLine set by an action is therefore shown
                // only when no DNS scan time is reported.
                if (!string.IsNullOrWhiteSpace(status.LastDnsHealthScanUtc))
                {
                    detailsLabel.Text = string.Format(
                        T("LastDnsScan"),
                        status.LastDnsHealthScanUtc,
                        string.IsNullOrWhiteSpace(status.ActiveTunnelMode) ? T("None") : status.ActiveTunnelMode);
                }
                else if (!string.IsNullOrWhiteSpace(status.LastLogLine))
                {
                    detailsLabel.Text = string.Format(
                        "{0} | Tunnel: {1}",
                        status.LastLogLine,
                        string.IsNullOrWhiteSpace(status.ActiveTunnelMode)
                            ? T("None")
                            : status.ActiveTunnelMode);
                }
                else
                {
                    detailsLabel.Text = string.Format(
                        T("Ready"),
                        string.IsNullOrWhiteSpace(status.ActiveTunnelMode) ? T("None") : status.ActiveTunnelMode);
                }
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// Locks or unlocks the inputs as a group. When unlocking, each dependent option follows
        /// its parent check box; for example, lanCutCheck is enabled only if paranoidModeCheck is
        /// checked. Both protection buttons get the same value here, and RefreshView sets them
        /// apart afterwards.
        /// </summary>
        private void SetInputEnabled(bool enabled)
        {
            enableButton.Enabled = enabled;
            disableButton.Enabled = enabled;
            autostartCheck.Enabled = enabled;
            vpnProviderCombo.Enabled = enabled;
            languageCombo.Enabled = enabled;
            autoEnableCheck.Enabled = enabled;
            secureDnsCheck.Enabled = enabled;
            dohOnlyCheck.Enabled = enabled && secureDnsCheck.Checked;
            paranoidModeCheck.Enabled = enabled;
            lanCutCheck.Enabled = enabled && paranoidModeCheck.Checked;
            strictTunnelCheck.Enabled = enabled;
            wireGuardOnlyCheck.Enabled = enabled && strictTunnelCheck.Checked;
            privacyGuardCheck.Enabled = enabled;
            blockNtpCheck.Enabled = enabled && privacyGuardCheck.Checked;
            blockStunCheck.Enabled = enabled && privacyGuardCheck.Checked;
            connectivityChecksCheck.Enabled = enabled;
            minimizedCheck.Enabled = enabled;
            advancedViewCheck.Enabled = enabled;
            repairButton.Enabled = enabled;
            diagnosticButton.Enabled = enabled;
            internetDiagnosisButton.Enabled = enabled;
            exportButton.Enabled = enabled;
            importButton.Enabled = enabled;
        }

        /// <summary>
        /// The compare-and-swap takes the slot only if it was free, so two threads can never both
        /// win it. The exit-blocking mark is set only after the slot is owned.
        /// </summary>
        private bool TryEnterBusy(bool blocksExit)
        {
            if (Interlocked.CompareExchange(ref busyFlag, 1, 0) != 0)
            {
                return false;
            }

            if (blocksExit)
            {
                Interlocked.Exchange(ref exitBlockingBusyFlag, 1);
            }

            return true;
        }

        /// <summary>
        /// Clears the exit-blocking mark before releasing the slot, the reverse of TryEnterBusy's
        /// order, so the mark is set only while the slot is held.
        /// </summary>
        private void LeaveBusy(bool blocksExit)
        {
            if (blocksExit)
            {
                Interlocked.Exchange(ref exitBlockingBusyFlag, 0);
            }

            Interlocked.Exchange(ref busyFlag, 0);
        }

        /// <summary>
        /// CompareExchange with equal values works as an atomic read: it writes 0 only when the
        /// value is already 0.
        /// </summary>
        private bool IsBusy()
        {
            return Interlocked.CompareExchange(ref busyFlag, 0, 0) != 0;
        }

        /// <summary>
        /// Shows the requested state before the action runs: status text, colour, the two
        /// protection buttons and the tray text. Callers invoke it only after storing a value.
        /// </summary>
        private void ApplyPendingProtectionState()
        {
            bool shownEnabled = pendingProtectionState.HasValue && pendingProtectionState.Value;
            statusProtection.Text = shownEnabled ? T("ProtectionOn") : T("ProtectionOff");
            statusProtection.ForeColor = shownEnabled
                ? Color.FromArgb(0, 102, 0)
                : Color.FromArgb(160, 0, 0);
            enableButton.Enabled = !shownEnabled;
            disableButton.Enabled = shownEnabled;
            notifyIcon.Text = shownEnabled ? T("TrayOn") : T("TrayOff");
        }

        /// <summary>
        /// Called on the UI thread after a failure. It makes a synchronous fast-status call and
        /// ignores any error; the caller then puts the original exception message in the details
        /// line.
        /// </summary>
        private void TryRefreshStatusAfterFailure()
        {
            try
            {
                // This fast call runs directly on the UI thread and does not take the slot.
                RefreshView(app.Manager.GetFastStatus());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Posts action to the UI thread. It drops the action when the form is disposed or has no
        /// handle yet, since BeginInvoke needs a handle. Disposal is checked again when the post
        /// runs, because the form can close in between.
        /// </summary>
        private void BeginSafeInvoke(Action action)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke(new MethodInvoker(delegate
            {
                if (!IsDisposed)
                {
                    action();
                }
            }));
        }

        /// <summary>
        /// Show alone would leave a minimized window minimized; resetting the state and calling
        /// Activate bring it to the front.
        /// </summary>
        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Looks up key in the current language at call time. Lambdas that call T therefore use the
        /// language active when they run.
        /// </summary>
        private string T(string key)
        {
            return GuardianLocalization.T(currentLanguage, key);
        }

        /// <summary>
        /// Rewrites every fixed text in the current language. It also rebuilds the tray menu,
        /// because menu item texts are fixed when the items are created.
        /// </summary>
        private void ApplyStaticTexts()
        {
            Text = GuardianLocalization.AppTitle;
            titleLabel.Text = GuardianLocalization.AppTitle;
            subtitleLabel.Text = T("Subtitle");
            vpnProviderLabel.Text = T("VpnLabel");
            languageLabel.Text = T("LanguageLabel");
            recentEventsTitle.Text = T("RecentEvents");
            enableButton.Text = T("EnableProtection");
            disableButton.Text = T("DisableProtection");
            repairButton.Text = T("RepairNow");
            diagnosticButton.Text = T("DiagnosticReport");
            internetDiagnosisButton.Text = T("InternetDiagnosis");
            exportButton.Text = T("ExportSettings");
            importButton.Text = T("ImportSettings");
            authorLink.Text = T("AuthorInfo") + " - " + T("AuthorWebsite");
            supportLink.Text = T("SupportAuthor");
            licenseLink.Text = T("LicenseLink");
            nasLink.Text = T("NasLink");
            forumLink.Text = T("ForumLink");
            autostartCheck.Text = T("StartGui");
            autoEnableCheck.Text = T("AutoEnable");
            secureDnsCheck.Text = T("SecureDns");
            dohOnlyCheck.Text = T("DohOnly");
            paranoidModeCheck.Text = T("Paranoid");
            lanCutCheck.Text = T("LanCut");
            strictTunnelCheck.Text = T("StrictTunnel");
            wireGuardOnlyCheck.Text = T("WireGuardOnly");
            privacyGuardCheck.Text = T("PrivacyGuard");
            blockNtpCheck.Text = T("BlockNtp");
            blockStunCheck.Text = T("BlockStun");
            connectivityChecksCheck.Text = T("DisableNcsi");
            privacyTestsTitle.Text = T("PrivacyTests");
            dnsIpLeakLink.Text = T("DnsIpLeakTest");
            webRtcLeakLink.Text = T("WebRtcLeakTest");
            echTestLink.Text = T("EchTest");
            privacyGuideLink.Text = T("PrivacyGuide");
            minimizedCheck.Text = T("StartMinimized");
            advancedViewCheck.Text = T("AdvancedView");
            RebuildTrayMenu();
        }

        /// <summary>
        /// Clears and recreates all items so their texts use the current language. The protection
        /// items queue the same actions as the window's buttons, and Restore Internet, which calls
        /// RestoreInternetEmergency, exists only in this menu.
        /// </summary>
        private void RebuildTrayMenu()
        {
            if (trayMenu == null)
            {
                return;
            }

            trayMenu.Items.Clear();
            trayMenu.Items.Add(T("Show"), null, (s, e) => ShowWindow());
            // Uses the same arguments as the window's Enable button, so both show the requested
            // state at once and cycle the enable step texts.
            trayMenu.Items.Add(T("EnableProtection"), null, (s, e) => QueueUserManagerAction(
                T("Enabling"),
                true,
                true,
                () =>
                {
                    app.Manager.EnableProtection();
                    return app.Manager.GetStatus();
                },
                null));
            trayMenu.Items.Add(T("DisableProtection"), null, (s, e) => QueueUserManagerAction(
                T("Disabling"),
                true,
                null,
                () =>
                {
                    app.Manager.DisableProtection();
                    return app.Manager.GetStatus();
                },
                null));
            trayMenu.Items.Add(T("RepairNow"), null, (s, e) => QueueUserManagerAction(
                T("Repairing"),
                true,
                null,
                () => app.Manager.RepairProtection(),
                null));
            // RestoringInternet has its own list of step texts in GetOperationProgressMessages.
            trayMenu.Items.Add(T("RestoreInternet"), null, (s, e) => QueueUserManagerAction(
                T("RestoringInternet"),
                true,
                null,
                () => app.Manager.RestoreInternetEmergency(),
                null));
            trayMenu.Items.Add(T("InternetDiagnosis"), null, (s, e) => RunInternetDiagnosis());
            trayMenu.Items.Add(T("DiagnosticReport"), null, (s, e) => RunDiagnosticReport());
            trayMenu.Items.Add(T("ExportSettings"), null, (s, e) => RunExportSettings());
            trayMenu.Items.Add(T("ImportSettings"), null, (s, e) => RunImportSettings());
            trayMenu.Items.Add(T("AuthorWebsite"), null, (s, e) => OpenExternalLink("https://author.example"));
            trayMenu.Items.Add(T("SupportAuthor"), null,
                (s, e) => OpenExternalLink("https://www.paypal.com/cgi-bin/webscr?cmd=_donations&business=donations%40author.example&currency_code=EUR&item_name=VPN%20Guardian"));
            trayMenu.Items.Add(T("LicenseLink"), null, (s, e) => ShowLicenseDialog());
            // Exit goes through RequestExitFromTray, the only place that sets allowRealClose.
            trayMenu.Items.Add(T("ExitApp"), null, (s, e) => RequestExitFromTray());
        }

        /// <summary>
        /// Modal dialog built in code. The using blocks dispose the form and its controls when
        /// ShowDialog returns.
        /// </summary>
        private void ShowLicenseDialog()
        {
            using (Form dialog = new Form())
            using (TextBox licenseBox = new TextBox())
            using (Button okButton = new Button())
            {
                dialog.Text = T("LicenseTitle");
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Size = new Size(620, 520);
                dialog.MinimumSize = new Size(480, 360);
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.BackColor = Color.FromArgb(245, 247, 250);
                try { dialog.Icon = Icon; } catch { }

                licenseBox.Multiline = true;
                licenseBox.ReadOnly = true;
                licenseBox.ScrollBars = ScrollBars.Vertical;
                licenseBox.WordWrap = true;
                licenseBox.Font = new Font("Segoe UI", 9);
                licenseBox.Text = T("LicenseText");
                licenseBox.Location = new Point(12, 12);
                // Sizes come from the client area: the text box leaves 12 px margins and 62 px at
                // the bottom, where the 30 px button sits 40 px above the bottom edge. The anchors
                // keep this layout when the dialog is resized.
                licenseBox.Size = new Size(dialog.ClientSize.Width - 24, dialog.ClientSize.Height - 62);
                licenseBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.Size = new Size(100, 30);
                okButton.Location = new Point(dialog.ClientSize.Width - 112, dialog.ClientSize.Height - 40);
                okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                dialog.Controls.Add(licenseBox);
                dialog.Controls.Add(okButton);
                dialog.AcceptButton = okButton;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Sets the details text first, then opens url through the shell. UseShellExecute true lets
        /// a web address open in the default browser. Failures are shown in a message box.
        /// </summary>
        private void OpenExternalLink(string url)
        {
            try
            {
                detailsLabel.Text = T("OpeningLink");
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(T("LinkOpenError"), ex.Message),
                    "VPN Guardian",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks for a file name first; cancelling queues nothing. The action writes the report,
        /// reads the full status and puts the saved path into its LastLogLine for the view.
        /// </summary>
        private void RunDiagnosticReport()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = T("SaveDiagnosticTitle");
                dialog.Filter = T("TextFileFilter");
                // The default name embeds the local time as year, month and day, then hour, minute
                // and second.
                dialog.FileName = "guardian-diagnostic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                QueueUserManagerAction(
                    T("GeneratingReport"),
                    true,
                    null,
                    () =>
                    {
                        string reportPath = app.Manager.GenerateDiagnosticReport(dialog.FileName);
                        GuardianStatus status = app.Manager.GetStatus();
                        // ReportSavedLine is a format string that takes the returned path as {0}.
                        status.LastLogLine = string.Format(T("ReportSavedLine"), reportPath);
                        return status;
                    },
                    (status) => MessageBox.Show(string.Format(T("ReportSaved"), dialog.FileName), "VPN Guardian", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }
        }

        /// <summary>
        /// Locks the UI and waits for the slot, but is not exit-blocking, so it is dropped while a
        /// user action is pending. The text from DiagnoseInternetProblem is kept in a captured
        /// local and shown in afterSuccess after the view refresh.
        /// </summary>
        private void RunInternetDiagnosis()
        {
            string diagnosisResult = string.Empty;
            QueueManagerAction(
                T("DiagnosingInternet"),
                true,
                true,
                true,
                false,
                () =>
                {
                    // Written on the pool thread and read by afterSuccess only after the UI-thread
                    // post that follows.
                    diagnosisResult = app.Manager.DiagnoseInternetProblem();
                    GuardianStatus status = app.Manager.GetFastStatus();
                    status.LastLogLine = T("InternetDiagnosisDone");
                    return status;
                },
                (status) => MessageBox.Show(diagnosisResult, T("InternetDiagnosisTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        /// <summary>
        /// Same flow as the diagnostic report, using a JSON filter and ExportSettings.
        /// </summary>
        private void RunExportSettings()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = T("ExportTitle");
                dialog.Filter = T("JsonFileFilter");
                dialog.FileName = "surfshark-guardian-export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                QueueUserManagerAction(
                    T("Exporting"),
                    true,
                    null,
                    () =>
                    {
                        // The log line uses the path ExportSettings returns, while the message box
                        // afterwards shows the name chosen in the dialog.
                        string exportPath = app.Manager.ExportSettings(dialog.FileName);
                        GuardianStatus status = app.Manager.GetStatus();
                        status.LastLogLine = string.Format(T("ExportSavedLine"), exportPath);
                        return status;
                    },
                    (status) => MessageBox.Show(string.Format(T("Exported"), dialog.FileName), "VPN Guardian", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }
        }

        /// <summary>
        /// Only the chosen file name is passed on. ImportSettings returns the status that the view
        /// then shows.
        /// </summary>
        private void RunImportSettings()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = T("ImportTitle");
                dialog.Filter = T("JsonFileFilter");
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                QueueUserManagerAction(
                    T("Importing"),
                    true,
                    null,
                    () => app.Manager.ImportSettings(dialog.FileName),
                    (status) => MessageBox.Show(T("Imported"), "VPN Guardian", MessageBoxButtons.OK, MessageBoxIcon.Information));
            }
        }

        /// <summary>
        /// An exit-blocking action refuses the exit, and the refresh timer keeps running. Otherwise
        /// the timer is stopped so no new background refresh can take the busy slot while exit is
        /// decided. A plain background refresh only delays it: a pool thread polls every 150 ms and
        /// closes the form once the slot is free.
        /// </summary>
        private void RequestExitFromTray()
        {
            if (IsExitBlocked())
            {
                MessageBox.Show(
                    T("ExitBlocked"),
                    "VPN Guardian",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            refreshTimer.Stop();

            if (IsBusy())
            {
                // Both flags are set before waiting, so the later Close passes FormClosing's first
                // gate and shows no tray balloon.
                exitingFromTray = true;
                allowRealClose = true;
                detailsLabel.Text = T("ClosingAfterRefresh");
                ThreadPool.QueueUserWorkItem(delegate
                {
                    while (!IsDisposed && IsBusy())
                    {
                        Thread.Sleep(150);
                    }

                    BeginSafeInvoke(delegate
                    {
                        if (!IsDisposed)
                        {
                            // If another action took the slot meanwhile, FormClosing refuses the
                            // close and resets both flags.
                            Close();
                        }
                    });
                });
                return;
            }

            exitingFromTray = true;
            allowRealClose = true;
            Close();
        }

        /// <summary>
        /// Skipped on the exit path. Any error from the notify icon is ignored, and 1500 is the
        /// display time in milliseconds.
        /// </summary>
        private void ShowTrayBalloonOnce()
        {
            if (exitingFromTray)
            {
                return;
            }

            try
            {
                notifyIcon.BalloonTipTitle = "VPN Guardian";
                notifyIcon.BalloonTipText = T("TrayBalloon");
                notifyIcon.ShowBalloonTip(1500);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a nullable yes or no from the status; null shows NoData.
        /// </summary>
        private string ToUi(bool? value)
        {
            if (!value.HasValue)
            {
                return T("NoData");
            }
            return value.Value ? T("Yes") : T("No");
        }

        /// <summary>
        /// Atomic read of exitBlockingBusyFlag, using the same technique as IsBusy.
        /// </summary>
        private bool IsExitBlocked()
        {
            return Interlocked.CompareExchange(ref exitBlockingBusyFlag, 0, 0) != 0;
        }

        /// <summary>
        /// The pending flag is a single 0 or 1 value, written with Interlocked.
        /// </summary>
        private void MarkUserActionPending()
        {
            Interlocked.Exchange(ref pendingUserActionFlag, 1);
        }

        private void ClearPendingUserAction()
        {
            Interlocked.Exchange(ref pendingUserActionFlag, 0);
        }

        private bool HasPendingUserAction()
        {
            return Interlocked.CompareExchange(ref pendingUserActionFlag, 0, 0) != 0;
        }

        /// <summary>
        /// Three-state cell for the health line. When not applicable it shows OffShort whatever the
        /// value; otherwise unknown shows None, true shows the fixed text OK and false shows
        /// ErrorShort.
        /// </summary>
        private string ToHealthUi(bool? actualValue, bool applicable)
        {
            if (!applicable)
            {
                return T("OffShort");
            }
            if (!actualValue.HasValue)
            {
                return T("None");
            }
            return actualValue.Value ? "OK" : T("ErrorShort");
        }

        /// <summary>
        /// Switches between the advanced layout, with the form 1010 px high, and the simple one,
        /// 540 px high. Visibility is set for both modes first, then each branch places controls at
        /// fixed coordinates. In the simple view statusDns moves up to y 130, where statusTasks
        /// sits in the advanced view, and the buttons and options move up to fill the gap.
        /// </summary>
        private void ApplyViewModeLayout(bool showAdvanced)
        {
            statusTasks.Visible = showAdvanced;
            statusHealth.Visible = showAdvanced;
            statusChecks.Visible = showAdvanced;
            vpnProviderLabel.Visible = true;
            vpnProviderCombo.Visible = true;

            diagnosticButton.Visible = showAdvanced;
            internetDiagnosisButton.Visible = showAdvanced;
            exportButton.Visible = showAdvanced;
            importButton.Visible = showAdvanced;
            dohOnlyCheck.Visible = showAdvanced;
            paranoidModeCheck.Visible = showAdvanced;
            lanCutCheck.Visible = showAdvanced;
            strictTunnelCheck.Visible = showAdvanced;
            wireGuardOnlyCheck.Visible = showAdvanced;
            privacyGuardCheck.Visible = showAdvanced;
            blockNtpCheck.Visible = showAdvanced;
            blockStunCheck.Visible = showAdvanced;
            privacyTestsTitle.Visible = showAdvanced;
            dnsIpLeakLink.Visible = showAdvanced;
            webRtcLeakLink.Visible = showAdvanced;
            echTestLink.Visible = showAdvanced;
            privacyGuideLink.Visible = showAdvanced;
            connectivityChecksCheck.Visible = showAdvanced;
            recentEventsTitle.Visible = showAdvanced;
            recentEventsBox.Visible = showAdvanced;
            licenseLink.Visible = true;
            nasLink.Visible = showAdvanced;
            forumLink.Visible = showAdvanced;

            if (showAdvanced)
            {
                Size = new Size(620, 1010);
                statusDns.Location = new Point(20, 155);
                statusDns.Size = new Size(560, 48);
                enableButton.Location = new Point(20, 305);
                disableButton.Location = new Point(205, 305);
                repairButton.Location = new Point(390, 305);
                diagnosticButton.Location = new Point(20, 355);
                exportButton.Location = new Point(205, 355);
                importButton.Location = new Point(390, 355);
                internetDiagnosisButton.Location = new Point(20, 395);
                autostartCheck.Location = new Point(20, 445);
                autoEnableCheck.Location = new Point(20, 470);
                secureDnsCheck.Location = new Point(20, 495);
                dohOnlyCheck.Location = new Point(390, 495);
                paranoidModeCheck.Location = new Point(20, 520);
                lanCutCheck.Location = new Point(390, 520);
                strictTunnelCheck.Location = new Point(20, 545);
                wireGuardOnlyCheck.Location = new Point(20, 570);
                privacyGuardCheck.Location = new Point(20, 595);
                blockNtpCheck.Location = new Point(20, 620);
                blockStunCheck.Location = new Point(20, 645);
                connectivityChecksCheck.Location = new Point(20, 670);
                privacyTestsTitle.Location = new Point(390, 595);
                dnsIpLeakLink.Location = new Point(390, 620);
                webRtcLeakLink.Location = new Point(390, 645);
                echTestLink.Location = new Point(390, 670);
                privacyGuideLink.Location = new Point(390, 695);
                minimizedCheck.Location = new Point(390, 445);
                advancedViewCheck.Location = new Point(390, 470);
                recentEventsTitle.Location = new Point(20, 720);
                recentEventsBox.Location = new Point(20, 745);
                recentEventsBox.Size = new Size(560, 80);
                authorLink.Location = new Point(20, 835);
                authorLink.Size = new Size(560, 22);
                supportLink.Location = new Point(20, 860);
                supportLink.Size = new Size(220, 22);
                licenseLink.Location = new Point(250, 860);
                nasLink.Location = new Point(20, 885);
                forumLink.Location = new Point(20, 910);
                detailsLabel.Location = new Point(20, 935);
            }
            else
            {
                Size = new Size(620, 540);
                statusDns.Location = new Point(20, 130);
                statusDns.Size = new Size(560, 48);
                enableButton.Location = new Point(20, 200);
                disableButton.Location = new Point(205, 200);
                repairButton.Location = new Point(390, 200);
                autostartCheck.Location = new Point(20, 255);
                autoEnableCheck.Location = new Point(20, 280);
                secureDnsCheck.Location = new Point(20, 305);
                dohOnlyCheck.Location = new Point(390, 305);
                lanCutCheck.Location = new Point(390, 330);
                minimizedCheck.Location = new Point(390, 255);
                advancedViewCheck.Location = new Point(390, 280);
                authorLink.Location = new Point(20, 345);
                authorLink.Size = new Size(560, 22);
                supportLink.Location = new Point(20, 370);
                supportLink.Size = new Size(220, 22);
                licenseLink.Location = new Point(250, 370);
                detailsLabel.Location = new Point(20, 395);
            }
        }

        /// <summary>
        /// Creates and adds a label at the given bounds. A null font keeps the form's font.
        /// </summary>
        private Label AddLabel(int x, int y, int width, int height, Font font)
        {
            Label label = new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, height)
            };
            if (font != null)
            {
                label.Font = font;
            }
            Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Every check box shares a height of 22 px; only the position and width vary.
        /// </summary>
        private CheckBox AddCheckBox(int x, int y, int width, string text)
        {
            CheckBox checkBox = new CheckBox
            {
                Location = new Point(x, y),
                Size = new Size(width, 22),
                Text = text
            };
            Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Combo item that pairs a provider id with its display name. ToString returns the name,
        /// which the ComboBox displays.
        /// </summary>
        private sealed class VpnProviderItem
        {
            public VpnProviderItem(string id, string name)
            {
                Id = id;
                Name = name;
            }

            public string Id { get; private set; }
            public string Name { get; private set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Same shape for languages: a code plus a display name.
        /// </summary>
        private sealed class LanguageItem
        {
            public LanguageItem(string code, string name)
            {
                Code = code;
                Name = name;
            }

            public string Code { get; private set; }
            public string Name { get; private set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Each link captures its own url for its click handler, and the width is fixed at 170 px.
        /// </summary>
        private LinkLabel AddPrivacyLink(int x, int y, string text, string url)
        {
            LinkLabel linkLabel = new LinkLabel
            {
                Location = new Point(x, y),
                Size = new Size(170, 22),
                Text = text,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            linkLabel.LinkClicked += (s, e) => OpenExternalLink(url);
            Controls.Add(linkLabel);
            return linkLabel;
        }

        /// <summary>
        /// Rebuilds the items only when the count or any id, compared ignoring case, differs from
        /// the status, so a refresh with the same providers keeps the existing items. It then
        /// selects the status's provider. These selection changes happen inside RefreshView with
        /// refreshing true, so none are sent back to the manager.
        /// </summary>
        private void RefreshVpnProviderCombo(GuardianStatus status)
        {
            string[] ids = status.AvailableVpnProviderIds ?? new string[0];
            string[] names = status.AvailableVpnProviderNames ?? new string[0];
            string selectedId = status.SelectedVpnProviderId ?? string.Empty;

            bool needsRebuild = vpnProviderCombo.Items.Count != ids.Length;
            if (!needsRebuild)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    VpnProviderItem currentItem = vpnProviderCombo.Items[i] as VpnProviderItem;
                    if (currentItem == null || !string.Equals(currentItem.Id, ids[i], StringComparison.OrdinalIgnoreCase))
                    {
                        needsRebuild = true;
                        break;
                    }
                }
            }

            if (needsRebuild)
            {
                vpnProviderCombo.Items.Clear();
                for (int i = 0; i < ids.Length; i++)
                {
                    // A missing or blank name falls back to the id. Example: ids a and b with only
                    // the name A give the items A and b.
                    string providerName = i < names.Length && !string.IsNullOrWhiteSpace(names[i])
                        ? names[i]
                        : ids[i];
                    vpnProviderCombo.Items.Add(new VpnProviderItem(ids[i], providerName));
                }
            }

            for (int i = 0; i < vpnProviderCombo.Items.Count; i++)
            {
                VpnProviderItem item = vpnProviderCombo.Items[i] as VpnProviderItem;
                if (item != null && string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                {
                    vpnProviderCombo.SelectedIndex = i;
                    return;
                }
            }

            // Reached only when no item matches selectedId. After a rebuild, Clear has reset the
            // selection, so the first item is chosen; otherwise the earlier selection stays.
            if (vpnProviderCombo.Items.Count > 0 && vpnProviderCombo.SelectedIndex < 0)
            {
                vpnProviderCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same rebuild-and-select logic as RefreshVpnProviderCombo, for languages. The code to
        /// select is normalized by NormalizeLanguageCode, the same way RefreshView sets
        /// currentLanguage.
        /// </summary>
        private void RefreshLanguageCombo(GuardianStatus status)
        {
            string[] ids = status.AvailableLanguageCodes ?? new string[0];
            string[] names = status.AvailableLanguageNames ?? new string[0];
            string selectedCode = GuardianLocalization.NormalizeLanguageCode(status.LanguageCode);

            bool needsRebuild = languageCombo.Items.Count != ids.Length;
            if (!needsRebuild)
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    LanguageItem currentItem = languageCombo.Items[i] as LanguageItem;
                    if (currentItem == null || !string.Equals(currentItem.Code, ids[i], StringComparison.OrdinalIgnoreCase))
                    {
                        needsRebuild = true;
                        break;
                    }
                }
            }

            if (needsRebuild)
            {
                languageCombo.Items.Clear();
                for (int i = 0; i < ids.Length; i++)
                {
                    string languageName = i < names.Length && !string.IsNullOrWhiteSpace(names[i])
                        ? names[i]
                        : ids[i];
                    languageCombo.Items.Add(new LanguageItem(ids[i], languageName));
                }
            }

            for (int i = 0; i < languageCombo.Items.Count; i++)
            {
                LanguageItem item = languageCombo.Items[i] as LanguageItem;
                if (item != null && string.Equals(item.Code, selectedCode, StringComparison.OrdinalIgnoreCase))
                {
                    languageCombo.SelectedIndex = i;
                    return;
                }
            }

            if (languageCombo.Items.Count > 0 && languageCombo.SelectedIndex < 0)
            {
                languageCombo.SelectedIndex = 0;
            }
        }
    }
}
