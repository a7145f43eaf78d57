/*
 * Builds the window's chrome and fills its scrolling content column. BuildSide, BuildDetails and
 * SetupReusedControls create the sidebar, the bottom details drawer with its log and the shared
 * page controls. ApplyCompact, LayoutTopBar and FitCards size and place them as the client area
 * changes. ReTheme recolours the whole control tree from a palette snapshot taken before the theme
 * changes. ApplyScroll, ScrollTo and ScrollBy share scrollY, scrollTarget and the smooth timer;
 * the wheel filter and the focus hooks feed them. The Button, Paragraph, Card and Step helpers
 * build controls, and PageHeader and Card append them to pages, so their call order is the page's
 * top-to-bottom order.
 */
using SyvaNo;
// OT Cred Device Manager: the full Windows configuration manager for one computer.
//
// The app is one window with a sidebar, a top bar and full-width rows ("cards") listed top to
// bottom in a scrolling content column. The content column scrolls itself (a container moved by
// its top edge inside a clipping viewport) with its own thin scroll bar, because WinForms'
// AutoScroll draws none.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal sealed partial class RaldeDexManager : Form, IMessageFilter
{
    /// <summary>
    /// The local panels are added to side as nav, then foot, then brand. WinForms docks the
    /// last-added control first, so brand (Top) and foot (Bottom) take their edges before nav
    /// (Fill) gets the space between them.
    /// </summary>
    private void BuildSide(string version)
    {
        side.Dock = DockStyle.Left;
        side.BackColor = Ui.Card;
        side.Paint += delegate(object s, PaintEventArgs e)
        {
            using (Pen ln = new Pen(Ui.Line))
            {
                // The line sits at Width - 1, the last visible pixel column, and is drawn on every
                // paint, so it stays on the edge after resizes.
                e.Graphics.DrawLine(ln, side.Width - 1, 0, side.Width - 1, side.Height);
            }
        };

        Panel brand = new Panel
        {
            Dock = DockStyle.Top,
            Height = Ui.S(92),
            BackColor = Ui.Card,
        };

        // BrandLockup returns null when the resource is missing or cannot be loaded; the else
        // branch then shows a plain text title instead.
        Bitmap logo = BrandLockup();
        if (logo != null)
        {
            // The caption sits Ui.S(4) below the logo's bottom edge, at Ui.S(22) + logo.Height +
            // Ui.S(4), so its position follows whatever height the resampled logo has.
            Label sub = new Label
            {
                Text = "Device Manager",
                Font = Ui.Semi(9.5f),
                ForeColor = Ui.Muted,
                AutoSize = true,
                UseMnemonic = false,
                Location = new Point(Ui.S(21), Ui.S(22) + logo.Height + Ui.S(4)),
            };
            // The mark is the saved logotype, picked by the card colour so the ink stays
            // readable on dark themes.
            brandPicture = new PictureBox
            {
                Image = logo,
                Size = logo.Size,
                Location = new Point(Ui.S(20), Ui.S(22)),
                BackColor = Ui.Card,
                AccessibleName = "OT Cred",
                AccessibleRole = AccessibleRole.Graphic,
            };
            brand.Controls.Add(brandPicture);
            brand.Controls.Add(sub);
            // With a logo, the brand height is recomputed to end Ui.S(16) below the caption; the
            // Ui.S(92) set above stays only for the text fallback.
            brand.Height = sub.Top + sub.PreferredHeight + Ui.S(16);
        }
        else
        {
            brand.Controls.Add(new Label
            {
                Text = "OT Cred Device Manager",
                Font = Ui.Semi(12f),
                ForeColor = Ui.Ink,
                AutoSize = true,
                UseMnemonic = false,
                Location = new Point(Ui.S(20), Ui.S(30)),
            });
        }

        FlowLayoutPanel nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Ui.Card,
            Padding = Ui.P(12, 6, 12, 0),
        };

        // PageList is a two-dimensional array with one row per page; GetLength(0) counts the rows,
        // and columns 0 to 2 go to the NavItem constructor.
        for (int i = 0; i < PageList.GetLength(0); ++i)
        {
            string title = PageList[i, 0];
            NavItem item = new NavItem(title, PageList[i, 1], PageList[i, 2]);
            // title is declared inside the loop body, so each click handler captures its own page
            // title rather than a shared loop variable.
            item.Click += delegate(object sender, EventArgs e) { ShowPage(title); };
            // this.nav is the field, keyed by title; the local FlowLayoutPanel named nav shadows
            // it within this method.
            this.nav[title] = item;
            nav.Controls.Add(item);
            // Nav items join the same actions list that every helper-made Button is added to.
            actions.Add(item);
        }

        Panel foot = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = Ui.S(70),
            BackColor = Ui.Card,
            Padding = Ui.P(18, 8, 12, 12),
        };
        LinkLabel portal = new LinkLabel
        {
            Text = "Open client portal",
            AutoSize = true,
            Font = Ui.Semi(9.75f),
            LinkColor = Ui.Blue,
            ActiveLinkColor = Ui.BlueDown,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Location = new Point(Ui.S(18), Ui.S(12)),
            UseMnemonic = false,
        };
        portal.LinkClicked += delegate { Open(PortalUrl); };
        // The arrow glyph is added only when Ui.Icon(9f) returns a font; otherwise the link stands
        // alone. Both the link and the arrow open PortalUrl.
        if (Ui.Icon(9f) != null)
        {
            Label arrow = new Label
            {
                Text = "\uE8A7",
                Font = Ui.Icon(9f),
                ForeColor = Ui.Blue,
                AutoSize = true,
                Cursor = Cursors.Hand,
            };
            arrow.Click += delegate { Open(PortalUrl); };
            foot.Controls.Add(arrow);
            // The arrow is repositioned whenever the link's size changes, so it trails the link
            // text by Ui.S(2) however wide the text lays out.
            portal.SizeChanged += delegate
            {
                arrow.Location = new Point(portal.Right + Ui.S(2), portal.Top + Ui.S(3));
            };
        }

        Label ver = new Label
        {
            Text = "Version " + version,
            Font = Ui.Text(9f),
            ForeColor = Ui.Muted,
            AutoSize = true,
            Location = new Point(Ui.S(18), Ui.S(38)),
            UseMnemonic = false,
        };

        foot.Controls.Add(portal);
        foot.Controls.Add(ver);
        side.Controls.Add(nav);
        side.Controls.Add(foot);
        side.Controls.Add(brand);
    }

    /// <summary>
    /// The saved logotype at the sidebar width (ot-cred-logo.png, or the reversed mark on dark
    /// themes), resampled in high quality.
    /// </summary>
    private static Bitmap BrandLockup()
    {
        // A card colour with brightness below 0.5 selects the reversed image; both variants are
        // resampled to a width of Ui.S(132).
        return BrandImage(Ui.Card.GetBrightness() < 0.5f ? "ot-cred-logo-reversed.png" : "ot-cred-logo.png", Ui.S(132));
    }

    // Drawing the whole image onto a bitmap of the card colour first resamples it against the
    // ground it is shown on and keeps the line crisp.
    private static Bitmap BrandImage(string name, int width)
    {
        // Any failure while reading or drawing the image returns null, so callers always fall back
        // instead of throwing.
        try
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (resource == null) return null;
                using (Image logo = Image.FromStream(resource))
                {
                    // The height keeps the source aspect ratio. For example, a 600×150 source at
                    // width 132 gives 150 × 132 / 600 = 33.
                    int height = (int)Math.Round(logo.Height * (double)width / logo.Width);
                    // The caller owns the returned bitmap; ReTheme disposes the image it replaces.
                    Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Clearing to Ui.Card first means transparent and edge pixels blend
                        // against the colour they will be shown on.
                        g.Clear(Ui.Card);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        g.DrawImage(logo, 0, 0, width, height);
                    }
                    return bmp;
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The drawer docks to the bottom and starts hidden. Inside it, a rounded card holds a header
    /// row and the log host, and the link handlers at the top right reach back into output.
    /// </summary>
    private void BuildDetails()
    {
        detailsPanel.Dock = DockStyle.Bottom;
        detailsPanel.Visible = false;
        // The drawer is a card floating on the page's own pale ground.
        detailsPanel.BackColor = Ui.Page;
        detailsPanel.Padding = Ui.P(28, 6, 28, 12);

        RoundPanel card = new RoundPanel
        {
            Dock = DockStyle.Fill,
            Padding = Ui.P(6, 4, 6, 8),
        };

        Panel head = new Panel { Dock = DockStyle.Top, Height = Ui.S(38), BackColor = Ui.Card };
        Label title = new Label
        {
            Text = "Details",
            Font = Ui.Semi(10f),
            ForeColor = Ui.Ink,
            AutoSize = true,
            UseMnemonic = false,
            Location = new Point(Ui.S(12), Ui.S(10)),
        };
        Label hint = new Label
        {
            Text = "Output of the tasks run in this window. It never contains passwords or keys.",
            Font = Ui.Text(9f),
            ForeColor = Ui.Muted,
            AutoSize = true,
            AutoEllipsis = true,
            UseMnemonic = false,
        };
        FlowLayoutPanel links = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = Ui.Card,
            Padding = Ui.P(0, 10, 4, 0),
        };
        // One header link per drawer action.
        Action<string, Action> addLink = delegate(string text, Action act)
        {
            LinkLabel link = new LinkLabel
            {
                Text = text,
                AutoSize = true,
                Font = Ui.Semi(9.5f),
                LinkColor = Ui.Blue,
                ActiveLinkColor = Ui.BlueDown,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = Ui.P(12, 0, 0, 0),
                TabStop = false,
                UseMnemonic = false,
            };
            link.LinkClicked += delegate { act(); };
            links.Controls.Add(link);
        };
        addLink("Copy", delegate
        {
            // With an empty log the clipboard is left untouched and no activity message is shown.
            if (output.TextLength > 0)
            {
                try
                {
                    Clipboard.SetText(output.Text);
                    SetActivity("Details copied to the clipboard.", Ui.Muted);
                }
                catch (Exception)
                {
                    // The clipboard can be busy; nothing to do.
                }
            }
        });
        addLink("Save…", SaveDetails);
        addLink("Clear", delegate { output.Clear(); });
        addLink("Hide", delegate { ShowDetails(false); });

        head.Controls.Add(title);
        head.Controls.Add(hint);
        head.Controls.Add(links);
        // On each header resize the hint is placed Ui.S(10) after the title and switched to fixed
        // size. Its width runs up to Ui.S(8) before the links, clamped at 0. A narrow header
        // truncates the hint with the ellipsis, or collapses it, rather than overlapping the
        // links.
        head.Resize += delegate
        {
            hint.Location = new Point(title.Right + Ui.S(10), Ui.S(12));
            hint.AutoSize = false;
            hint.Height = title.Height;
            hint.Width = Math.Max(0, links.Left - hint.Left - Ui.S(8));
        };

        // The log keeps its own thin bar and fills the drawer's body, which is padded on the left
        // so the first column does not touch the rounded edge.
        Panel logHost = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Card, Padding = Ui.P(12, 2, 0, 0) };
        output.Dock = DockStyle.Fill;
        output.Multiline = true;
        output.ReadOnly = true;
        // The text box shows no scroll bar of its own; logBar reads and drives it through the four
        // delegates below.
        output.ScrollBars = ScrollBars.None;
        output.BackColor = Ui.Card;
        output.ForeColor = Ui.Ink;
        output.BorderStyle = BorderStyle.None;
        output.Font = Ui.Mono;
        // The log is capped at one million characters.
        output.MaxLength = 1000000;
        output.WordWrap = true;
        logBar.Dock = DockStyle.Right;
        logBar.Width = Ui.S(16);
        logBar.Area = output;
        // Before the handle exists this reports 0 lines, so the bar treats the log as empty.
        logBar.TotalOf = delegate
        {
            return output.IsHandleCreated ? (int)SendMessage(output.Handle, 0x00BA, IntPtr.Zero, IntPtr.Zero) : 0; // EM_GETLINECOUNT
        };
        // One page is the number of whole lines that fit. For example, a client height of 300 with
        // a font height of 15 gives 20 lines. The Max(1, …) guards keep the result at least 1 and
        // avoid dividing by zero.
        logBar.PageOf = delegate { return Math.Max(1, output.ClientSize.Height / Math.Max(1, output.Font.Height)); };
        logBar.PositionOf = delegate
        {
            return output.IsHandleCreated
                ? (int)SendMessage(output.Handle, 0x00CE, IntPtr.Zero, IntPtr.Zero) // EM_GETFIRSTVISIBLELINE
                : 0;
        };
        logBar.MoveTo = delegate(int v)
        {
            if (output.IsHandleCreated)
            {
                // EM_LINESCROLL scrolls by a delta in lines, so scrolling to an absolute line is
                // a scroll by the difference.
                SendMessage(output.Handle, 0x00B6, IntPtr.Zero, (IntPtr)(v - logBar.PositionOf()));
            }
        };

        logHost.Controls.Add(output);
        logHost.Controls.Add(logBar);
        card.Controls.Add(logHost);
        // logHost (Fill) is added before head (Top), so the header claims the top edge and the log
        // fills the rest.
        card.Controls.Add(head);
        detailsPanel.Controls.Add(card);
    }

    /// <summary>
    /// The first call always applies, because compactApplied starts unset; later calls return early
    /// until the narrow test flips.
    /// </summary>
    private void ApplyCompact()
    {
        // Below 1000 px of client width the sidebar narrows and the nav items switch to their
        // compact form; nothing changes while the mode stays the same.
        bool narrow = ClientSize.Width < Ui.S(1000);
        if (compactApplied && narrow == compact)
        {
            return;
        }
        compact = narrow;
        compactApplied = true;
        side.Width = Ui.S(compact ? 208 : 244);
        foreach (NavItem item in nav.Values)
        {
            item.Compact = compact;
            // Each item width subtracts Ui.S(24), matching the nav panel's 12 + 12 horizontal
            // padding, and 1 more pixel for the sidebar's right border line. Items are Ui.S(42)
            // tall in compact mode and Ui.S(56) otherwise.
            item.Size = new Size(side.Width - Ui.S(24) - 1, Ui.S(compact ? 42 : 56));
            item.Invalidate();
        }
    }

    /// <summary>
    /// The status pill is right-aligned Ui.S(20) from the edge and centred vertically. The caption
    /// and computer name are centred together as one block.
    /// </summary>
    private void LayoutTopBar()
    {
        int left = Ui.S(28);
        statusPill.Location = new Point(topBar.Width - statusPill.Width - Ui.S(20), (topBar.Height - statusPill.Height) / 2);
        int blockHeight = computerCaption.PreferredHeight + computerName.Height;
        int top = (topBar.Height - blockHeight) / 2;
        computerCaption.Location = new Point(left, top);
        computerName.Location = new Point(left - Ui.S(1), top + computerCaption.PreferredHeight);
        // The name stops Ui.S(16) short of the pill but never shrinks below Ui.S(80), even when
        // the pill leaves less room.
        computerName.Width = Math.Max(Ui.S(80), statusPill.Left - left - Ui.S(16));
    }

    // The controls shared by several pages are styled once here.
    private void SetupReusedControls()
    {
        // Both address boxes get the same font, width and margin, so they line up wherever a page
        // places them.
        foreach (TextBox box in new TextBox[] { gatewayIps, recoveryIps })
        {
            box.Font = Ui.Body;
            box.Width = Ui.S(300);
            box.Margin = Ui.P(0, 6, 10, 8);
        }
        recoveryLabel.Text = "Recovery admin PC (optional)";
        recoveryLabel.AutoSize = true;
        recoveryLabel.Font = Ui.Body;
        recoveryLabel.ForeColor = Ui.Ink;
        recoveryLabel.Margin = Ui.P(0, 9, 10, 0);
        recoveryLabel.UseMnemonic = false;

        foreach (Label status in new Label[] { rdgStatus, rdpCertStatus })
        {
            status.AutoSize = true;
            status.Font = Ui.Semi(10f);
            status.ForeColor = Ui.Ink;
            status.Tag = "fill";
            status.Margin = Ui.P(0, 8, 0, 4);
            status.UseMnemonic = false;
        }

        account.DropDownStyle = ComboBoxStyle.DropDownList;
        account.Font = Ui.Body;
        account.Width = Ui.S(280);
        account.Margin = Ui.P(0, 6, 10, 8);
        account.AccessibleName = "Windows account";
        gatewayIps.AccessibleName = "RD Gateway address";
        recoveryIps.AccessibleName = "Recovery admin PC";
        accounts.AccessibleName = "Windows accounts on this computer";
        output.AccessibleName = "Details";

        accounts.ReadOnly = true;
        accounts.AllowUserToAddRows = false;
        accounts.AllowUserToDeleteRows = false;
        accounts.AllowUserToResizeRows = false;
        accounts.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        accounts.BackgroundColor = Ui.Card;
        accounts.BorderStyle = BorderStyle.None;
        accounts.RowHeadersVisible = false;
        accounts.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        accounts.MultiSelect = false;
        accounts.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        accounts.GridColor = Ui.Divider;
        accounts.EnableHeadersVisualStyles = false;
        accounts.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        accounts.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        accounts.ColumnHeadersHeight = Ui.S(34);
        accounts.ColumnHeadersDefaultCellStyle.BackColor = Ui.Page;
        accounts.ColumnHeadersDefaultCellStyle.ForeColor = Ui.Muted;
        accounts.ColumnHeadersDefaultCellStyle.Font = Ui.Semi(9.5f);
        accounts.ColumnHeadersDefaultCellStyle.Padding = Ui.P(8, 0, 8, 0);
        accounts.ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui.Page;
        accounts.DefaultCellStyle.Font = Ui.Body;
        accounts.DefaultCellStyle.ForeColor = Ui.Ink;
        accounts.DefaultCellStyle.Padding = Ui.P(8, 0, 8, 0);
        accounts.DefaultCellStyle.SelectionBackColor = Ui.BlueSoft;
        accounts.DefaultCellStyle.SelectionForeColor = Ui.Ink;
        accounts.RowTemplate.Height = Ui.S(32);
        // SizeAccountList runs here, before any column exists.
        SizeAccountList();
        accounts.Margin = Ui.P(0, 4, 0, 10);
        // The three fill weights add up to 100, so the account, RID and SID columns take 34%, 12%
        // and 54% of the grid width.
        accounts.Columns.Add("username", "Windows account");
        accounts.Columns.Add("uid", "RID");
        accounts.Columns.Add("sid", "Windows SID");
        accounts.Columns[0].FillWeight = 34f;
        accounts.Columns[1].FillWeight = 12f;
        accounts.Columns[2].FillWeight = 54f;
        accounts.SelectionChanged += AccountRowSelected;
        // The grid draws no scroll bars of its own.
        accounts.ScrollBars = ScrollBars.None;
        // Some colours set above are set again here, so this one method also serves ReTheme after
        // the palette changes.
        ApplyControlColors();
    }

    // Colours the recolour pass cannot reach through BackColor/ForeColor alone.
    private void ApplyControlColors()
    {
        foreach (TextBoxBase box in new TextBoxBase[] { gatewayIps, recoveryIps, output })
        {
            box.BackColor = Ui.Card;
            box.ForeColor = Ui.Ink;
        }
        foreach (TextBox box in new TextBox[] { gatewayIps, recoveryIps })
        {
            box.BorderStyle = BorderStyle.FixedSingle;
        }
        account.BackColor = Ui.Card;
        account.ForeColor = Ui.Ink;
        accounts.BackgroundColor = Ui.Card;
        accounts.GridColor = Ui.Divider;
        accounts.ColumnHeadersDefaultCellStyle.BackColor = Ui.Page;
        accounts.ColumnHeadersDefaultCellStyle.ForeColor = Ui.Muted;
        accounts.ColumnHeadersDefaultCellStyle.SelectionBackColor = Ui.Page;
        accounts.ColumnHeadersDefaultCellStyle.SelectionForeColor = Ui.Muted;
        accounts.DefaultCellStyle.BackColor = Ui.Card;
        accounts.DefaultCellStyle.ForeColor = Ui.Ink;
        accounts.DefaultCellStyle.SelectionBackColor = Ui.BlueSoft;
        accounts.DefaultCellStyle.SelectionForeColor = Ui.Ink;
    }

    // Switches to the current system theme: every colour of the old palette is mapped to the
    // same role in the new one and the whole control tree is recoloured.
    private void ReTheme()
    {
        // The old palette must be read before ApplyTheme changes it; if ApplyTheme returns false,
        // nothing is touched.
        Dictionary<string, Color> before = Ui.Palette();
        if (!Ui.ApplyTheme())
        {
            return;
        }
        Dictionary<string, Color> after = Ui.Palette();
        // The map is keyed by the old colour's ARGB value. When two roles shared one old colour,
        // the first key enumerated wins, so every control of that colour gets that role's new
        // colour.
        Dictionary<int, Color> map = new Dictionary<int, Color>();
        foreach (string key in before.Keys)
        {
            int argb = before[key].ToArgb();
            if (!map.ContainsKey(argb))
            {
                map[argb] = after[key];
            }
        }
        Recolor(this, map);
        ApplyControlColors();

        // The logo is rebuilt for the new card colour. The old image is disposed only after the
        // PictureBox holds the new one, so it never paints a disposed image, and a failed load
        // keeps the old logo.
        if (brandPicture != null)
        {
            Bitmap logo = BrandLockup();
            if (logo != null)
            {
                Image old = brandPicture.Image;
                brandPicture.Image = logo;
                if (old != null)
                {
                    old.Dispose();
                }
            }
        }
        Ui.TitleBar(this);
        ApplySnapshot();
        // ApplySnapshot and re-showing currentPage follow the recolour; Invalidate(true) then
        // repaints the form and all its children.
        ShowPage(currentPage, true);
        this.Invalidate(true);
    }

    /// <summary>
    /// Colours are matched by exact ARGB value, so only colours that appeared in the old palette
    /// change. Link colours are reset directly because LinkColor and ActiveLinkColor are not
    /// BackColor or ForeColor. The walk visits children depth-first.
    /// </summary>
    private static void Recolor(Control control, Dictionary<int, Color> map)
    {
        Color color;
        if (map.TryGetValue(control.BackColor.ToArgb(), out color))
        {
            control.BackColor = color;
        }
        if (map.TryGetValue(control.ForeColor.ToArgb(), out color))
        {
            control.ForeColor = color;
        }
        LinkLabel link = control as LinkLabel;
        if (link != null)
        {
            link.LinkColor = Ui.Blue;
            link.ActiveLinkColor = Ui.BlueDown;
        }
        foreach (Control child in control.Controls)
        {
            Recolor(child, map);
        }
    }

    // ----- scrolling -----

    private int MaxScroll
    {
        // For example, pages 1800 high in a 600-high viewport gives 1200; content shorter than the
        // viewport gives 0.
        get { return Math.Max(0, pages.Height - viewport.ClientSize.Height); }
    }

    /// <summary>
    /// The value is clamped to 0..MaxScroll and pages is moved up by it. The second test also
    /// repairs pages.Top when it no longer matches scrollY. pageBar repaints only when something
    /// changed.
    /// </summary>
    private void ApplyScroll(int y)
    {
        y = Math.Max(0, Math.Min(MaxScroll, y));
        if (y != scrollY || pages.Top != -y)
        {
            scrollY = y;
            pages.Top = -y;
            pageBar.Invalidate();
        }
    }

    /// <summary>
    /// An animated scroll only records the target and starts the smooth timer, which performs the
    /// moves. In preview, or when not animating, the timer is stopped first so a running animation
    /// cannot overwrite the immediate jump.
    /// </summary>
    private void ScrollTo(int y, bool animate)
    {
        scrollTarget = Math.Max(0, Math.Min(MaxScroll, y));
        if (animate && !preview)
        {
            if (!smooth.Enabled)
            {
                smooth.Start();
            }
        }
        else
        {
            smooth.Stop();
            ApplyScroll(scrollTarget);
        }
    }

    private void ScrollBy(int delta)
    {
        // While an animation runs, the delta is added to the pending target, so quick wheel
        // notches add up. For example, target 300, current 250 and delta 96 give 396, not 346.
        ScrollTo((smooth.Enabled ? scrollTarget : scrollY) + delta, true);
        pageBar.Wake();
    }

    private void EnsureVisible(Control control)
    {
        // Controls outside pages, and null, are ignored.
        if (control == null || !pages.Contains(control))
        {
            return;
        }
        // The control's rectangle goes through screen coordinates into pages coordinates, which
        // equal scroll offsets because pages.Top is -scrollY.
        Rectangle bounds = pages.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
        int height = viewport.ClientSize.Height;
        int gap = Ui.S(16);
        // A control above the view is aligned Ui.S(16) below the top edge; one below it is aligned
        // Ui.S(16) above the bottom edge. The top case is checked first, and both jump without
        // animation.
        if (bounds.Top < scrollY)
        {
            ScrollTo(bounds.Top - gap, false);
            return;
        }
        if (bounds.Bottom > scrollY + height)
        {
            ScrollTo(bounds.Bottom - height + gap, false);
        }
    }

    private void AttachFocusScroll(Control parent)
    {
        // A focused widget has to be brought into view by the page itself, so every focus-enter
        // scrolls it into view; focus that arrives while a mouse button is held is left alone.
        EventHandler onFocus = null;
        // One handler is shared by all matching controls at this level; each recursive call builds
        // its own. Calling this twice on the same tree attaches the handler twice.
        foreach (Control child in parent.Controls)
        {
            Button b = child as Button;
            TextBoxBase tb = child as TextBoxBase;
            ComboBox cb = child as ComboBox;
            LinkLabel ll = child as LinkLabel;
            DataGridView dg = child as DataGridView;
            if (b != null || tb != null || cb != null || ll != null || dg != null)
            {
                if (onFocus == null)
                {
                    onFocus = delegate(object s, EventArgs e)
                    {
                        if (Control.MouseButtons == MouseButtons.None)
                        {
                            EnsureVisible(s as Control);
                        }
                    };
                }
                child.GotFocus += onFocus;
            }
            // Grids are not searched further, so their inner child controls get no handler.
            if (child.HasChildren && !(child is DataGridView))
            {
                AttachFocusScroll(child);
            }
        }
    }

    /// <summary>
    /// Returning true consumes the message so no control also scrolls; false lets it pass on. Only
    /// this message number is taken, and only while the form is visible, active and not disposed.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg != 0x020A || this.IsDisposed || !this.Visible || ActiveForm != this)
        {
            return false;
        }

        long packed = m.LParam.ToInt64();
        // The pointer position is packed in the low and high 16 bits of LParam. The casts to short
        // keep negative screen coordinates negative.
        Point screen = new Point((short)(packed & 0xFFFF), (short)((packed >> 16) & 0xFFFF));
        // Input outside the viewport, or while the account list is dropped down, passes through to
        // the control under it.
        if (!viewport.RectangleToScreen(viewport.ClientRectangle).Contains(screen) || account.DroppedDown)
        {
            return false;
        }

        // The signed amount in WParam's high word is scaled so 120 units scroll Ui.S(96) pixels. A
        // positive 120 scrolls up by Ui.S(96); -240 scrolls down by twice that.
        int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
        ScrollBy(-delta * Ui.S(96) / 120);
        return true;
    }

    /// <summary>
    /// Each overload maps a bool to Primary or Secondary and a missing glyph to null, ending in the
    /// four-argument form.
    /// </summary>
    private Button Button(string title, Action action, bool primary)
    {
        return Button(title, action, primary ? UiKind.Primary : UiKind.Secondary);
    }

    private Button Button(string title, Action action, UiKind kind)
    {
        return Button(title, action, kind, null);
    }

    private Button Button(string title, Action action, bool primary, string glyph)
    {
        return Button(title, action, primary ? UiKind.Primary : UiKind.Secondary, glyph);
    }

    /// <summary>
    /// An exception thrown by the action is shown through ShowError as "&lt;title&gt; failed"
    /// instead of escaping the click. A button created while busy starts disabled, and every button
    /// joins actions.
    /// </summary>
    private Button Button(string title, Action action, UiKind kind, string glyph)
    {
        UiButton button = new UiButton(title, kind, glyph);
        button.Click += delegate
        {
            try { action(); }
            catch (Exception ex) { ShowError(title + " failed", ex.Message); }
        };
        if (busy) button.Enabled = false;
        actions.Add(button);
        return button;
    }

    /// <summary>
    /// The tag is passed through as given; the one-argument overload uses Ui.Muted and "wrap".
    /// </summary>
    private static Label Paragraph(string text, Color color, string tag)
    {
        return new Label
        {
            Text = text,
            UseMnemonic = false,
            AutoSize = true,
            Font = Ui.Body,
            ForeColor = color,
            Tag = tag,
            Margin = Ui.P(0, 0, 0, 14),
        };
    }

    private static Label Paragraph(string text)
    {
        return Paragraph(text, Ui.Muted, "wrap");
    }

    private static Label Strong(string text)
    {
        return new Label
        {
            Text = text,
            UseMnemonic = false,
            AutoSize = true,
            Font = Ui.Semi(10.5f),
            ForeColor = Ui.Ink,
            Margin = Ui.P(0, 0, 0, 3),
        };
    }

    private static Label State(bool done, string doneText, string todoText)
    {
        return new Label
        {
            Text = (done ? "✓  " : "•  ") + (done ? doneText : todoText),
            UseMnemonic = false,
            AutoSize = true,
            Font = Ui.Semi(10f),
            ForeColor = done ? Ui.Green : Ui.Amber,
            Tag = "fill",
            Margin = Ui.P(0, 0, 0, 12),
        };
    }

    /// <summary>
    /// The header is appended to pages, so it must be created before the cards it is meant to sit
    /// above.
    /// </summary>
    private void PageHeader(string title, string subtitle)
    {
        TableLayoutPanel header = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Margin = Ui.P(0, 24, 0, 18),
            BackColor = Ui.Page,
            Padding = Padding.Empty,
        };
        header.Controls.Add(new Label
        {
            Text = title,
            UseMnemonic = false,
            AutoSize = true,
            Font = Ui.Semi(18f),
            ForeColor = Ui.Ink,
            Margin = Ui.P(0, 0, 0, 4),
        });
        Label sub = Paragraph(subtitle);
        sub.Font = Ui.Text(10.5f);
        sub.Margin = Padding.Empty;
        header.Controls.Add(sub);
        pages.Controls.Add(header);
    }

    /// <summary>
    /// Creates a card that holds `controls` and adds it to the page column (a FlowLayoutPanel,
    /// whose children stack vertically). The card grows with what it contains.
    /// </summary>
    private CardPanel Card(string title, string description, params Control[] controls)
    {
        return Card(Color.Empty, title, description, controls);
    }

    /// <summary>
    /// Title and description are skipped when null or empty, and so are null controls. When no
    /// control remains, the body panel is disposed rather than added. The card always ends up at
    /// the end of pages.
    /// </summary>
    private CardPanel Card(Color accent, string title, string description, params Control[] controls)
    {
        CardPanel card = new CardPanel
        {
            Accent = accent,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            // The accent ribbon (when set) runs the card's left edge, so the text starts after it.
            Padding = Ui.P(accent == Color.Empty ? 24 : 28, 20, 24, 14),
            Margin = Ui.P(0, 0, 0, 16),
        };
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        if (!string.IsNullOrEmpty(title))
        {
            card.Controls.Add(new Label
            {
                Text = title,
                UseMnemonic = false,
                AutoSize = true,
                Font = Ui.Semi(13f),
                ForeColor = Ui.Ink,
                Tag = "wrap",
                Margin = Ui.P(0, 0, 0, 6),
            });
        }
        if (!string.IsNullOrEmpty(description))
        {
            card.Controls.Add(Paragraph(description));
        }

        FlowLayoutPanel body = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            Tag = "fill",
            BackColor = Ui.Card,
        };
        foreach (Control control in controls)
        {
            if (control != null) body.Controls.Add(control);
        }
        if (body.Controls.Count > 0)
        {
            card.Controls.Add(body);
        }
        else
        {
            body.Dispose();
        }

        pages.Controls.Add(card);
        return card;
    }

    // A step row: a numbered (or check) mark, the step text, and an optional action button.
    private StepRow Step(string mark, Color fill, string title, string detail, Button action)
    {
        StepRow row = new StepRow();

        row.Controls.Add(new StepBadge(mark, fill), 0, 0);

        FlowLayoutPanel text = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
            BackColor = Ui.Card,
        };
        text.Controls.Add(Strong(title));
        Label detailLabel = Paragraph(detail, Ui.Muted, null);
        detailLabel.Margin = Padding.Empty;
        text.Controls.Add(detailLabel);
        row.TextBlock = text;
        row.Controls.Add(text, 1, 0);

        if (action != null)
        {
            row.Action = action;
            row.Controls.Add(action, 2, 0);
        }
        return row;
    }

    /// <summary>
    /// Sizes every card to the page column.
    ///
    /// The margins come from the same content width as the card, so the cards never overflow
    /// the viewport.
    /// </summary>
    private void FitCards()
    {
        int viewport = this.viewport.ClientSize.Width;
        if (viewport <= 0)
        {
            return;
        }
        // Lock the page to the viewport width.
        pages.MinimumSize = new Size(viewport, 0);
        pages.MaximumSize = new Size(viewport, 0);

        // Taking Ui.S(n) as n: a viewport of 1400 with 40 of padding gives 1360 available and a
        // column of 1000, centred by a left margin of 180. With 300 available, the column stays at
        // its Ui.S(360) floor and the margin clamps to 0.
        int availableWidth = viewport - pages.Padding.Horizontal;
        int columnWidth = Math.Max(Ui.S(360), Math.Min(availableWidth, Ui.S(1000)));
        int leftMargin = Math.Max(0, (availableWidth - columnWidth) / 2);

        // Layout is suspended for the whole loop and resumed in finally, so it runs once and
        // resumes even if Fit throws.
        pages.SuspendLayout();
        try
        {
            foreach (Control control in pages.Controls)
            {
                // Equal minimum and maximum widths pin each child to the column width. A height of
                // 0 leaves the height free, while children tagged "spacer" are fixed at Ui.S(8).
                // Fit gets the width left after the child's own padding.
                int height = (control.Tag as string == "spacer") ? Ui.S(8) : 0;
                control.MinimumSize = new Size(columnWidth, height);
                control.MaximumSize = new Size(columnWidth, height);
                control.Margin = new Padding(leftMargin, control.Margin.Top, 0, control.Margin.Bottom);
                Fit(control, columnWidth - control.Padding.Horizontal);
            }
        }
        finally
        {
            pages.ResumeLayout(true);
        }
    }
}
