/*
 * Reads at most the first 12 bytes of a file and maps them to candidate extensions. IdentifyFile
 * checks zip data first (handed to TypesForZip, which opens the archive), then RIFF and ftyp
 * containers by fixed offsets, then the Signatures table through StartsWith. The extension the
 * caller already has is moved to the front when it is among the results.
 */
using Galsatec.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Galsatec.Managers.FileTypeSniffer
{
    /// <summary>
    /// Tells a file's likely types (extensions without the dot) from the bytes it starts with, for
    /// kept working files whose names no longer say what they are.
    /// </summary>
    internal static class FileTypeSnifferManager
    {
        /// <summary>
        /// Checked in order and the first match wins, so an entry listed earlier takes priority.
        /// Several extensions are listed where the leading bytes are the same for all of them.
        /// </summary>
        private static readonly (byte[] Magic, string[] Extensions)[] Signatures =
        {
            (Encoding.ASCII.GetBytes("%PDF"), new[] { "pdf" }),
            (new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new[] { "png" }),
            (new byte[] { 0xFF, 0xD8, 0xFF }, new[] { "jpg", "jpeg" }),
            (Encoding.ASCII.GetBytes("GIF8"), new[] { "gif" }),
            (Encoding.ASCII.GetBytes("BM"), new[] { "bmp" }),
            (new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }, new[] { "doc", "xls", "ppt", "msg" }),
            (Encoding.ASCII.GetBytes("{\\rtf"), new[] { "rtf" }),
            (new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, new[] { "7z" }),
            (Encoding.ASCII.GetBytes("Rar!"), new[] { "rar" }),
            (new byte[] { 0x1F, 0x8B }, new[] { "gz" }),
            (Encoding.ASCII.GetBytes("ID3"), new[] { "mp3" }),
            (Encoding.ASCII.GetBytes("OggS"), new[] { "ogg" }),
            (Encoding.ASCII.GetBytes("fLaC"), new[] { "flac" }),
        };

        /// <summary>
        /// The extension the file's name gives (currentType) comes first when the content agrees
        /// with it. An unrecognised start gives an empty list.
        /// </summary>
        public static List<string> IdentifyFile(string path, string currentType)
        {
            var types = new List<string>();
            try
            {
                // Twelve bytes cover the deepest check, the RIFF form type at bytes 8 to 11.
                byte[] header = new byte[12];
                int read;
                // The share flags let the file be read while another process has it open for
                // writing or deletion.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A single Read may return fewer bytes than asked; read keeps the valid count,
                    // and every test below is bounded by it.
                    read = stream.Read(header, 0, header.Length);
                }

                if (StartsWith(header, read, new byte[] { 0x50, 0x4B, 0x03, 0x04 }))
                {
                    types.AddRange(TypesForZip(path));
                }
                else if (read >= 12 && Encoding.ASCII.GetString(header, 0, 4) == "RIFF")
                {
                    // The four bytes after the size field name the RIFF format, e.g. "WAVE" gives
                    // "wav"; any other name gives "riff".
                    types.Add(Encoding.ASCII.GetString(header, 8, 4) switch { "WAVE" => "wav", "AVI " => "avi", "WEBP" => "webp", _ => "riff" });
                }
                else if (read >= 8 && Encoding.ASCII.GetString(header, 4, 4) == "ftyp")
                {
                    // Bytes 4 to 7 are checked, not 0 to 3. All three extensions are given, since
                    // this check cannot tell them apart.
                    types.AddRange(new[] { "mp4", "mov", "m4a" });
                }
                else
                {
                    foreach (var (magic, extensions) in Signatures)
                    {
                        if (StartsWith(header, read, magic))
                        {
                            types.AddRange(extensions);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A read failure is only logged; the list stays as far as it was filled.
                Logger.w($"FileTypeSniffer: Failed to read '{Path.GetFileName(path)}'. Reason: {e.Message}");
            }

            // Example: currentType "jpeg" with results ["jpg","jpeg"] gives ["jpeg","jpg"]. The
            // comparison is case-sensitive.
            if (types.Remove(currentType))
            {
                types.Insert(0, currentType);
            }
            return types;
        }

        /// <summary>
        /// Office documents are zip files told apart by the folder their parts sit in.
        /// </summary>
        private static IEnumerable<string> TypesForZip(string path)
        {
            try
            {
                using var archive = ZipFile.OpenRead(path);
                var names = archive.Entries.Select(entry => entry.FullName).ToList();
                // Tested in order, so an archive with both "word/" and "xl/" entries reports only
                // "docx".
                if (names.Any(name => name.StartsWith("word/"))) return new[] { "docx" };
                if (names.Any(name => name.StartsWith("xl/"))) return new[] { "xlsx" };
                if (names.Any(name => name.StartsWith("ppt/"))) return new[] { "pptx" };
            }
            catch (Exception)
            {
                // Not readable as a whole archive; it is still zip data.
            }
            // Also returned for a readable archive with none of the three folders.
            return new[] { "zip" };
        }

        private static bool StartsWith(byte[] header, int read, byte[] magic)
        {
            // A file shorter than the signature cannot match, and the unread buffer bytes are
            // never compared.
            if (read < magic.Length)
            {
                return false;
            }
            for (int i = 0; i < magic.Length; i++)
            {
                if (header[i] != magic[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
