namespace EvveTec.Ui;

/// <summary>
/// Density tokens, fluid between a narrow window and a wide one. CSS can do this with clamp();
/// a XAML Double is a number, so the ramp is done by hand.
/// </summary>
public static class Metrics
{
    /// <summary>
    /// The ramp runs between these window widths. At 1317, T = 123 / 246 = 0.5, so Pad = round(30 +
    /// 14 × 0.5) = 37.
    /// </summary>
    private const double RefMin = 1194;
    private const double RefMax = 1440;

    /// <summary>Returns whole numbers deliberately: fractional DIPs blur vector UI.</summary>
    private static double Lerp(double a, double b, double t) => Math.Round(a + (b - a) * t);

    // 0 at RefMin and below, 1 from RefMax up.
    private static double T => Math.Clamp((Nav.WindowWidth - RefMin) / (RefMax - RefMin), 0, 1);

    /// <summary>
    /// Every read recomputes from the current WindowWidth. Nothing is cached, so re-read these
    /// values after a resize.
    /// </summary>
    public static double Pad        => Lerp(30, 44, T);
    public static double PosterW    => Lerp(148, 168, T);
    public static double TileW      => Lerp(232, 268, T);
    public static double HeroH      => Lerp(400, 448, T);
    public static double Gap        => Lerp(14, 16, T);
    /// <summary>
    /// This is the only token that shrinks as the window widens: 62 when narrow, 54 when wide.
    /// </summary>
    public static double NavH       => Lerp(62, 54, T);
    public static double TitleSize  => Lerp(46, 56, T);
    public static double HeroTextMaxW => Lerp(560, 640, T);
    public static double SearchW    => Lerp(260, 300, T);
    public static double ChListW    => Lerp(320, 372, T);
    public static double NextW      => Lerp(230, 268, T);
    public static double SideW      => Lerp(196, 228, T);
    public static double ProfileW   => Lerp(250, 286, T);
}
