/* Stand-in for Windows' secur32.dll: GetUserNameExW for the calling process's OS account.
 * NameDisplay (3) is the account's full-name field; NameUserPrincipal (8) is user@domain, with the
 * domain from the setting STUB_DOMAIN. Failures return 0 with the last error set, as Windows does. */
#include "utf.h"
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NONE_MAPPED 1332

int GetUserNameExW(int format, uint16_t *buffer, uint32_t *size)
{
    struct passwd *pw = getpwuid(geteuid());
    const char *domain = getenv("STUB_DOMAIN");
    char name[1024] = "";
    if (format == 3 && pw)
        snprintf(name, sizeof name, "%.*s", (int)strcspn(pw->pw_gecos, ","), pw->pw_gecos);
    else if (format == 8 && pw && domain && *domain)
        snprintf(name, sizeof name, "%s@%s", pw->pw_name, domain);
    else if (format != 3 && format != 8)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    uint16_t wide[1024];
    size_t length = utf8_to_utf16(name, wide, 1023);
    if (length == 0)
    {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }
    if (!buffer || *size <= length)
    {
        *size = (uint32_t)length + 1;
        errno = ERROR_MORE_DATA;
        return 0;
    }
    memcpy(buffer, wide, length * 2);
    buffer[length] = 0;
    *size = (uint32_t)length;
    return 1;
}
