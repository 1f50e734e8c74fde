/*
 * Stand-in for the parts of Windows Installer (msi.dll) and of the Win32 registry API
 * (advapi32.dll) that DTF's Session and the custom actions call. It is not Windows: the build
 * compiles this file with gcc into the output folder as libmsi.so and libadvapi32.so, the names
 * under which Mono resolves DllImport("msi.dll") and DllImport("advapi32.dll") off Windows.
 *
 * Session properties live in a table in memory. Registry keys are folders under
 * $WINDOWS_STUB_ROOT/registry/<hive>/..., the 32-bit view under <hive>/WOW6432Node/..., and a
 * key's string values sit in one plain file, .values, with one "name=data" line a value.
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define KEY_WOW64_32KEY 0x0200
#define REG_SZ 1
#define kPathMax 4096

/* ---------------------------------------------------------------- msi.dll: session properties */

typedef uint16_t WCHAR; /* Mono passes UTF-16 strings for CharSet.Unicode */

struct Property
{
    WCHAR *name;
    WCHAR *value;
    struct Property *next;
};

static struct Property *g_properties = NULL;

static size_t WideLength(const WCHAR *a_text)
{
    size_t length = 0;
    while (a_text[length] != 0)
    {
        length++;
    }
    return length;
}

static WCHAR *WideCopy(const WCHAR *a_text)
{
    size_t size = (WideLength(a_text) + 1) * sizeof(WCHAR);
    WCHAR *copy = malloc(size);
    memcpy(copy, a_text, size);
    return copy;
}

static struct Property *FindProperty(const WCHAR *a_name)
{
    struct Property *property;
    size_t length = WideLength(a_name);
    for (property = g_properties; property != NULL; property = property->next)
    {
        if (WideLength(property->name) == length && memcmp(property->name, a_name, length * sizeof(WCHAR)) == 0)
        {
            return property;
        }
    }
    return NULL;
}

uint32_t MsiSetProperty(int32_t a_install, const WCHAR *a_name, const WCHAR *a_value)
{
    static const WCHAR kEmpty[1] = { 0 };
    struct Property *property;
    if (a_name == NULL || a_name[0] == 0)
    {
        return ERROR_INVALID_PARAMETER;
    }
    property = FindProperty(a_name);
    if (property == NULL)
    {
        property = calloc(1, sizeof(struct Property));
        property->name = WideCopy(a_name);
        property->next = g_properties;
        g_properties = property;
    }
    free(property->value);
    property->value = WideCopy(a_value != NULL ? a_value : kEmpty);
    return ERROR_SUCCESS;
}

/* A missing property reads as empty. A buffer too small for the value and its terminator gets
 * ERROR_MORE_DATA and the value's length in characters, without the terminator. */
uint32_t MsiGetProperty(int32_t a_install, const WCHAR *a_name, WCHAR *a_buffer, uint32_t *a_bufferLength)
{
    static const WCHAR kEmpty[1] = { 0 };
    struct Property *property;
    const WCHAR *value;
    size_t length;
    if (a_name == NULL || a_bufferLength == NULL)
    {
        return ERROR_INVALID_PARAMETER;
    }
    property = FindProperty(a_name);
    value = property != NULL ? property->value : kEmpty;
    length = WideLength(value);
    if (a_buffer == NULL)
    {
        *a_bufferLength = (uint32_t)length;
        return ERROR_SUCCESS;
    }
    if (*a_bufferLength <= length)
    {
        if (*a_bufferLength > 0)
        {
            a_buffer[0] = 0;
        }
        *a_bufferLength = (uint32_t)length;
        return ERROR_MORE_DATA;
    }
    memcpy(a_buffer, value, (length + 1) * sizeof(WCHAR));
    *a_bufferLength = (uint32_t)length;
    return ERROR_SUCCESS;
}

/* No run mode is set: the session is an immediate one, whose properties can all be written. */
int32_t MsiGetMode(int32_t a_install, int32_t a_runMode)
{
    return 0;
}

/* ------------------------------------------------------------- advapi32.dll: the registry */

static char **g_keys = NULL; /* folder of each opened key; a handle is its index plus one */
static size_t g_keyCount = 0;

static const char *StubRoot(void)
{
    const char *root = getenv("WINDOWS_STUB_ROOT");
    return root != NULL && root[0] != 0 ? root : "/tmp/windows-stub";
}

static const char *HiveName(uint32_t a_hive)
{
    switch (a_hive)
    {
        case 0x80000000u: return "HKEY_CLASSES_ROOT";
        case 0x80000001u: return "HKEY_CURRENT_USER";
        case 0x80000002u: return "HKEY_LOCAL_MACHINE";
        case 0x80000003u: return "HKEY_USERS";
        default: return NULL;
    }
}

/* The predefined roots arrive as 32-bit RegistryHive values, which may sit in a pointer-sized
 * argument, so only the low 32 bits tell them from the small handles of opened keys. */
