namespace MacPad.Core;

using System;

public static class FocusGeometry
{
    public static readonly FocusSize MaximumTarget = new(1600, 1000);
    public static readonly FocusSize PadPortraitMaximumTarget = new(1200, 1600);
    public static readonly FocusSize PhonePortraitMaximumTarget = new(420, 672);
    public static readonly FocusSize PhoneLandscapeMaximumTarget = new(960, 600);
    public static readonly FocusSize LargestLayoutTarget = new(2560, 1600);
    public static readonly FocusSize MinimumTarget = new(320, 260);
    public static readonly FocusSize DefaultTarget = new(1280, 720);

    /// <summary>Phone portrait layouts are floored by width instead of height.</summary>
    public const double PhonePortraitMinimumTargetWidth = 480;
    /// <summary>Minimum target height for every layout other than phone portrait.</summary>
    public const double LayoutMinimumTargetHeight = 600;

    /// <summary>Width used for landscape display-constrained targets; portrait requests keep their own size.</summary>
    public const double ConstrainedWindowPreferredWidth = 1200;

    /// <summary>Height-to-width ratio at or above which a request is treated as portrait.</summary>
    public const double PortraitRecoveryMinimumHeightToWidthRatio = 0.72;

    public static bool TargetNeedsPortraitRecovery(FocusSize requested,
        WindowFocusClientOrientation clientOrientation) => clientOrientation switch {
            WindowFocusClientOrientation.Portrait => true,
            WindowFocusClientOrientation.Landscape => false,
            _ => requested.IsUsable && requested.Height / requested.Width >=
                PortraitRecoveryMinimumHeightToWidthRatio,
        };

    public static FocusSize MaximumTargetFor(FocusClientLayout layout) => layout switch {
        FocusClientLayout.PadPortrait => PadPortraitMaximumTarget,
        FocusClientLayout.PhonePortrait => PhonePortraitMaximumTarget,
        FocusClientLayout.PhoneLandscape => PhoneLandscapeMaximumTarget,
        _ => MaximumTarget,
    };

    public static FocusSize TargetSize(FocusSize preview) => TargetSize(preview, MaximumTarget);

    public static FocusSize TargetSize(FocusSize preview, FocusSize maximum)
        => RoundedEven(UnroundedTargetSize(preview, maximum));

    /// <summary>Fit within the layout's maximum, then scale up to the layout's minimum (width for phone
    /// portrait, height otherwise), bounded by the largest layout target.</summary>
    public static FocusSize TargetSize(FocusSize preview, FocusClientLayout layout) {
        FocusSize provisional = UnroundedTargetSize(preview, MaximumTargetFor(layout));
        double minimumScale = layout == FocusClientLayout.PhonePortrait
            ? PhonePortraitMinimumTargetWidth / provisional.Width : LayoutMinimumTargetHeight / provisional.Height;

        return !(minimumScale > 1) ? RoundedEven(provisional)
            : RoundedEven(AspectFit(new(provisional.Width * minimumScale,
                provisional.Height * minimumScale), LargestLayoutTarget));
    }

    private static FocusSize UnroundedTargetSize(FocusSize preview, FocusSize maximum) {
        maximum = BoundedMaximumTarget(maximum);
        if (!preview.IsUsable) {
            return DefaultTarget.Width <= maximum.Width && DefaultTarget.Height <= maximum.Height ? DefaultTarget : UnroundedTargetSize(DefaultTarget, maximum);
        }
        double minimumAspect = MinimumTarget.Width / maximum.Height;
        double clampedAspect = Math.Min(maximum.Width / MinimumTarget.Height,
            Math.Max(minimumAspect, preview.Width / preview.Height));
        double maximumAspect = maximum.Width / maximum.Height;
        double width;
        double height;
        if (clampedAspect >= maximumAspect) {
            width = maximum.Width;
            height = width / clampedAspect;
        } else {
            height = maximum.Height;
            width = height * clampedAspect;
        }
        return new(width, height);
    }

