/*
 * Reads settings from an INI file through the Windows profile functions, always from the section
 * held in Section, so callers set Section before each group of reads. When FileName is null,
 * GetString, GetInteger and GetBool return their defaults without touching any file. GetBool and
 * GetEnum parse the text that GetString returns.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace MakePdfApp
{
    class IniFile
    {
        public string FileName { get; set; }
        public string Section { get; set; }

        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileString")]
        private static extern uint GetPrivateProfileString
            (string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileInt")]
        private static extern uint GetPrivateProfileInt
            (string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        public IniFile(string file_name)
        {
            FileName = file_name;
            Section = "";
        }

        public string GetString(string key, string default_value = "")
        {
            if (FileName == null)
            {
                return default_value;
            }
            // The API writes at most the buffer capacity including the terminating null, so longer
            // values come back cut to 1023 characters.
            var buf = new StringBuilder(1024);
            IniFile.GetPrivateProfileString(Section, key, default_value, buf, (uint)buf.Capacity, FileName);
            return buf.ToString();
        }

        public int GetInteger(string key, int default_value = 0)
        {
            if (FileName == null)
            {
                return default_value;
            }
            return (int)IniFile.GetPrivateProfileInt(Section, key, default_value, FileName);
        }

        public bool GetBool(string key, bool default_value)
        {
            if (FileName == null)
            {
                return default_value;
            }
            var value = GetString(key, "");
            if (value == "")
            {
                return default_value;
            }
            // Matching ignores case, so "TRUE" gives true; other text goes to the integer parse,
            // where "2" gives true and "0" or "yes" gives false.
            if (String.Compare(value, "true", true) == 0)
            {
                return true;
            }
            if (String.Compare(value, "false", true) == 0)
            {
                return false;
            }
            int value_int;
            return int.TryParse(value, out value_int) && value_int != 0;
        }

        public object GetEnum(string key, Type type, object default_value) 
        {
            var value = GetString(key, "");
            // The value must match a member name exactly, case included, so an empty or unmatched
            // value returns default_value.
            if (Enum.IsDefined(type, value))
            {
                return Enum.Parse(type, value);
            }
            return default_value;
        }
    }
}