static int KeyFolder(uintptr_t a_key, uint32_t a_access, const char *a_subKey, char *a_folder)
{
    uint32_t key = (uint32_t)a_key;
    const char *hive = HiveName(key);
    size_t length;
    if (hive != NULL)
    {
        snprintf(a_folder, kPathMax, "%s/registry/%s%s", StubRoot(), hive, (a_access & KEY_WOW64_32KEY) ? "/WOW6432Node" : "");
    }
    else if (key >= 1 && key <= g_keyCount && g_keys[key - 1] != NULL)
    {
        snprintf(a_folder, kPathMax, "%s", g_keys[key - 1]);
    }
    else
    {
        return ERROR_INVALID_HANDLE;
    }
    if (a_subKey != NULL && a_subKey[0] != 0)
    {
        length = strlen(a_folder);
        snprintf(a_folder + length, kPathMax - length, "/%s", a_subKey);
        for (; a_folder[length] != 0; length++)
        {
            if (a_folder[length] == '\\')
            {
                a_folder[length] = '/';
            }
        }
    }
    return ERROR_SUCCESS;
}

static int IsFolder(const char *a_path)
{
    struct stat info;
    return stat(a_path, &info) == 0 && S_ISDIR(info.st_mode);
}

static uintptr_t NewHandle(const char *a_folder)
{
    size_t index;
    for (index = 0; index < g_keyCount && g_keys[index] != NULL; index++)
    {
    }
    if (index == g_keyCount)
    {
        g_keys = realloc(g_keys, ++g_keyCount * sizeof(char *));
    }
    g_keys[index] = strdup(a_folder);
    return index + 1;
}

static int SubKeyFilter(const struct dirent *a_entry)
{
    return a_entry->d_type == DT_DIR && strcmp(a_entry->d_name, ".") != 0 && strcmp(a_entry->d_name, "..") != 0;
}

static void FreeSubKeys(struct dirent **a_entries, int a_count)
{
    while (a_count > 0)
    {
        free(a_entries[--a_count]);
    }
    free(a_entries);
}

int32_t RegCreateKeyEx(uint32_t a_key, const char *a_subKey, int32_t a_reserved, const char *a_class, int32_t a_options,
                       uint32_t a_access, void *a_security, uintptr_t *a_result, int32_t *a_disposition)
{
    char folder[kPathMax];
    char *slash;
    int error = KeyFolder(a_key, a_access, a_subKey, folder);
    *a_result = 0;
    if (error != ERROR_SUCCESS)
    {
        return error;
    }
    *a_disposition = IsFolder(folder) ? 2 : 1; /* REG_OPENED_EXISTING_KEY : REG_CREATED_NEW_KEY */
    for (slash = strchr(folder + 1, '/'); ; slash = strchr(slash + 1, '/'))
    {
        if (slash != NULL)
        {
            *slash = 0;
        }
        if (mkdir(folder, 0755) != 0 && errno != EEXIST)
        {
            return ERROR_ACCESS_DENIED;
        }
        if (slash == NULL)
        {
            break;
        }
        *slash = '/';
    }
    *a_result = NewHandle(folder);
    return ERROR_SUCCESS;
}

int32_t RegOpenKeyEx(uintptr_t a_key, const char *a_subKey, int32_t a_options, uint32_t a_access, uintptr_t *a_result)
{
    char folder[kPathMax];
    int error = KeyFolder(a_key, a_access, a_subKey, folder);
    *a_result = 0;
    if (error != ERROR_SUCCESS)
    {
        return error;
    }
    if (!IsFolder(folder))
    {
        return ERROR_FILE_NOT_FOUND;
    }
    *a_result = NewHandle(folder);
    return ERROR_SUCCESS;
}

uint32_t RegCloseKey(uintptr_t a_key)
{
    if (a_key < 1 || a_key > g_keyCount || g_keys[a_key - 1] == NULL)
    {
        return ERROR_INVALID_HANDLE;
    }
    free(g_keys[a_key - 1]);
    g_keys[a_key - 1] = NULL;
    return ERROR_SUCCESS;
}

/* Subkeys come in name order. The length is in characters: the buffer's on the way in, the
 * name's, without its terminator, on the way out. */
int32_t RegEnumKeyEx(uintptr_t a_key, uint32_t a_index, char *a_name, uint32_t *a_nameLength, void *a_reserved,
                     char *a_class, uint32_t *a_classLength, int64_t *a_lastWriteTime)
{
    char folder[kPathMax];
    struct dirent **entries;
    int count;
    int error = KeyFolder(a_key, 0, NULL, folder);
    if (error != ERROR_SUCCESS)
    {
        return error;
    }
    count = scandir(folder, &entries, SubKeyFilter, alphasort);
    if (count < 0)
    {
        return ERROR_FILE_NOT_FOUND;
    }
    if (a_index >= (uint32_t)count)
    {
        error = ERROR_NO_MORE_ITEMS;
    }
    else if (strlen(entries[a_index]->d_name) >= *a_nameLength)
    {
        error = ERROR_MORE_DATA;
    }
    else
    {
        strcpy(a_name, entries[a_index]->d_name);
        *a_nameLength = (uint32_t)strlen(a_name);
        if (a_lastWriteTime != NULL)
        {
            *a_lastWriteTime = 0;
        }
    }
    FreeSubKeys(entries, count);
    return error;
}

