/*
 * Debug helpers that render a byte buffer as a hex dump, then send it to the debug log or append
 * it to a text file in the temp folder. DumpDataToString does all the formatting, and the other
 * two methods only route its output. Errors end up as log lines or as the returned text, not as
 * exceptions.
 */
namespace Galsatec.Utils;

internal class DataUtils
{
    // Testing - dump data to file
    public static string TempDirectory
    {
        // Set once, when the type is first used; if TEMP is unset, the literal "%TEMP%" is left as
        // it is.
        get;
    } = Environment.ExpandEnvironmentVariables("%TEMP%");

    public static void DumpDataAppendingToFile(string fileName, byte[] buffer, int count, long location)
    {
        try
        {
            // Only the file name is kept and ".txt" is added, so "C:\x\data.bin" goes to
            // "<temp>\data.bin.txt", and repeated calls append to it.
            fileName = Path.Combine(TempDirectory, Path.GetFileName(fileName) + ".txt");
            using StreamWriter writer = new(fileName, append: true);
            writer.Write(DumpDataToString(buffer, count, location));
            writer.Write("\n\n");
        }
        catch (Exception e)
        {
            Logger.e("Failed to dump block. Reason=" + e.Message);
        }
    }

    public static void DumpDataToLogger(byte[] buffer, int count, long location)
    {
        Logger.d1(DumpDataToString(buffer, count, location));
    }

    public static string DumpDataToString(byte[] buffer, int count, long location)
    {
        try
        {
            string output = $"Dump: Location:{location} Count:{count}\n";

            for (int i = 0; i < count; i += 16)
            {
                // Each row shows the absolute offset in decimal and the relative offset in hex;
                // with location 100, the second row starts "[116] 00000010:".
                string hexline = $"[{location + i}] {i:X8}:";
                string hex = "";
                string ascii = "";

                // A count larger than buffer.Length throws IndexOutOfRange, which is caught and
                // returned as the message text.
                for (int j = i; j < i + 16 && j < count; j++)
                {
                    byte b = buffer[j];
                    // Only printable ASCII (32–126) is shown as itself; all other bytes show as
                    // '.'.
                    char c = (b >= 32 && b <= 126) ? (char)b : '.';
                    hex += $"{b:X2} ";
                    ascii += $"{c}";
                }
                // Pads the hex column to 48 characters (16 × "XX "), so the ASCII column lines up
                // on a short last row.
                output += $"{hexline} {hex,-48} {ascii}\n";
            }
            output += $"Count={count}\n\n";

            return output;
        }
        catch (Exception e)
        {
            return "Failed to dump block. Reason=" + e.Message;
        }
    }
}