    private static double RoundedEven(double value) => Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2;
    private static FocusSize RoundedEven(FocusSize size) => new(RoundedEven(size.Width), RoundedEven(size.Height));

    private static FocusSize BoundedMaximumTarget(FocusSize maximum) {
        double width = double.IsFinite(maximum.Width) ? maximum.Width : MaximumTarget.Width;
        double height = double.IsFinite(maximum.Height) ? maximum.Height : MaximumTarget.Height;
        return new(Math.Max(MinimumTarget.Width, Math.Floor(width / 2) * 2),
            Math.Max(MinimumTarget.Height, Math.Floor(height / 2) * 2));
    }

    /// <summary>Use a safety margin only when the recent maximum exceeds the current size. The margin is
    /// the smaller of the clamped fraction of the current size and the shortfall to the recent maximum.</summary>
    public static FocusSize VolatilityBufferedPreview(FocusSize current, FocusSize recentMaximum,
        double maximumMarginFraction) {
        if (!current.IsUsable) {
            return current;
        }
        double fraction = double.IsFinite(maximumMarginFraction)
            ? Math.Min(0.25, Math.Max(0, maximumMarginFraction)) : 0;
        double width = double.IsFinite(recentMaximum.Width)
            ? Math.Max(current.Width, recentMaximum.Width) : current.Width;
        double height = double.IsFinite(recentMaximum.Height)
            ? Math.Max(current.Height, recentMaximum.Height) : current.Height;
        double widthMargin = Math.Min(width - current.Width, current.Width * fraction);
        double heightMargin = Math.Min(height - current.Height, current.Height * fraction);
        return new(current.Width + Math.Max(0, widthMargin), current.Height + Math.Max(0, heightMargin));
    }

    /// <summary>A preview changes the target when either dimension moves by more than both the
    /// 20-point absolute tolerance and the 2.5 percent relative tolerance.</summary>
    public static bool TargetSizeRequiresUpdate(FocusSize current, FocusSize proposed,
        double relativeTolerance = 0.025, double absoluteTolerance = 20) {
        if (!current.IsUsable || !proposed.IsUsable) {
            return current != proposed;
        }
        relativeTolerance = double.IsFinite(relativeTolerance) ? Math.Max(0, relativeTolerance) : 0.025;
        absoluteTolerance = double.IsFinite(absoluteTolerance) ? Math.Max(0, absoluteTolerance) : 20;
        bool DimensionChanged(double lhs, double rhs) {
            double absolute = Math.Abs(lhs - rhs);
            double relative = absolute / Math.Max(1, Math.Max(lhs, rhs));
            return absolute > absoluteTolerance && relative > relativeTolerance;
        }

        return DimensionChanged(current.Width, proposed.Width) || DimensionChanged(current.Height, proposed.Height);
    }

    /// <summary>Scale the requested size down, never up, to fit the available size while keeping its aspect ratio.</summary>
    public static FocusSize AspectFit(FocusSize requested, FocusSize available) {
        if (!available.IsUsable) {
            return DefaultTarget;
        }
        if (!requested.IsUsable) {
            requested = DefaultTarget;
        }
        double scale = Math.Min(1, Math.Min(available.Width / requested.Width,
            available.Height / requested.Height));
        return new(Math.Max(1, requested.Width * scale), Math.Max(1, requested.Height * scale));
    }

    /// <summary>Scale the requested size up or down to the largest size of the same aspect ratio that fits the available size.</summary>
    public static FocusSize MaximumAspectMatchedSize(FocusSize requested, FocusSize available) {
        if (!available.IsUsable) {
            return DefaultTarget;
        }
        if (!requested.IsUsable) {
            requested = DefaultTarget;
        }
        double scale = Math.Min(available.Width / requested.Width, available.Height / requested.Height);
        return new(Math.Max(1, requested.Width * scale), Math.Max(1, requested.Height * scale));
    }

