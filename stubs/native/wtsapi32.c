/* Stand-in for Windows' wtsapi32.dll: WTSEnumerateSessions, WTSFreeMemory and WTSQueryUserToken.
 * Sessions come from the table file named by STUB_WTS_SESSIONS, one session a line:
 *   <id> <state> <user>      e.g.  "2 Active alice"   (state: a WTS_CONNECTSTATE_CLASS name without WTS)
 * A session's user token is that user's uid, which is what Mono's WindowsIdentity takes as a token. */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NO_TOKEN 1008

typedef struct
{
    uint32_t SessionId;
    char *pWinStationName;
    int32_t State;
} WTS_SESSION_INFO;

static const char *states[] = {"Active", "Connected", "ConnectQuery", "Shadow", "Disconnected",
                               "Idle", "Listen", "Reset", "Down", "Init"};

typedef struct
{
    unsigned id;
    int state;
    char user[256];
} Session;

/* Reads the table into *out; returns the session count, or -1 when there is no table. */
static int read_sessions(Session **out)
{
    const char *path = getenv("STUB_WTS_SESSIONS");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return -1;
    int count = 0, cap = 8;
    Session *list = malloc(cap * sizeof(Session));
    char line[512], state[32];
    while (fgets(line, sizeof line, f))
    {
        Session s = {0, -1, ""};
        if (sscanf(line, "%u %31s %255s", &s.id, state, s.user) != 3)
            continue;
        for (int i = 0; i < 10; i++)
            if (strcmp(state, states[i]) == 0)
                s.state = i;
        if (count == cap)
            list = realloc(list, (cap *= 2) * sizeof(Session));
        list[count++] = s;
    }
    fclose(f);
    *out = list;
    return count;
}

int WTSEnumerateSessions(void *server, int reserved, int version, WTS_SESSION_INFO **info, int *count)
{
    (void)server, (void)reserved, (void)version;
    Session *list;
    int n = read_sessions(&list);
    if (n < 0)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return 0;
    }
    /* One block, freed by WTSFreeMemory: the array, then the station names it points at. */
    WTS_SESSION_INFO *result = malloc(n * (sizeof(WTS_SESSION_INFO) + 16) + 1);
    char *names = (char *)(result + n);
    for (int i = 0; i < n; i++)
    {
        result[i].SessionId = list[i].id;
        result[i].State = list[i].state;
        result[i].pWinStationName = names + i * 16;
        snprintf(result[i].pWinStationName, 16, "Session%u", list[i].id % 100000000u);
    }
    free(list);
    *info = result;
    *count = n;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSQueryUserToken(uint32_t sessionId, void **token)
{
    Session *list;
    int n = read_sessions(&list);
    struct passwd *pw = NULL;
    for (int i = 0; i < n && !pw; i++)
        if (list[i].id == sessionId)
            pw = getpwnam(list[i].user);
    if (n >= 0)
        free(list);
    if (!pw)
    {
        errno = n < 0 ? ERROR_FILE_NOT_FOUND : ERROR_NO_TOKEN;
        return 0;
    }
    *token = (void *)(uintptr_t)pw->pw_uid;
    return 1;
}
