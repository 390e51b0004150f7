/*
 * Static UI helpers: width, height and size scaling that return their input unchanged,
 * debug-string output through the Windows debugger API, boolean flags read from an environment
 * variable, key-to-text mapping through a shared settable context, and a parser that loads one
 * language section of a text file into a case-insensitive dictionary. Only ReadDictionary touches
 * the file system; its errors are reported in a message box, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ControlExtensions
{
    public static class UiHelpers
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern void OutputDebugStringW([In, MarshalAs(UnmanagedType.LPWStr)] string lpOutputString);

        public static int ScaleWidth(int width)
        {
            return width;
        }

        public static int ScaleHeight(int height)
        {
            return height;
        }

        public static System.Drawing.Size ScaleSize(System.Drawing.Size size)
        {
            return new System.Drawing.Size(ScaleWidth(size.Width), ScaleHeight(size.Height));
        }

        public static void Test(string message)
        {
            OutputDebugStringW(message);
        }

        /// <summary>
        /// The variable holds entries separated by ';', each "key" or "key=value"; entries and key
        /// are lowercased before comparing. A bare key yields true, "key=true" or "key=false"
        /// returns that value, and any other value moves on to later entries. For example,
        /// "a=1;b;c=false" gives true for "B" and false for "c".
        /// </summary>
        public static bool EnvironmentGetBool(string variable, string key, bool defaultValue)
        {
            key = key.ToLower();
            string env = Environment.GetEnvironmentVariable(variable);
            if (!String.IsNullOrEmpty(env))
            {
                foreach (string envKeys in env.Split(';'))
                {
                    string[] envKeyValue = envKeys.ToLower().Split(new char[] { '=' }, 2);
                    if (envKeyValue[0] == key)
                    {
                        if (envKeyValue.Length > 1)
                        {
                            if (envKeyValue[1] == "true")
                                return true;
                            else if (envKeyValue[1] == "false")
                                return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// Shared by every caller; while it is null, MapKeyToText returns keys unchanged.
        /// </summary>
        public static ControlContext Context { get; set; }

        public static string MapKeyToText(string key)
        {
            if (Context == null) return key;
            return Context.MapKeyToText(key);
        }

        /// <summary>
        /// Returns whatever was read before a failure, so a missing or unreadable file yields an
        /// empty or partial dictionary after the message box.
        /// </summary>
        public static Dictionary<string, string> ReadDictionary(string language, string dllFilename, string dlcFilename)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Brackets are added so the name is matched against section headers such as "[de]"
                // and against alias lines such as "=[de]".
                language = "[" + language + "]";
                bool languageFound = false;
                int keyIndent = 0;
                bool triedDefault = false;
                string currentKey = null;
                int keyLevel = 0;
                bool readLocale = false;
                // The first pass looks for the requested language. If none matched, a second pass
                // accepts the first section header it meets as the default. Both passes stop after
                // that second pass.
                while (!languageFound)
                {
                    using (TextReader tr = File.OpenText(dlcFilename))
                    {
                        for (string line = tr.ReadLine(); line != null; line = tr.ReadLine())
                        {
                            // A trailing backslash continues the line: it is removed and the next
                            // line is appended with its leading whitespace trimmed.
                            while (line.TrimEnd().EndsWith("\\"))
                            {
                                string trimmedLine = line.TrimEnd();
                                line = trimmedLine.Remove(trimmedLine.Length - 1);
                                string nextLine = tr.ReadLine();
                                if (nextLine == null) break;
                                line += nextLine.TrimStart();
                            }

                            string trimmed = line.TrimStart();
                            if (trimmed.Length == 0) continue;
                            switch (trimmed[0])
                            {
                                case '#':
                                    break;
                                case '[':
                                    // Reaching the next header after the chosen section ends
                                    // reading.
                                    if (languageFound) goto exit;
                                    readLocale = true;
                                    languageFound = trimmed.StartsWith(language, StringComparison.OrdinalIgnoreCase);
                                    // On the default pass, the first header is taken whatever its
                                    // name.
                                    if (!languageFound && triedDefault)
                                    {
                                        languageFound = true;
                                    }
                                    currentKey = null;
                                    keyIndent = 0;
                                    break;
                                case '=':
                                    if (languageFound && !readLocale)
                                    {
                                        // keyIndent counts the alias lines checked before the
                                        // match, so the n-th '=' line after a key replaces its
                                        // value. With "[en]", "=[de]", "key=Hello", "=Hallo" and
                                        // language "de": keyIndent is 1, and the first '=' line
                                        // gives keyLevel 1, storing "Hallo". For "en", keyIndent
                                        // stays 0 and alternates are ignored.
                                        keyLevel++;
                                        if (keyLevel == keyIndent)
                                        {
                                            string[] result = trimmed.Split(new char[] { '=' }, 2);
                                            if (result.Length == 2)
                                            {
                                                dictionary[currentKey] = result[1].Replace("\\n", "\n");
                                            }
                                        }
                                    }
                                    else if (readLocale && !languageFound)
                                    {
                                        keyIndent++;
                                        // Alias lines are recognised only while readLocale is
                                        // still set, meaning before any key line in the section;
                                        // those after the matching one are passed over.
                                        languageFound = trimmed.Remove(0, 1).TrimStart().StartsWith(language, StringComparison.OrdinalIgnoreCase);
                                    }
                                    break;
                                default:
                                    if (languageFound)
                                    {
                                        string[] s = trimmed.Split(new char[] { '=' }, 2);
                                        if (s.Length == 2)
                                        {
                                            currentKey = s[0].Trim();
                                            // A literal backslash-n in the text becomes a newline.
                                            // Later duplicate keys overwrite earlier ones.
                                            dictionary[currentKey] = s[1].Replace("\\n", "\n");
                                            keyLevel = 0;
                                        }
                                    }
                                    // Any other line ends the header's run of alias lines.
                                    readLocale = false;
                                    break;
                            }
                        }
                    }
                    if (triedDefault) break;
                    triedDefault = true;
                }

            exit:;
            }
            catch
            {
                MessageBox.Show(
                       "Could not load '" + dlcFilename + "'.\n" +
                       "Try to reinstall the file or remove" +
                       " the depending dlls.", "Error in " + Path.GetFileName(dllFilename),
                       MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return dictionary;
        }
    }
}
