/*
 * Runs a five-page install wizard that obtains a signed update manifest, fetches the stage-0
 * archive it names, unpacks it into the chosen root and runs the unpacked updater as a child
 * process. The constructor reads command-line options and opens any payload appended to the
 * executable. After the form is shown, PrefetchManifest runs on a worker thread. BeginInstall then
 * runs Install on another worker thread, and worker code reaches the UI only through Say, SetPhase
 * and Progress. CancelSetup and OnFormClosing share _cancelling, the token source and _child to
 * stop an install in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using RenveNix.Update;

namespace EvroTro
{
    // RenveNix DJ setup wizard. Fetches the release's stage-0 archive, either
    // from the payload appended to this executable (full install) or from the
    // update channel (downloader), unpacks it into the chosen folder and runs
    // the extracted updater there.

    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// The wizard's pages. GoNext and GoBack move between them by explicit cases, not by the
        /// enum's numeric order.
        /// </summary>
        private enum Page { Welcome, Licence, Location, Installing, Done }
        /// <summary>
        /// EnsureWebView2 downloads from here only when HasWebView2 finds no runtime registered.
        /// </summary>
        private const string WebView2Bootstrapper = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        /// <summary>
        /// Shown read-only on the Licence page. BuildLicence converts its bare LF line endings to
        /// CRLF, because a multiline TextBox breaks lines only at CRLF.
        /// </summary>
        private const string LicenceText =
            "mixstudio.example\n\nEND USER LICENCE AGREEMENT\n\n\n" +
            "0. WHAT THIS IS\n\nThis software is FREEWARE. It exists to add, search and enjoy massive libraries -libraries so large that finding anything in them by hand stopped being realistic several thousand items ago.\n\nThat is the entire ambition. Anything else it appears to do is a bonus, and bonuses are not warranted.\n\nInstallation is acceptance. If any term below is unacceptable, cancel this installer and nothing further will be installed, which is itself a fully supported outcome.\n\n\n" +
            "1. YOU ARE PROMISED NOTHING\n\nTHE SOFTWARE IS PROVIDED \"AS IS\" AND \"AS AVAILABLE\", WITHOUT WARRANTY OR GUARANTEE OF ANY KIND, WHETHER EXPRESS, IMPLIED OR STATUTORY, INCLUDING WITHOUT LIMITATION ANY IMPLIED WARRANTY OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, TITLE, ACCURACY OR NON-INFRINGEMENT.\n\nYou are promised nothing. Not that it will run. Not that it will keep running. Not\nthat it will run tomorrow the way it ran today. Not that it will suit your hardware, your workflow, your standards, your schedule, your way of life, your political beliefs, your race, your religion, your star sign, your taste, or the opinion of anyone standing near you at the time.\n\nNo promise is made that any defect will ever be identified, acknowledged, prioritised, reproduced, or corrected. No promise is made that your data will be read correctly, written correctly, retained, ordered, interpreted, or  returned in recognisable condition.\n\nNo statement made anywhere - in documentation, in a description, on a website, in a video, in a forum post, in a changelog, or by any enthusiastic person whatsoever - creates a warranty. If it is not in this document, it is not a term.\n\n\n" +
            "2. SYSTEM REQUIREMENTS\n\nThe software is intended for Microsoft Windows 11, 64-bit.\n\n  * A fast processor.\n  * A fast graphics card.\n  * A great deal of memory.\n  * Solid-state storage. Mechanical drives are permitted in the way that walking to another city is permitted.\n\nMore power produces better performance. Less power produces less performance. This\nrelationship is not a defect, is not negotiable, and has been observed by others.\n\nIdeally: a new and powerful computer. The word \"ideally\" is doing a considerable amount of work in that sentence and should be read carefully.\n\nThese figures are guidance, not a specification, and no configuration of hardware - however expensive, however recent, however well reviewed - constitutes a promise that anything will work on it.\n\n\n" +
            "3. YOUR RISK. ENTIRELY.\n\nYou are solely responsible for how the software is used, including during any paid engagement, live performance, broadcast, recording, deadline, demonstration, or any other situation in which failure would cost money, time, reputation or opportunity.\n\nKeep your own backups of anything you cannot afford to lose. Test thoroughly before depending on it. Have a fallback. Then have a fallback for the fallback.\n\nChoosing to rely on this software is a life decision, and life decisions belong to the person making them.\n\n\n" +
            "4. NO LIABILITY IS ACCEPTED BY ANYONE\n\nTO THE MAXIMUM EXTENT PERMITTED BY LAW, NO PARTY CONNECTED WITH THIS SOFTWARE - INCLUDING ITS AUTHORS, CONTRIBUTORS, DISTRIBUTORS, LICENSORS AND SUPPLIERS - SHALL BE LIABLE FOR ANY CLAIM, DAMAGE, LOSS, COST OR OTHER LIABILITY OF ANY KIND ARISING FROM OR CONNECTED TO THE SOFTWARE OR ITS USE.\n\nThat exclusion covers direct, indirect, incidental, special, consequential, exemplary and punitive damages; lost profits, lost income, lost engagements,  lost opportunities and lost goodwill; loss, corruption, deletion or  misinterpretation of data of any kind; damage to hardware; wasted time; and business interruption - even where the possibility of such loss was known, foreseeable, or pointed out in advance and in writing.\n\nWhere liability cannot lawfully be excluded, total liability for all claims combined is limited to the amount actually paid for the software, which for freeware is nothing, and nothing is a number.\n\nYou agree not to bring any claim in respect of the software. Nothing in this agreement excludes liability for fraud, or for death or personal injury caused by negligence, where the law does not permit that exclusion.\n\n\n" +
            "5. NO REFUNDS. EVER.\n\nALL SALES ARE FINAL. There are no refunds, no returns, no exchanges, no trial refunds, no partial or pro-rata credits, and no compensation of any kind.\n\nCancelling a subscription stops the next payment. Everything already paid for remains available until the end of the period it was paid for, after which the software returns to the free feature set. Time already used is not refunded, and neither is time not used.\n\nA one-time purchase is one payment, no renewal, and no refund.\n\nThe free version exists precisely so that a purchase can be an informed decision. Making that decision is optional. Reversing it is not. Chargebacks and payment disputes are not accepted and will end the licence.\n\n\n" +
            "6. THE LICENCE GRANTED\n\nSubject to these terms, a personal, non-exclusive, non-transferable, revocable licence to install and use the software is granted. Paid licences are tied to one computer unless stated otherwise at the time of purchase.\n\nThe software may not be resold, rented, sublicensed, redistributed or published. It may not be reverse engineered, decompiled or disassembled, its licensing may not be defeated or worked around, and it may not be used unlawfully. Any of these ends the licence immediately, without notice and without refund.\n\n\n" +
            "7. IT UPDATES ITSELF\n\nThe software checks for updates and can download and install them. Optional components are downloaded only when requested, and their sizes are shown first. Updates may add, change or remove functionality at any time, for any reason, or for no stated reason at all.\n\nContinuing to use the software after an update is acceptance of that update.\n\n\n" +
            "8. YOUR DATA\n\nThe software reads, analyses and can modify your data and the files it is pointed at, and stores data of its own on your computer. That is what it is for. Nothing is gained by being surprised about it later.\n\nBack up anything you cannot afford to lose before pointing it at a collection.\n\nSome optional functionality sends limited information to third-party services in order to work. Those services operate under their own terms.\n\n\n" +
            "9. THIRD-PARTY COMPONENTS\n\nThe software includes components owned by others, each under its own licence. Those licences continue to apply to those components and nothing in this document overrides them.\n\n\n" +
            "10. GENERAL\n\nThese terms may change for future versions. If any part of this agreement is found unenforceable, the remainder stays in force. Failure to enforce a term is not a waiver of it. This is the entire agreement regarding the software and replaces anything said or written previously, however confidently it was said.\n\nSome jurisdictions do not allow the exclusion of certain warranties or the limitation of certain damages, so parts of sections 1, 4 and 5 may not apply. In that case those exclusions apply to the fullest extent the law allows, and every other term remains in force.\n\n\n" +
            "Copyright \u00A9 2026 mixstudio.example. All rights reserved.\n";

        /// <summary>
        /// Update channel name, from --channel or "stable". It names the manifest fetched online,
        /// and it is passed to the updater and written to the registry.
        /// </summary>
        private readonly string _channel;
        /// <summary>
        /// Set by the bare --silent flag. The install then starts as soon as the manifest prefetch
        /// ends, and the form closes itself at the end without showing a message box on failure.
        /// </summary>
        private readonly bool _silent;
        /// <summary>
        /// Folder from --dir, or null. When the location box is filled, it wins over a recorded
        /// install root and the default.
        /// </summary>
        private readonly string _dirOverride;

        private readonly Panel _body = new Panel();
        /// <summary>
        /// Kept as a field because GoTo rewrites the header subtitle for each page.
        /// </summary>
        private readonly Label _headSub = new Label();
        private Button _back, _next, _cancel;
        private CheckBox _accept, _launch, _desktopIcon;
        private TextBox _dir;
        private Label _spaceInfo, _installDetail, _installHead;
        private ProgressBar _bar;
        private Page _page;
        /// <summary>
        /// Each page control is built once in the constructor, and GoTo only toggles Visible. State
        /// such as the licence tick and the folder text therefore survives Back and Next.
        /// </summary>
        private readonly Dictionary<Page, Control> _pages = new Dictionary<Page, Control>();
        /// <summary>
        /// Labels whose MaximumSize ApplyWrapWidths recomputes, so an AutoSize label wraps instead
        /// of growing past the window. Para registers each label it makes.
        /// </summary>
        private readonly List<Label> _wrap = new List<Label>();
        private readonly List<PictureBox> _art = new List<PictureBox>();
        /// <summary>
        /// The same token reaches the download in Install. CancelSetup cancels it and Dispose
        /// releases it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Written by PrefetchManifest on a worker thread and read on the UI thread by
        /// UpdateSpaceInfo and by Install. It stays null until ParseSigned returns a manifest.
        /// </summary>
        private UpdateManifest _manifest;
        /// <summary>
        /// Message that Install leaves for BeginInstall to show on failure. Cancellation paths set
        /// it to null.
        /// </summary>
        private string _error;

        // Offline, this instance carries a full install: the archive is
        // appended to this executable and the signed manifest is its channel
        // token.
        private readonly OfflinePayload _payload;

        private static string ChannelBase { get { return UpdatePaths.ChannelBase; } }

        private bool IsOffline
        {
            // Offline mode needs both a payload and a non-empty channel token. A payload without a
            // token still has its extractor installed as BlobFetcher.LocalSource by the
            // constructor.
            get { return _payload != null && !string.IsNullOrEmpty(_payload.ChannelToken); }
        }

        // Branding follows the payload kind.
        private string BrandPng
        {
            // Chooses the header artwork. The window icon in the constructor follows the same
            // offline/online choice.
            get { return IsOffline ? "galtalixClosed.png" : "galtalixDown.png"; }
        }

        private string KindLine
        {
            get
            {
                // Shown in gold on the Welcome page under the heading.
                return IsOffline
                    ? "Full install \u2014 installs everything except special features. No download, no internet needed."
                    : "Downloader \u2014 downloads the latest release, then installs it.";
            }
        }

        /// <summary>
        /// Set once the user confirms stopping an install, and never cleared. Afterwards the next
        /// Cancel press closes without asking, OnFormClosing lets a close through during
        /// Installing, and BeginInstall closes instead of reporting.
        /// </summary>
        private bool _cancelling;
        /// <summary>
        /// The running updater process. Install sets it on the worker thread and StopInstaller
        /// reads it on the UI thread; it is null whenever no updater is running.
        /// </summary>
        private Process _child;

        /// <summary>
        /// Starts at 1. Only a successful install sets it to 0, and every cancel path sets it back
        /// to 1.
        /// </summary>
        public int ExitCode { get; private set; } = 1;

        public SetupForm(string[] args)
        {
            // --channel and --dir take the following argument. A flag given as the last argument
            // with no value yields null from ArgValue.
            _channel = ArgValue(args, "--channel") ?? "stable";
            _dirOverride = ArgValue(args, "--dir");
            // --silent is a bare flag, matched anywhere in the arguments regardless of case.
            _silent = args.Any(delegate (string x) { return string.Equals(x, "--silent", StringComparison.OrdinalIgnoreCase); });

            // When a payload opens, its TryExtractBlob becomes BlobFetcher's local source.
            // PrefetchManifest clears it again if the payload's own manifest fails to parse.
            _payload = OfflinePayload.Open(UpdatePaths.SelfPath());
            if (_payload != null)
                BlobFetcher.LocalSource = _payload.TryExtractBlob;

            // Layout is suspended while controls are added. ResumeLayout(true) below then performs
            // a single layout pass.
            SuspendLayout();
            Font = Theme.Body;
            // Design font metrics are 7x17 pixels. AutoScaleMode.Font scales the layout by the
            // actual font's ratio to these, and FitToScreen reuses 17 as its baseline height.
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            Text = IsOffline ? "RenveNix DJ - Full Install" : "RenveNix DJ - Download and Install";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Initial size and floor only. FitToScreen clears this minimum and replaces it with a
            // screen-aware clamp.
            ClientSize = new Size(628, 462);
            MinimumSize = new Size(512, 400);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Icon = Theme.LoadEmbeddedIcon(IsOffline ? "galtalixClosed.ico" : "galtalixDown.ico");

            _body.Dock = DockStyle.Fill;
            _body.BackColor = Theme.Window;
            _body.Padding = new Padding(Theme.Pad, Theme.GapWide, Theme.Pad, Theme.Gap);
            // Docking runs in reverse order of addition, so the header (Top) and the footer
            // (Bottom) claim their edges first and the Fill body takes what remains.
            Controls.Add(_body);
            Controls.Add(BuildFooter());
            Controls.Add(BuildHeader());

            _pages[Page.Welcome] = BuildWelcome();
            _pages[Page.Licence] = BuildLicence();
            _pages[Page.Location] = BuildLocation();
            _pages[Page.Installing] = BuildInstalling();
            _pages[Page.Done] = BuildDone();
            // Every page is docked to fill the body and starts hidden; GoTo shows exactly one.
            foreach (Control p in _pages.Values) { p.Dock = DockStyle.Fill; p.Visible = false; _body.Controls.Add(p); }

            ResumeLayout(true);
            // Sets the buttons and subtitle for the first page before the form is shown.
            GoTo(Page.Welcome);

            // FitToScreen resizes before the first paint, so wrap widths are computed from the
            // final size.
            Load += delegate { FitToScreen(); ApplyWrapWidths(); };
            // Wraps again with the real sizes and fetches the manifest off the UI thread. It then
            // refreshes the space line if the user has already reached Location. A silent install
            // starts only after the prefetch has finished.
            Shown += async delegate
            {
                ApplyWrapWidths();
                await Task.Run(delegate { PrefetchManifest(); });
                if (_page == Page.Location) UpdateSpaceInfo();
                if (_silent) BeginInstall();
            };
        }

        /// <summary>
        /// Clamps the client area to 64 percent of the work area while keeping a font-scaled floor.
        /// Example at the design font on a 1920x1040 work area: caps are 1228x665, the floor is
        /// 512x400, and a 628x462 client area stays 628x462.
        /// </summary>
        private void FitToScreen()
        {
            try
            {
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                int winCap = (int)(wa.Width * 0.64), vCap = (int)(wa.Height * 0.64);
                // The 512x400 floor was designed for a 17px font height; scale
                // it to the current font metrics.
                float scale = CurrentAutoScaleDimensions.Height / 17f;
                // A zero or NaN font height would collapse the floor, so it falls back to
                // unscaled.
                if (scale <= 0f || float.IsNaN(scale)) scale = 1f;
                // The floor never exceeds the screen on a small display.
                int fitW = Math.Min(winCap, (int)(512f * scale)), fitV = Math.Min(vCap, (int)(400f * scale));
                int w = Math.Max(fitW, Math.Min(ClientSize.Width, winCap));
                int h = Math.Max(fitV, Math.Min(ClientSize.Height, vCap));
                // Cleared so the fixed floor cannot stop the window shrinking on a small display;
                // the clamp above is the only lower bound from here on.
                MinimumSize = Size.Empty;
                ClientSize = new Size(w, h);
                // Centre on the work area of the screen the form is on.
                Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + (wa.Height - Height) / 2);
                // Narrow windows drop the artwork rather than crush the copy.
                bool art = w >= (int)(500f * scale);
                foreach (PictureBox p in _art) p.Visible = art;
            }
            catch { }
        }

        /// <summary>
        /// Caps each registered label's width at the room its parent leaves, so AutoSize text wraps
        /// onto more lines. A height of 0 means no height limit. Example: a 600-pixel parent with
        /// no padding and no margins gives MaximumSize 600x0.
        /// </summary>
        private void ApplyWrapWidths()
        {
            foreach (Label l in _wrap)
            {
                Control p = l.Parent;
                // Labels not yet placed in a parent are skipped until the next call.
                if (p == null) continue;
                // Column-aware: in a multi-column table a label only gets the
                // width of its own column.
                int avail = p.ClientSize.Width - p.Padding.Horizontal - l.Margin.Horizontal;
                TableLayoutPanel tlp = p as TableLayoutPanel;
                if (tlp != null && tlp.ColumnCount > 1)
                {
                    try
                    {
                        // GetColumnWidths can throw before the table has been laid out. The
                        // parent-wide width computed above is then kept.
                        int[] cw = tlp.GetColumnWidths();
                        int col = tlp.GetColumn(l);
                        if (col >= 0 && col < cw.Length) avail = cw[col] - l.Margin.Horizontal;
                    }
                    catch { }
                }
                // Widths of 40 or less, as in a parent that is not yet sized, leave the previous
                // cap untouched.
                if (avail > 40) l.MaximumSize = new Size(avail, 0);
            }
        }

        // ---- header / footer bars -----------------------------------------

        private Control BuildHeader()
        {
            // Header bar. Its Paint handler draws a gold rule along the bottom pixel row.
            Panel top = new Panel { Dock = DockStyle.Top, Height = Theme.HeaderH, BackColor = Theme.Panel,
                Padding = new Padding(Theme.Pad, 0, Theme.Pad, 0) };
            top.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Gold))
                    e.Graphics.DrawLine(p, 0, top.Height - 1, top.Width, top.Height - 1);
            };
            TableLayoutPanel strip = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                BackColor = Color.Transparent
            };
            // The artwork column sizes to its image, and the title column takes the rest of the
            // width.
            strip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The artwork height matches the two text lines (title in H1 plus subtitle in Body)
            // plus 4 pixels, and never drops below 28.
            int textH;
            using (Graphics metricG = CreateGraphics())
                textH = (int)Math.Ceiling(metricG.MeasureString("RenveNix DJ", Theme.H1).Height
                    + metricG.MeasureString("mixstudio.example", Theme.Body).Height) + 4;
            int brandSz = Math.Max(28, textH);
            PictureBox brand = new PictureBox
            {
                Image = Theme.Scale(Theme.LoadEmbedded(BrandPng), brandSz),
                SizeMode = PictureBoxSizeMode.AutoSize, BackColor = Color.Transparent,
                Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 14, 0)
            };
            FlowLayoutPanel titles = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                BackColor = Color.Transparent, Anchor = AnchorStyles.Left, Margin = new Padding(0)
            };
            Label title = new Label
            {
                Text = "RenveNix DJ", Font = Theme.H1, ForeColor = Theme.Gold,
                AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 2)
            };
            _headSub.Text = "mixstudio.example";
            _headSub.Font = Theme.Body; _headSub.ForeColor = Theme.Muted;
            _headSub.AutoSize = true; _headSub.BackColor = Color.Transparent;
            _headSub.Margin = new Padding(1, 0, 0, 0);
            titles.Controls.Add(title);
            titles.Controls.Add(_headSub);
            strip.Controls.Add(brand, 0, 0);
            strip.Controls.Add(titles, 1, 0);
            top.Controls.Add(strip);
            return top;
        }

        /// <summary>
        /// Footer bar with a border line inset by the side padding, holding the three navigation
        /// buttons.
        /// </summary>
        private Control BuildFooter()
        {
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = Theme.FooterH, BackColor = Theme.Window,
                Padding = new Padding(Theme.Pad, Theme.Gap, Theme.Pad, Theme.Gap) };
            bottom.Paint += delegate (object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, Theme.Pad, 0, bottom.Width - Theme.Pad, 0);
            };
            _back = Theme.MakeButton("Back", false); _next = Theme.MakeButton("Next", true); _cancel = Theme.MakeButton("Cancel", false);
            _back.Click += delegate { GoBack(); };
            _next.Click += delegate { GoNext(); };
            _cancel.Click += delegate { CancelSetup(); };
            // In a right-to-left flow the first control added sits rightmost, so the order is
            // Cancel at the right edge, then Next, then Back.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(0)
            };
            // Gap between the footer buttons.
            _cancel.Margin = new Padding(Theme.Gap, 0, 0, 0);
            _next.Margin = new Padding(Theme.Gap, 0, 0, 0);
            _back.Margin = new Padding(Theme.Gap, 0, 0, 0);
            buttons.Controls.Add(_cancel);
            buttons.Controls.Add(_next);
            buttons.Controls.Add(_back);
            bottom.Controls.Add(buttons);
            return bottom;
        }

        // ---- pages --------------------------------------------------------

        private Label Head(string text)
        {
            return new Label
            {
                Text = text, Font = Theme.H2, ForeColor = Theme.Text,
                AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// Every label made here is registered in _wrap. Colour and font default to muted body
        /// text.
        /// </summary>
        private Label Para(string text, Color? colour = null, Font font = null)
        {
            Label l = new Label { Text = text };
            l.Font = font ?? Theme.Body;
            l.ForeColor = colour ?? Theme.Muted;
            l.AutoSize = true;
            l.BackColor = Color.Transparent;
            l.Margin = new Padding(0, 0, 0, Theme.Gap);
            _wrap.Add(l);
            return l;
        }

        private static CheckBox Check(string text, bool chk = false)
        {
            CheckBox c = Theme.MakeCheck(text, chk);
            c.Margin = new Padding(0, Theme.Gap, 0, 0);
            return c;
        }

        /// <summary>
        /// Single full-width column that grows with its content; several pages start from this
        /// layout.
        /// </summary>
        private static TableLayoutPanel Stack()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent, Margin = new Padding(0), Padding = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) }
            };
        }

        private Control BuildWelcome()
        {
            TableLayoutPanel t = Stack();
            // Anchored left and right rather than docked, so it spans the body's width but keeps
            // its natural height.
            t.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            Label head = new Label
            {
                Text = "Let's get started", Font = Theme.H1, ForeColor = Theme.Text,
                AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Theme.Gap)
            };
            t.Controls.Add(head);
            Label kind = new Label
            {
                Text = KindLine, Font = Theme.Body, ForeColor = Theme.Gold,
                AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Theme.Gap)
            };
            // Registered by hand because it is built without Para.
            _wrap.Add(kind);
            t.Controls.Add(kind);
            t.Controls.Add(Para(IsOffline
                ? "This installs RenveNix DJ, LiveShow Pro, Photo Editor, Event Book, and Video Editor. Special features are chosen later in the app."
                : "This downloads, then installs RenveNix DJ, LiveShow Pro, Photo Editor, Event Book, and Video Editor. Special features are chosen later in the app."));
            t.Controls.Add(Para("Close any other programs, then press Next."));
            return t;
        }

        private Control BuildLicence()
        {
            // Rows 0 and 1 are auto-sized and receive no control. Row 2 takes all remaining height
            // for the text box, and row 3 holds the checkbox.
            TableLayoutPanel t = new TableLayoutPanel { ColumnCount = 1, RowCount = 4,
                BackColor = Color.Transparent, Padding = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
                RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.Percent, 100f), new RowStyle(SizeType.AutoSize) } };
            TextBox box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Theme.Panel, ForeColor = Color.FromArgb(212, 212, 212),
                BorderStyle = BorderStyle.FixedSingle, Font = Theme.Body, WordWrap = true,
                Dock = DockStyle.Fill, Margin = new Padding(0, Theme.Gap, 0, 0), TabStop = true,
                Text = LicenceText.Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            // Puts the caret at the start so the text opens at the top with nothing selected. The
            // GotFocus handler repeats this because tabbing into a TextBox selects all of its
            // text.
            box.SelectionStart = 0; box.SelectionLength = 0;
            box.GotFocus += delegate { box.SelectionStart = 0; box.SelectionLength = 0; };
            _accept = Check("I have read and accept these terms, including no warranty and no refunds.", false);
            // Next follows the tick. AcceptButtonForPage then binds Enter to Next only while Next
            // is enabled.
            _accept.CheckedChanged += delegate { _next.Enabled = _accept.Checked; AcceptButtonForPage(); };
            t.Controls.Add(box, 0, 2);
            t.Controls.Add(_accept, 0, 3);
            return t;
        }

        private Control BuildLocation()
        {
            TableLayoutPanel t = Stack();
            t.Dock = DockStyle.Top;
            // Scrolls when its content is taller than the body, so the shortcut box stays reachable.
            t.AutoScroll = true;
            t.Controls.Add(Head("Options"));
            t.Controls.Add(Para("RenveNix DJ will be installed in this folder."));

            // The text box column takes the remaining width; Browse keeps its own size.
            TableLayoutPanel row = new TableLayoutPanel { ColumnCount = 2, RowCount = 1,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
                BackColor = Color.Transparent, Margin = new Padding(0, Theme.Gap, 0, Theme.Gap) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Initial folder comes from --dir first, then the root recorded by a previous install,
            // then the default root.
            _dir = new TextBox
            {
                Text = _dirOverride ?? ExistingInstall() ?? UpdatePaths.DefaultInstallRoot,
                BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.Body, Dock = DockStyle.Fill,
                Margin = new Padding(0, 3, Theme.Gap, 0)
            };
            // Each edit refreshes the required and available space for the drive the text points
            // at.
            _dir.TextChanged += delegate { UpdateSpaceInfo(); };
            Button browse = Theme.MakeButton("Browse...", false);
            browse.Margin = new Padding(0);
            browse.Click += OnBrowse;
            row.Controls.Add(_dir, 0, 0);
            row.Controls.Add(browse, 1, 0);
            t.Controls.Add(row);

            // Empty until UpdateSpaceInfo fills its two lines.
            _spaceInfo = Para("", Theme.Muted);
            _spaceInfo.Margin = new Padding(0, 0, 0, Theme.GapWide);
            t.Controls.Add(_spaceInfo);

            Label shortcuts = Para("Shortcuts", Theme.Gold);
            shortcuts.Margin = new Padding(0, 0, 0, 4);
            t.Controls.Add(shortcuts);
            t.Controls.Add(Para("A Start menu folder named RenveNix DJ is created, with RenveNix DJ, LiveShow Pro, Photo Editor, Event Book, and Video Editor."));
            _desktopIcon = Check("Also create a desktop shortcut", true);
            _desktopIcon.Margin = new Padding(0, 0, 0, Theme.GapWide);
            t.Controls.Add(_desktopIcon);

            Label note = Para("RenveNix DJ keeps its library, settings and reports in this folder too, and an uninstall never removes them. Windows may ask for permission the first time the folder is created.",
                Theme.Dim, Theme.Small);
            t.Controls.Add(note);
            return t;
        }

        private Control BuildInstalling()
        {
            // The 40 and 60 percent rows around an auto-sized middle row place the status block
            // slightly above the vertical centre.
            TableLayoutPanel outer = new TableLayoutPanel
            {
                ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent, Padding = new Padding(0),
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
                RowStyles = { new RowStyle(SizeType.Percent, 40f), new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.Percent, 60f) }
            };
            TableLayoutPanel t = Stack();
            t.Dock = DockStyle.Fill;
            _installHead = Head("Installing");
            t.Controls.Add(_installHead);
            t.Controls.Add(Para("This will only take a moment."));
            // Marquee until Progress first receives a known total, which switches it to a
            // continuous bar.
            _bar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30,
                Height = 20, Dock = DockStyle.Fill, Margin = new Padding(0, Theme.Gap, 0, Theme.Gap)
            };
            t.Controls.Add(_bar);
            _installDetail = Para("Starting...");
            _installDetail.AutoEllipsis = true;
            t.Controls.Add(_installDetail);
            outer.Controls.Add(new Panel { BackColor = Color.Transparent }, 0, 0);
            outer.Controls.Add(t, 0, 1);
            return outer;
        }

        private Control BuildDone()
        {
            TableLayoutPanel t = Stack();
            t.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            t.Controls.Add(new Label { Text = "All done", Font = Theme.H1, ForeColor = Theme.Text,
                AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, Theme.Gap) });
            t.Controls.Add(Para("Installed. Start menu folder RenveNix DJ has RenveNix DJ, LiveShow Pro, Photo Editor, Event Book, and Video Editor."));
            // Read by GoNext when Finish is pressed.
            _launch = Check("Launch RenveNix DJ now", true);
            t.Controls.Add(_launch);
            return t;
        }

        // ---- navigation ---------------------------------------------------

        private void GoTo(Page p)
        {
            // Shows only page p and resets the subtitle and buttons for it. A property a case does
            // not set keeps the previous page's value; Cancel's text, for instance, is set only on
            // Installing.
            _page = p;
            foreach (KeyValuePair<Page, Control> kv in _pages) kv.Value.Visible = (kv.Key == p);
            switch (p)
            {
                case Page.Welcome: _headSub.Text = "mixstudio.example"; _back.Enabled = false; _next.Enabled = true; _next.Text = "Next"; _cancel.Enabled = true; break;
                case Page.Licence: _headSub.Text = "Licence and terms"; _back.Enabled = true; _next.Enabled = _accept.Checked; _next.Text = "Next"; break;
                // On Location, Next reads "Install", and the space line is refreshed from the
                // current folder.
                case Page.Location: _headSub.Text = "Choose where to install"; _back.Enabled = true; _next.Enabled = true; _next.Text = "Install"; UpdateSpaceInfo(); break;
                case Page.Installing: _headSub.Text = "Installing"; _back.Enabled = false; _next.Enabled = false; _cancel.Enabled = true; _cancel.Text = "Cancel"; break;
                case Page.Done: _headSub.Text = "Finished"; _back.Enabled = false; _next.Enabled = true; _next.Text = "Finish"; _cancel.Enabled = false; break;
            }
            // Reapplied because enabling changes and newly visible labels affect Enter and
            // wrapping.
            AcceptButtonForPage();
            ApplyWrapWidths();
        }

        private void AcceptButtonForPage()
        {
            // Enter presses Next only when Next is enabled; otherwise Enter has no default button.
            AcceptButton = _next.Enabled ? (IButtonControl)_next : null;
        }

        private void GoBack()
        {
            // Back acts only on Licence and Location; on other pages the call does nothing.
            if (_page == Page.Licence) GoTo(Page.Welcome);
            else if (_page == Page.Location) GoTo(Page.Licence);
        }

        private void GoNext()
        {
            switch (_page)
            {
                case Page.Welcome: GoTo(Page.Licence); break;
                case Page.Licence: GoTo(Page.Location); break;
                case Page.Location: BeginInstall(); break;
                // Finish may launch the program, then sets exit code 0 and closes. OnFormClosing
                // lets the close through because the page is Done.
                case Page.Done: if (_launch.Checked) LaunchApp(); ExitCode = 0; Close(); break;
            }
        }

        // First press only asks; an install in flight is stopped by cancelling
        // the download and killing the child installer process. Once that stop
        // has been requested, the second press bypasses the confirmation and
        // closes the window.
        private void CancelSetup()
        {
            if (_cancelling)
            {
                // The stop was already requested. A second press must not raise
                // another confirmation, which could be hidden behind this window.
                ForceClose();
                return;
            }
            // The question changes depending on whether an install is running.
            if (MessageBox.Show(this, _page == Page.Installing ? "Stop and exit setup?" : "Cancel the installation?", "RenveNix DJ Setup",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Before Installing nothing has started, so closing is enough. OnFormClosing does not
            // ask again because the page is not Installing.
            if (_page != Page.Installing) { ExitCode = 1; Close(); return; }
            // Set first so that OnFormClosing, BeginInstall and the next press of the button all
            // see the stop request.
            _cancelling = true;
            ExitCode = 1;
            Say("Stopping...");
            SetPhase("Stopping");
            // The token is passed to BlobFetcher.Fetch and checked by Install after the download,
            // after the unpack and after the updater exits. Killing the child ends its WaitForExit
            // early.
            try { _cts.Cancel(); } catch { }
            try { StopInstaller(); } catch { }
            // The window stays open while the worker unwinds. BeginInstall closes it when Install
            // returns, or pressing Exit closes it at once.
            _cancel.Text = "Exit";
        }

        private void StopInstaller()
        {
            // Copied to a local because the worker thread can clear _child at any moment.
            Process child = _child;
            if (child == null) return;
            // HasExited or Kill can throw if the process ends in between; the error is ignored.
            try { if (!child.HasExited) child.Kill(); }
            catch { }
        }

        private void ForceClose()
        {
            // _cancelling stays set, so OnFormClosing lets this close through instead of asking
            // again while the page is still Installing.
            ExitCode = 1;
            Close();
        }

        // Sets the Installing page heading; safe to call from any thread.
        private void SetPhase(string text)
        {
            // BeginInvoke needs a window handle, so updates before handle creation or after
            // disposal are dropped.
            if (IsDisposed || !IsHandleCreated || _installHead == null) return;
            // The delegate checks IsDisposed again because the form can close between posting and
            // running.
            try { BeginInvoke(new Action(delegate { if (!IsDisposed) _installHead.Text = text; })); }
            catch { }
        }

        // ---- install ------------------------------------------------------

        private void OnBrowse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Where should RenveNix DJ be installed?";
                // Pre-selects the nearest existing ancestor of whatever is typed.
                dlg.SelectedPath = SafeExistingParent(_dir.Text);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    string p = dlg.SelectedPath;
                    // An install always ends in a GaltaLix folder: a chosen parent gets the name
                    // appended, unless the choice already ends with it.
                    if (!p.TrimEnd('\\').EndsWith("GaltaLix", StringComparison.OrdinalIgnoreCase))
                        p = Path.Combine(p, "GaltaLix");
                    // Example: choosing D:\Music fills in D:\Music plus the fixed folder name,
                    // while a choice already ending in that name is kept as it is.
                    _dir.Text = p;
                }
            }
        }

        private static string SafeExistingParent(string path)
        {
            try
            {
                // Walk up to the nearest folder that actually exists, so the
                // native folder dialog never tries (and fails) to pre-select
                // a path that is still being typed.
                DirectoryInfo d = new DirectoryInfo(path);
                while (d != null && !d.Exists) d = d.Parent;
                // With no existing ancestor, such as on an unknown drive, or with an invalid path,
                // the dialog starts in Program Files.
                return (d == null) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : d.FullName;
            }
            catch { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); }
        }

        /// <summary>
        /// Runs on the UI thread from TextChanged, GoTo and the Shown handler. Any failure leaves
        /// the previous text in place.
        /// </summary>
        private void UpdateSpaceInfo()
        {
            if (_spaceInfo == null) return;
            try
            {
                long need = 0;
                UpdateManifest manifest = _manifest;
                // Required space is the core component's DiskBytes. Without a manifest, or without
                // a core component, the line reads "calculating...".
                ComponentInfo core = manifest == null ? null
                    : manifest.Components.FirstOrDefault(delegate (ComponentInfo c) { return c.IsCore; });
                if (core != null) need = core.DiskBytes;
                string required = need > 0
                    ? "Space required:     " + Theme.Bytes(need)
                    : "Space required:     calculating...";
                string available = "";
                try
                {
                    // The drive comes from the root of the typed path. A malformed path or a
                    // missing drive throws, which leaves only the required line.
                    DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_dir.Text)));
                    // Example: a core of 1.5 GB needs at least 1.5 GB plus 200 MB free, or the
                    // warning is appended.
                    available = "Space available:   " + Theme.Bytes(drive.AvailableFreeSpace) + "   on " + drive.Name;
                    // Keep 200 MB headroom beyond the install itself.
                    if (need > 0 && drive.AvailableFreeSpace < need + 200L * 1024 * 1024)
                        available += " - not enough room";
                }
                catch { }
                // CRLF because the label shows the two parts on separate lines.
                _spaceInfo.Text = required + "\r\n" + available;
            }
            catch { }
        }

        /// <summary>
        /// Runs on a worker thread from the Shown handler, and again from Install if no manifest
        /// was parsed earlier. Exceptions are logged and leave _manifest null.
        /// </summary>
        private void PrefetchManifest()
        {
            try
            {
                if (IsOffline)
                {
                    // Offline, the manifest comes from the payload's channel token, with no
                    // network use.
                    _manifest = UpdateManifest.ParseSigned(_payload.ChannelToken);
                    if (_manifest != null) return;
                    // A corrupt appended manifest falls back to the network;
                    // the local payload must not shadow remote blobs meanwhile.
                    BlobFetcher.LocalSource = null;
                }
                // The online manifest is read from the channel base plus the channel name plus
                // ".txt"; for example, channel "beta" reads beta.txt there.
                string raw = BlobFetcher.GetString(ChannelBase + _channel + ".txt", 20000);
                // A null response leaves _manifest null, and Install then reports that the server
                // could not be reached.
                if (raw != null) _manifest = UpdateManifest.ParseSigned(raw);
            }
            catch (Exception ex) { CrashDump.Bug("SetupForm.PrefetchManifest", ex); }
        }

        /// <summary>
        /// It is async void because click and Shown handlers start it. Install runs on a worker
        /// thread, and the result is handled back on the UI thread.
        /// </summary>
        private async void BeginInstall()
        {
            GoTo(Page.Installing);
            // Trimmed so surrounding spaces typed in the box never reach the directory, the
            // registry or the updater.
            string root = (_dir == null ? (_dirOverride ?? UpdatePaths.DefaultInstallRoot) : _dir.Text).Trim();
            // The checkbox is read here on the UI thread, before the work moves to the worker.
            bool desktop = _desktopIcon != null && _desktopIcon.Checked;

            bool ok = await Task.Run(delegate { return Install(root, desktop); });
            // A cancelled run closes with no error shown; ExitCode is already 1.
            if (_cancelling) { ForceClose(); return; }
            // The install has ended, so closing the window (a silent run does so now) no longer
            // asks first.
            _page = ok ? Page.Done : Page.Location;
            // _page is switched before this point so that a silent Close passes OnFormClosing
            // without the stop prompt.
            if (!ok)
            {
                ExitCode = 1;
                if (_silent) { Close(); return; }
                // Every failing return in Install sets _error except the cancellation paths, which
                // are handled above.
                MessageBox.Show(this, _error ?? "Setup could not complete.",
                    "RenveNix DJ Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returns to Location so the user can change the folder and try again. The cached
                // manifest is reused.
                GoTo(Page.Location);
                return;
            }
            ExitCode = 0;
            if (_silent) { Close(); return; }
            GoTo(Page.Done);
        }

        // The whole install: fetch the stage-0 archive (from the appended
        // payload offline, otherwise from the network), unpack it into the
        // root, record the install, make sure WebView2 is present, then run
        // the extracted updater.
        private bool Install(string root, bool desktopShortcut)
        {
            try
            {
                Say(IsOffline ? "Preparing to install..." : "Contacting the update server...");
                // Tries the fetch again when the earlier attempt left no manifest, so a retry
                // after a network failure contacts the server anew.
                if (_manifest == null) PrefetchManifest();
                if (_manifest == null)
                {
                    _error = IsOffline
                        ? "This installer's contents could not be verified. Please download it again."
                        : "Could not reach the download server, or the release was not correctly signed.";
                    return false;
                }
                // The stage-0 hash both names the archive for the fetch and is required before
                // anything is written.
                if (string.IsNullOrEmpty(_manifest.Stage0Sha256))
                {
                    _error = "This release has no installer payload. Please try again later.";
                    return false;
                }

                // Creates the root and any missing parents before the download starts.
                Directory.CreateDirectory(root);

                SetPhase(IsOffline ? "Installing" : "Downloading");
                Say(IsOffline ? "Unpacking..." : "Downloading the installer...");
                // Fetches the blob named by its SHA-256 from the manifest's blob base and reports
                // byte progress to the bar. The returned value is the local path that Extract
                // opens, or null.
                string zip = BlobFetcher.Fetch(_manifest.BlobBase, _manifest.Stage0Sha256, 0,
                    delegate (long done, long total, string n) { Progress(done, total); }, 0, 0, "Updater", _cts.Token, null);
                // Cancellation is checked before the null test, so a stopped fetch is not reported
                // as a download failure.
                if (_cts.IsCancellationRequested) { _error = null; return false; }   // the form closes itself on cancel
                if (zip == null) { _error = "The installer could not be downloaded."; return false; }

                SetPhase("Installing");
                Say("Unpacking...");
                // Existing files in the root are overwritten.
                Extract(zip, root);
                if (_cts.IsCancellationRequested) { _error = null; return false; }

                // The unpacked root must contain the updater, or there is nothing to run.
                if (!File.Exists(UpdatePaths.UpdaterExe(root)))
                {
                    _error = "The installer package was incomplete.";
                    return false;
                }

                // Install location, so a plain run can check for and apply
                // updates later.
                try
                {
                    // Writing under HKLM can fail without elevation. The failure is logged and the
                    // install goes on.
                    using (RegistryKey reg = Registry.LocalMachine.CreateSubKey("Software\\GaltaLix"))
                    {
                        if (reg != null)
                        {
                            // ExistingInstall reads this back to prefill the folder on a later
                            // run.
                            reg.SetValue("InstallRoot", root);
                            reg.SetValue("Channel", _channel);
                        }
                    }
                }
                catch (Exception ex) { CrashDump.Bug("SetupForm.Install", ex); }

                // First-run welcome flag, kept in the user's registry rather
                // than the install folder.
                try
                {
                    using (RegistryKey reg = Registry.CurrentUser.CreateSubKey("Software\\GaltaLix"))
                        if (reg != null) reg.SetValue("FirstRun", 1, RegistryValueKind.DWord);
                }
                catch (Exception ex) { CrashDump.Bug("SetupForm.Install", ex); }

                // Never throws. A missing runtime does not fail the install.
                EnsureWebView2();

                Say("Installing RenveNix DJ...");
                // Example: root C:\Apps\X, channel stable and a desktop shortcut give: --root
                // "C:\Apps\X" --channel "stable" --select core --quiet --desktop.
                string uargs = "--root " + QuoteArg(root) + " --channel " + QuoteArg(_channel) + " --select core --quiet"
                    + (desktopShortcut ? " --desktop" : "");
                if (IsOffline)
                    uargs += " --offline-payload " + QuoteArg(UpdatePaths.SelfPath());
                // Runs the updater without a shell or a console window, with the root as its
                // working directory.
                ProcessStartInfo ups = new ProcessStartInfo
                {
                    FileName = UpdatePaths.UpdaterExe(root),
                    Arguments = uargs,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = root
                };
                Process up = Process.Start(ups);
                if (up == null) { _error = "The installer could not be started."; return false; }
                // Published so StopInstaller can kill the updater from the UI thread.
                _child = up;
                try
                {
                    // Waits at most 45 minutes. If the wait times out, reading ExitCode on a
                    // still-running process throws, and the outer catch turns that into a failure.
                    up.WaitForExit(45 * 60 * 1000);
                    // A kill requested by CancelSetup ends up here, and it is not reported as an
                    // error.
                    if (_cts.IsCancellationRequested) { _error = null; return false; }
                    if (up.ExitCode != 0) { _error = "The installation did not complete successfully."; return false; }
                }
                finally { _child = null; up.Dispose(); }
                return true;
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and its message becomes the text shown to the
                // user.
                CrashDump.Bug("SetupForm.Install", ex);
                _error = ex.Message;
                return false;
            }
        }

        // Quotes one command-line argument so that spaces, quotes and trailing
        // backslashes reach the child process unchanged.
        private static string QuoteArg(string value)
        {
            // Backslashes are counted. Before a quote they are doubled and one more is added. At
            // the end they are doubled, and anywhere else they are copied as they are. Examples:
            // C:\Apps\ becomes "C:\Apps\\" and a"b becomes "a\"b".
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            // A null value is treated as empty and yields "".
            foreach (char ch in value ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                if (ch == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', slashes); sb.Append(ch); }
                slashes = 0;
            }
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        private void LaunchApp()
        {
            try
            {
                // Hand the program off to Explorer rather than starting it as a
                // child, so it does not inherit this installer's elevation.
                string root = _dir.Text.Trim();
                string exe = UpdatePaths.AppExe(root);
                // Does nothing if the program executable is absent from the root.
                if (!File.Exists(exe)) return;
                Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                    Arguments = "\"" + exe + "\"",
                    UseShellExecute = false,
                    WorkingDirectory = root
                });
                // The handle is released at once; the launched program is not tracked.
                if (p != null) p.Dispose();
            }
            catch (Exception ex) { CrashDump.Bug("SetupForm.LaunchApp", ex); }
        }

        /// <summary>
        /// Unpacks each file entry beneath destDir and overwrites files that already exist.
        /// </summary>
        private static void Extract(string zipPath, string destDir)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    // Entries with an empty Name are directory entries and are skipped.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string full = Path.GetFullPath(Path.Combine(destDir, e.FullName));
                    // Entries whose resolved path does not begin with destDir, such as names with
                    // ".." segments, are skipped.
                    if (full.StartsWith(Path.GetFullPath(destDir), StringComparison.OrdinalIgnoreCase))
                    {
                        // Creates the parent folders of nested entries.
                        Directory.CreateDirectory(Path.GetDirectoryName(full));
                        e.ExtractToFile(full, true);
                    }
                }
            }
        }

        /// <summary>
        /// Best effort: if anything fails, the install continues without the runtime.
        /// </summary>
        private void EnsureWebView2()
        {
            try
            {
                if (HasWebView2()) return;
                Say("Installing a Windows component...");
                // The bootstrapper is downloaded to the temp folder, run with silent install
                // switches, waited on for up to 180000 ms (three minutes) and then deleted.
                string boot = Path.Combine(Path.GetTempPath(), "MicrosoftEdgeWebview2Setup.exe");
                using (WebClient wc = new WebClient()) wc.DownloadFile(WebView2Bootstrapper, boot);
                Process p = Process.Start(new ProcessStartInfo { FileName = boot, Arguments = "/silent /install", UseShellExecute = false });
                // Process.Start can return null, hence the null-conditional wait.
                p?.WaitForExit(180000);
                try { File.Delete(boot); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Looks for a non-empty pv value under both the WOW6432Node key and the native key, in
        /// both HKLM and HKCU.
        /// </summary>
        private static bool HasWebView2()
        {
            foreach (string key in new[]
            {
                "SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                "SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            })
            {
                try { using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key)) if (!string.IsNullOrEmpty(rk?.GetValue("pv") as string)) return true; }
                catch { }
                try { using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(key)) if (!string.IsNullOrEmpty(rk?.GetValue("pv") as string)) return true; }
                catch { }
            }
            return false;
        }

        private static string ExistingInstall()
        {
            // HKLM first, then HKCU.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey rk = hive.OpenSubKey("Software\\GaltaLix"))
                    {
                        string r = rk?.GetValue("InstallRoot") as string;
                        // The first hive with a non-empty InstallRoot wins.
                        if (!string.IsNullOrEmpty(r)) return r;
                    }
                }
                catch { }
            }
            return null;
        }

        private static string ArgValue(string[] args, string name)
        {
            // The loop stops one short of the end, so a trailing flag has no value, and the first
            // match wins. Example: ["--dir", "D:\X"] returns "D:\X".
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>
        /// Posts the status line to the UI thread in the same way as SetPhase.
        /// </summary>
        private void Say(string text)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(delegate { if (!IsDisposed) _installDetail.Text = text; })); }
            catch { }
        }

        private void Progress(long done, long total)
        {
            // A total of zero or less is ignored, so an unknown size keeps the marquee running.
            if (IsDisposed || !IsHandleCreated || total <= 0) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed) return;
                    if (_bar.Style != ProgressBarStyle.Continuous) _bar.Style = ProgressBarStyle.Continuous;
                    _bar.Maximum = 1000;
                    // Scaled to parts per thousand with long arithmetic, then clamped. Example: 25
                    // MB done of 100 MB gives 250.
                    _bar.Value = (int)Math.Max(0, Math.Min(1000, 1000 * done / total));
                }));
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // During an install, a close from the title bar or Alt+F4 becomes the stop prompt.
            // Only once _cancelling is set does the close go through.
            if (_page == Page.Installing && !_cancelling) { e.Cancel = true; CancelSetup(); return; }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the token source shared with Install.
            if (disposing) _cts.Dispose();
            base.Dispose(disposing);
        }
    }
}
