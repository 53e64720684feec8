/* Stand-in for the native network extension (sharednetworkextension.dll): it keeps the signed-in
 * user's email and SAML key that were set, and gives them back. Only the entries the project calls.
 * GoString arrives as UTF-16 text with its length; getters return new UTF-8 text, "" when unset. */
#include "utf.h"
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    const uint16_t *p;
    int64_t n;
} GoString;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *userEmail, *samlKey;

static void set(char **field, GoString value)
{
    char *text = utf16_to_utf8(value.p, (long)value.n);
    pthread_mutex_lock(&lock);
    free(*field);
    *field = text;
    pthread_mutex_unlock(&lock);
}

static char *get(char **field)
{
    pthread_mutex_lock(&lock);
    char *text = strdup(*field ? *field : "");
    pthread_mutex_unlock(&lock);
    return text;
}

void SetUserEmailAddress(GoString email) { set(&userEmail, email); }
void SetCurrentSAMLKey(GoString key) { set(&samlKey, key); }
char *GetUserEmailAddress(void) { return get(&userEmail); }
char *GetCurrentSAMLKey(void) { return get(&samlKey); }
