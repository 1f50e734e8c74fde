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
    for (property = g_properties; property != NULL; property = property->next)
    {
        size_t length = WideLength(a_name);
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
