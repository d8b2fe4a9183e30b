/*
 * Exposes named single-character strings whose code points lie in the Unicode private-use range,
 * giving UI code readable names for glyphs that render only with a matching icon font.
 */
namespace Galsatec.Settings
{
    class FontAwesome
    {
        /// <summary>
        /// Each getter returns a string literal; because these are properties rather than const
        /// fields, they cannot be used in attribute arguments or switch case labels.
        /// </summary>
        public static string ToggleDown { get { return "\uf150"; } }
        public static string Barred { get { return "\uf05e"; } }
        public static string Refresh { get { return "\uf021"; } }
        public static string Checked { get { return "\uf00c"; } }
        public static string UnChecked { get { return "\uf00d"; } }
        public static string DiskDrive { get { return "\uf0a0"; } }
        public static string Server { get { return "\uf233"; } }
        public static string Info { get { return "\uf05a"; } }
        public static string Cog { get { return "\uf013"; } }
        public static string Certificate { get { return "\uf0a3"; } }
        public static string User { get { return "\uf007"; } }
        public static string Locked { get { return "\uf023"; } }
        public static string UnLocked { get { return "\uf09c"; } }
        /// <summary>
        /// The escape value is the sole link between a name and its glyph, so editing it changes
        /// what every caller of that property receives.
        /// </summary>
        public static string Notifications { get { return "\uf022"; } }
        public static string Cogs { get { return "\uf085"; } }
        public static string Comment { get { return "\uf075"; } }
        public static string Eraser { get { return "\uf12d"; } }
        public static string Exclamation { get { return "\uf06a"; } }
        public static string Trash { get { return "\uf1f8"; } }
        public static string Key { get { return "\uf084"; } }
        public static string Dot { get { return "\uf192"; } }
        public static string Flash { get { return "\uf0e7"; } }
        public static string Play { get { return "\uf144"; } }
        public static string List { get { return "\uf0ca"; } }
        public static string Globe { get { return "\uf0ac"; } }
        public static string CloudUpload { get { return "\uf0ee"; } }
        public static string CalendarAlt {  get { return "\uf073"; } }
        public static string Clock { get { return "\uf017"; } }
        public static string ExclamationTriangle { get { return "\uf071"; } }
        /// <summary>
        /// Adding an icon needs only a new property, since no member of this class lists or
        /// enumerates these values.
        /// </summary>
        public static string FileUpload { get { return "\uf093"; } }
    }
}
