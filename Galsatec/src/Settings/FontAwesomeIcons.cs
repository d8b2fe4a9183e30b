/*
 * Exposes named single-character strings, each a constant escaped code point meant to be drawn as
 * an icon glyph by a matching symbol font. The class holds no state: every property is a static
 * expression-bodied getter that returns the same interned literal on each access.
 */
namespace Galsatec.Settings;

internal class FontAwesomeIcons
{
    // https://www.htmlsymbols.xyz/awesome-font-unicode
    public static string CheckCircle => "\uF058";

    /// <summary>
    /// Unicode escapes are case-insensitive in their hex digits, so lowercase and uppercase forms
    /// here produce identical characters.
    /// </summary>
    public static string Circle => "\uf111";

    public static string Eye => "\uf06e";

    public static string Download => "\uf019";

    public static string ToggleDown => "\uf150";

    public static string Barred => "\uf05e";

    public static string Refresh => "\uf021";

    public static string Checked => "\uF00C";

    public static string UnChecked => "\uF00D";

    public static string PenToSquare => "\uF044";

    public static string DiskDrive => "\uF0A0";

    public static string Server => "\uF233";

    public static string Info => "\uF05A";

    public static string Cog => "\uF013";

    public static string Certificate => "\uF0A3";

    public static string User => "\uF007";

    public static string Locked => "\uF023";

    public static string UnLocked => "\uF09C";

    public static string Notifications => "\uF022";

    public static string Cogs => "\uF085";

    public static string Comment => "\uF075";

    public static string Eraser => "\uF12D";

    public static string Exclamation => "\uF06A";

    public static string Trash => "\uF1F8";

    public static string TrashRestore => "\uF829";

    public static string Key => "\uF084";

    public static string Dot => "\uF192";

    public static string Flash => "\uF0E7";

    public static string Play => "\uF144";

    public static string List => "\uF0CA";

    public static string Globe => "\uF0AC";

    public static string CloudUpload => "\uF382";

    public static string CalendarAlt => "\uF073";

    public static string Clock => "\uF017";

    public static string ExclamationTriangle => "\uF071";

    /// <summary>
    /// No two properties here share a code point, so each name maps to a distinct glyph.
    /// </summary>
    public static string FileUpload => "\uF093";
}
