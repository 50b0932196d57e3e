namespace MxScout.Core {
    /// <summary>One INI edit (pro editor / reticle writes).</summary>
    public class SettingChange {
        public string Section, Key, Old, New;
        /// <summary>
        /// Old of zero length shows as "(empty)"; Old must not be null.
        /// </summary>
        public override string ToString() { return Section + " / " + Key + ":  " + (Old.Length == 0 ? "(empty)" : Old) + "  ->  " + New; }
    }
}