/* Reads the key's values file into memory, or NULL when it has none. */
static char *ReadValues(const char *a_folder, char *a_file)
{
    FILE *stream;
    long size;
    char *text = NULL;
    snprintf(a_file, kPathMax, "%s/.values", a_folder);
    stream = fopen(a_file, "rb");
    if (stream != NULL)
    {
        fseek(stream, 0, SEEK_END);
        size = ftell(stream);
        rewind(stream);
        text = calloc(size + 1, 1);
        if (fread(text, 1, size, stream) != (size_t)size)
        {
            text[0] = 0;
        }
        fclose(stream);
    }
    return text;
}

/* Finds the "name=" line of a value in a values file; the data follows the '=' up to the end of
 * the line. */
static char *FindValue(char *a_text, const char *a_name)
{
    size_t length = strlen(a_name);
    char *line;
    for (line = a_text; line != NULL && *line != 0; line = strchr(line, '\n'), line = line != NULL ? line + 1 : NULL)
    {
        if (strncmp(line, a_name, length) == 0 && line[length] == '=')
        {
            return line;
        }
    }
    return NULL;
}

uint32_t RegQueryValueEx(uintptr_t a_key, const char *a_name, int32_t a_reserved, uint32_t *a_type, char *a_data, uint32_t *a_dataLength)
{
    char folder[kPathMax], file[kPathMax];
    char *text, *line, *end;
    size_t length;
    uint32_t error = KeyFolder(a_key, 0, NULL, folder);
    if (error != ERROR_SUCCESS)
    {
        return error;
    }
    text = ReadValues(folder, file);
    line = text != NULL ? FindValue(text, a_name != NULL ? a_name : "") : NULL;
    if (line == NULL)
    {
        free(text);
        return ERROR_FILE_NOT_FOUND;
    }
    line = strchr(line, '=') + 1;
    end = strchr(line, '\n');
    length = end != NULL ? (size_t)(end - line) : strlen(line);
    if (a_type != NULL)
    {
        *a_type = REG_SZ;
    }
    if (a_data != NULL && *a_dataLength < length + 1)
    {
        error = ERROR_MORE_DATA;
    }
    else if (a_data != NULL)
    {
        memcpy(a_data, line, length);
        a_data[length] = 0;
    }
    *a_dataLength = (uint32_t)(length + 1);
    free(text);
    return error;
}

/* Stores the data as a string, up to its terminator or cbData bytes. */
uint32_t RegSetValueEx(uintptr_t a_key, const char *a_name, int32_t a_reserved, uint32_t a_type, const char *a_data, int32_t a_dataLength)
{
    char folder[kPathMax], file[kPathMax];
    char *text, *line, *end;
    FILE *stream;
    uint32_t error = KeyFolder(a_key, 0, NULL, folder);
    if (error != ERROR_SUCCESS)
    {
        return error;
    }
    if (a_name == NULL)
    {
        a_name = "";
    }
    text = ReadValues(folder, file);
    stream = fopen(file, "wb");
    if (stream == NULL)
    {
        free(text);
        return ERROR_ACCESS_DENIED;
    }
    if (text != NULL)
    {
        line = FindValue(text, a_name);
        end = line != NULL ? strchr(line, '\n') : NULL;
        if (line != NULL)
        {
            fwrite(text, 1, line - text, stream);
            fputs(end != NULL ? end + 1 : "", stream);
        }
        else
        {
            fputs(text, stream);
        }
    }
    fprintf(stream, "%s=%.*s\n", a_name, (int)strnlen(a_data, a_dataLength > 0 ? (size_t)a_dataLength : 0), a_data);
    fclose(stream);
    free(text);
    return ERROR_SUCCESS;
}

/* Removes only a key that has no subkeys. */
int32_t RegDeleteKeyEx(uint32_t a_key, const char *a_subKey, uint32_t a_access, uint32_t a_reserved)
{
    char folder[kPathMax], file[kPathMax];
    struct dirent **entries;
    int count;
    int error = KeyFolder(a_key, a_access, a_subKey, folder);
    if (error != ERROR_SUCCESS)
    {
        return error;
    }
    count = scandir(folder, &entries, SubKeyFilter, alphasort);
    if (count < 0)
    {
        return ERROR_FILE_NOT_FOUND;
    }
    FreeSubKeys(entries, count);
    if (count > 0)
    {
        return ERROR_ACCESS_DENIED;
    }
    snprintf(file, kPathMax, "%s/.values", folder);
    unlink(file);
    return rmdir(folder) == 0 ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

/* ---------------------------------------------------------- msi.dll: installed products */

/* INSTALLSTATE_DEFAULT when the product has an Uninstall key in the stand-in registry, else
 * INSTALLSTATE_UNKNOWN. */
int32_t MsiQueryProductState(const char *a_product)
{
    char folder[kPathMax];
    snprintf(folder, kPathMax, "%s/registry/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/%s", StubRoot(), a_product);
    return IsFolder(folder) ? 5 : -1;
}