    /// <summary>Return the largest aspect-matched size when it encloses the constrained size; otherwise null.</summary>
    public static FocusSize? MaximumAspectMatchedContainingSize(FocusSize constrained, FocusSize requested,
        FocusSize available) {
        if (!constrained.IsUsable || !requested.IsUsable || !available.IsUsable) {
            return null;
        }
        FocusSize scaled = MaximumAspectMatchedSize(requested, available);
        return scaled.Width + .5 >= constrained.Width && scaled.Height + .5 >= constrained.Height ? scaled : null;
    }

    /// <summary>Fit a display-constrained window: portrait requests are fitted as they are, landscape
    /// requests are resized to a 1200-point width with their aspect ratio, then fitted to the display.</summary>
    public static FocusSize ConstrainedWindowTarget(FocusSize requested, FocusSize available) {
        if (!available.IsUsable) {
            return DefaultTarget;
        }
        if (!requested.IsUsable) {
            requested = DefaultTarget;
        }
        if (requested.Height / requested.Width >= PortraitRecoveryMinimumHeightToWidthRatio) {
            return AspectFit(requested, available);
        }
        return AspectFit(new(ConstrainedWindowPreferredWidth,
            ConstrainedWindowPreferredWidth * requested.Height / requested.Width), available);
    }

    /// <summary>Scale the requested size up until it contains the constrained size, and return it only
    /// when it still fits the available size.</summary>
    public static FocusSize? AspectMatchedContainingSize(FocusSize constrained, FocusSize requested,
        FocusSize available) {
        if (!constrained.IsUsable || !requested.IsUsable || !available.IsUsable) {
            return null;
        }
        double scale = Math.Max(1, Math.Max(constrained.Width / requested.Width,
            constrained.Height / requested.Height));
        FocusSize scaled = new(requested.Width * scale, requested.Height * scale);
        return scaled.Width <= available.Width + .5 && scaled.Height <= available.Height + .5 ? scaled : null;
    }

    /// <summary>Clip the window to the display, keeping the window when the overlap is degenerate.</summary>
    public static FocusRect FocusedViewportFrame(FocusRect window, FocusSize requested, FocusRect display) {
        if (!Valid(window) || !Valid(display)) {
            return window;
        }
        double left = Math.Max(window.X, display.X), top = Math.Max(window.Y, display.Y);
        double right = Math.Min(window.X + window.Width, display.X + display.Width);
        double bottom = Math.Min(window.Y + window.Height, display.Y + display.Height);
        return right - left > 1 && bottom - top > 1 ? new(left, top, right - left, bottom - top) : window;
    }

    public static VideoViewport Viewport(FocusRect window, FocusRect display, double minimumVisibleDimension = 40) {
        if (!Valid(window) || !Valid(display)) {
            return VideoViewport.Fullscreen;
        }
        double left = Math.Max(window.X, display.X),
            top = Math.Max(window.Y, display.Y);
        double right = Math.Min(window.X + window.Width, display.X + display.Width);
        double bottom = Math.Min(window.Y + window.Height, display.Y + display.Height);
        if (right - left < minimumVisibleDimension || bottom - top < minimumVisibleDimension) {
            return VideoViewport.Fullscreen;
        }
        return new(Quantized((left - display.X) / display.Width), Quantized((top - display.Y) / display.Height),
            Quantized((right - left) / display.Width), Quantized((bottom - top) / display.Height));
    }

    private static bool Valid(FocusRect rect) =>
        double.IsFinite(rect.X) && double.IsFinite(rect.Y) && double.IsFinite(rect.Width) && double.IsFinite(rect.Height)
        && rect.Width > 1 && rect.Height > 1;

    private static float Quantized(double value) => (float)(Math.Round(Math.Clamp(value, 0, 1) * 10_000,
        MidpointRounding.AwayFromZero) / 10_000);
}
