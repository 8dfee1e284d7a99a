/* Stand-in for the Windows KERNEL32.DLL functions GetPrivateProfileString and GetPrivateProfileInt,
   which MakePdfApp's IniFile imports; off Windows, MakePdfApp.exe.config maps the import onto this
   library. It reads the INI file for real: [Section] and key=value, both matched without regard to
   case, names and values trimmed of blanks, lines starting with ';' skipped. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (isspace((unsigned char)*s))
        s++;
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* Copies the value of key under [section] into value, cut to size-1 characters; 0 when the file,
   the section or the key is missing. */
static int find_value(const char *section, const char *key, const char *file, char *value, size_t size)
{
    char line[4096], *s, *end;
    int in_section = 0, found = 0;
    FILE *f = fopen(file, "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        s = trim(line);
        if (*s == '[' && (end = strchr(s, ']'))) {
            *end = 0;
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && *s != ';' && (end = strchr(s, '='))) {
            *end = 0;
            if (strcasecmp(trim(s), key) == 0) {
                snprintf(value, size, "%s", trim(end + 1));
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *value, unsigned int size, const char *file)
{
    if (size == 0)
        return 0;
    if (!find_value(section, key, file, value, size))
        snprintf(value, size, "%s", def ? def : "");
    return strlen(value);
}

unsigned int GetPrivateProfileInt(const char *section, const char *key, int def, const char *file)
{
    char value[4096];
    if (!find_value(section, key, file, value, sizeof value))
        return def;
    return strtol(value, NULL, 10);
}
