using System;
using System.Drawing;
using System.Windows.Forms;

namespace MxScout.UI
{
    /// <summary>
    /// The forms in this program are laid out in pixels at 100% (AutoScaleMode.None), and every
    /// size, padding and position they set is scaled here, at the point of setting it, by how
    /// much bigger than 100% the screen is drawn.
    ///
    /// The factor is taken once, when first asked for, from the screen's DpiX against 96, or
    /// from MXSCOUT_DPI_SCALE when that is set, so a size can be asked for without changing the
    /// screen.  At 100% the factor is 1 and everything comes out unchanged.
    /// </summary>
    public static class Dpi
    {
        /// <summary>How much bigger than 100% this process says the screen is drawn; 1.5 at 150%.</summary>
        public static float Factor
        {
            get
            {
                // Any positive cached value counts as already worked out, so the environment
                // variable and the screen are read only once per process.
                if (_factor > 0f) return _factor;
                float f = 1f;
                try
                {
                    string env = Environment.GetEnvironmentVariable("MXSCOUT_DPI_SCALE");
                    float asked;
                    // The variable is parsed with the invariant culture, so "1.5" is read the same
                    // way whatever the regional settings. A value of .5 or less is ignored and the
                    // screen's DPI is used.
                    if (!string.IsNullOrEmpty(env) && float.TryParse(env, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out asked) && asked > .5f)
                    { f = asked; _asked = true; }
                    else
                        using (var g = Graphics.FromHwnd(IntPtr.Zero))
                            // At 100% the value is 1, to the bit.
                            f = g.DpiX / 96f;
                }
                catch { }
                // Clamped to between 1 and 4.
                return _factor = Math.Max(1f, Math.Min(4f, f));
            }
        }

        /// <summary>A size laid out at 100%, as it has to be drawn now; identity at 100%.</summary>
        public static int S(int px) => (int)Math.Round(px * Factor);
        public static Size Sz(int w, int h) => new Size(S(w), S(h));
        public static Padding Pad(int all) => new Padding(S(all));
        public static Padding Pad(int l, int t, int r, int b) => new Padding(S(l), S(t), S(r), S(b));

        /// <summary>
        /// A type size in points.  Points already follow the screen's DPI, so it is scaled only
        /// when MXSCOUT_DPI_SCALE asks for a size.
        /// </summary>
        public static float Pt(float pt)
        {
            string env = Environment.GetEnvironmentVariable("MXSCOUT_DPI_SCALE");
            // The variable is read again on every call, not cached, so points are scaled only
            // while it is set. Screen DPI alone never scales them, because points already follow
            // it; nor does a value Factor ignored and replaced by the screen's DPI.
            float f = Factor;
            return string.IsNullOrEmpty(env) || !_asked ? pt : pt * f;
        }

        /// <summary>True when Factor was taken from MXSCOUT_DPI_SCALE rather than the screen.</summary>
        private static bool _asked;

        /// <summary>
        /// -1 stands for "not worked out yet". Any real factor is clamped to at least 1, so it can
        /// never be mistaken for this value.
        /// </summary>
        private static float _factor = -1f;
    }
}
