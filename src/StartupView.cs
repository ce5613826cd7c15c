/*
 * Shows a centered startup card with a logo, a heading, a detail line, a stage list, a progress
 * track and an elapsed-time note. Callers push StartupProgress values into UpdateProgress to
 * change the text, the stage marks and the bar. A one-second timer refreshes the elapsed text and
 * moves the bar while no percent is set. Fonts created here are kept in a list and disposed
 * together with the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace IdleOnDuty;

/// <summary>
/// Step chooses the stage line in UpdateProgress; a null Percent makes the track show a moving
/// block instead of a filled share.
/// </summary>
internal sealed record StartupProgress(
    int Step,
    string Title,
    string Detail,
    int? Percent = null);

internal sealed class StartupView : UserControl
{
    readonly Panel content = new()
    {
        BackColor = Color.White
    };

    readonly Label heading = new()
    {
        Text = "Getting your workspace ready",
        AutoSize = false
    };

    readonly Label detail = new() { AutoSize = false };

    readonly Label stages = new() { AutoSize = false };

    readonly Label elapsed = new()
    {
        AutoSize = false,
        Text = "Your session has not started.\nYou can close this window to exit."
    };

    readonly ProgressTrack progress = new();

    readonly System.Windows.Forms.Timer clock = new() { Interval = 1000 };

    readonly Stopwatch watch = Stopwatch.StartNew();

    /// <summary>
    /// Every font made by SetFont is kept here so Dispose can release it.
    /// </summary>
    readonly List<Font> fonts = [];

    internal StartupView()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(244, 245, 249);

        var logo = new BrandLogo
        {
            Bounds = new Rectangle(32, 28, 470, 44)
        };
        SetFont(heading, 17f, FontStyle.Bold);
        SetFont(detail, 10f);
        SetFont(stages, 10f);
        SetFont(elapsed, 9f);

        heading.SetBounds(32, 96, 476, 54);
        detail.SetBounds(32, 151, 476, 56);
        progress.SetBounds(32, 225, 476, 7);
        stages.SetBounds(32, 249, 476, 27);
        elapsed.SetBounds(32, 294, 476, 45);

        foreach (var label in new[] {heading, detail, stages, elapsed})
        {
            label.ForeColor = Color.FromArgb(39, 50, 72);
        }
        elapsed.ForeColor = Color.FromArgb(98, 108, 128);

        content.Controls.AddRange([logo, heading, detail, progress, stages, elapsed]);
        Controls.Add(content);
        // A null Percent starts the track in its moving-block mode until a caller sends a percent.
        UpdateProgress(new StartupProgress(
            0,
            "Getting your workspace ready",
            "Everything needed to run is included. No extra installs."));

        clock.Tick += (_, _) =>
        {
            // Seconds are truncated, so 2.9 s shows as 2s.
            elapsed.Text =
                $"{(int)watch.Elapsed.TotalSeconds}s elapsed  ·  " +
                "Your session has not started.\n" +
                "You can close this window to exit.";
            progress.Phase++;
            progress.Invalidate();
        };
        clock.Start();
        Resize += (_, _) => LayoutContent();
        LayoutContent();
    }

    void SetFont(Control control, float size, FontStyle style = FontStyle.Regular)
    {
        var value = new Font("Segoe UI", size, style);
        fonts.Add(value);
        control.Font = value;
    }

    void LayoutContent()
    {
        // The card is 48 px narrower than the client but kept between 300 and 540: a 400 px client
        // gives 352, a 1000 px client gives 540, and a 200 px client gives 300.
        var width = Math.Min(540, Math.Max(300, ClientSize.Width - 48));
        content.SetBounds(
            (ClientSize.Width - width) / 2,
            Math.Max(20, (ClientSize.Height - 370) / 2),
            width,
            370);
        foreach (Control child in content.Controls)
        {
            // Every child, the logo included, gets the card width minus 32 px margins on each
            // side.
            child.Width = width - 64;
        }
    }

    internal void UpdateProgress(StartupProgress value)
    {
        heading.Text = value.Title;
        detail.Text = value.Detail;
        // Any Step other than 0 or 1, negative values included, shows both stages as done.
        stages.Text = value.Step switch
        {
            0 => "App files  →  Runtime  →  Interface",
            1 => "✓ App files     Runtime  →  Interface",
            _ => "✓ App files     ✓ Runtime     Interface"
        };
        // Out-of-range values are clamped, so 150 draws a full bar and -5 draws an empty one.
        progress.Percent = value.Percent is null
            ? null
            : Math.Clamp(value.Percent.Value, 0, 100);
        progress.Invalidate();
        AccessibleName = value.Title;
        AccessibleDescription = value.Detail;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            clock.Dispose();
            foreach (var font in fonts)
            {
                font.Dispose();
            }
        }
        // The base call disposes the child controls; the fonts and the timer are released above.
        base.Dispose(disposing);
    }

    sealed class ProgressTrack : Control
    {
        internal int? Percent;

        internal int Phase;

        internal ProgressTrack()
        {
            DoubleBuffered = true;
            AccessibleRole = AccessibleRole.ProgressBar;
            AccessibleName = "Startup progress";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(236, 232, 251));
            using var brush = new SolidBrush(Color.FromArgb(106, 87, 215));
            // With a width of 476, a Percent of 50 fills 238 px; a null Percent draws a 158 px
            // block.
            var width = Percent is { } percent
                ? Width * percent / 100
                : Width / 3;
            // Phase % 4 steps the block through offsets 0, 106, 212 and 318 at a width of 476, so
            // at step 3 it sits flush with the right edge.
            var left = Percent is null
                ? (Width - width) * (Phase % 4) / 3
                : 0;
            e.Graphics.FillRectangle(brush, left, 0, width, Height);
        }
    }
}
