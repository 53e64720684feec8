/* Stand-in for Windows' advapi32.dll: the security calls the ElevationService makes (well-known SIDs,
 * ACLs, security descriptors, laid out as Windows lays them out) and CreateProcessAsUserW.
 * CreateProcessAsUserW starts the program as the token's user (a token is a uid here). A Windows path
 * "X:\dir\app.exe" is mapped to the folder named by the setting STUB_DRIVE_X. Linux has no process
 * DACLs, so the process attributes are not applied. */
#define _GNU_SOURCE
#include "utf.h"
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BAD_EXE_FORMAT 193
#define ERROR_UNKNOWN_REVISION 1305
#define ERROR_INVALID_SID 1337
#define ERROR_INVALID_SECURITY_DESCR 1338
#define ERROR_ALLOTTED_SPACE_EXCEEDED 1344

#define SE_DACL_PRESENT 0x0004
#define SE_DACL_DEFAULTED 0x0008

typedef struct
{
    uint8_t AclRevision, Sbz1;
    uint16_t AclSize, AceCount, Sbz2;
} ACL;

typedef struct
{
    uint8_t Revision, Sbz1;
    uint16_t Control;
    void *Owner, *Group;
    ACL *Sacl, *Dacl;
} SECURITY_DESCRIPTOR;

typedef struct
{
    void *hProcess, *hThread;
    uint32_t dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

/* WELL_KNOWN_SID_TYPE values and their SIDs: S-1-<authority>-<sub authorities> */
static const struct
{
    int type;
    uint8_t authority, count;
    uint32_t sub[2];
} wellKnown[] = {
    {22, 5, 1, {18}},       /* WinLocalSystemSid            S-1-5-18 */
    {26, 5, 2, {32, 544}},  /* WinBuiltinAdministratorsSid  S-1-5-32-544 */
    {27, 5, 2, {32, 545}},  /* WinBuiltinUsersSid           S-1-5-32-545 */
};

static int fail(int error)
{
    errno = error;
    return 0;
}

int CreateWellKnownSid(int type, void *domainSid, uint8_t *sid, uint32_t *cbSid)
{
    (void)domainSid;
    for (size_t i = 0; i < sizeof wellKnown / sizeof wellKnown[0]; i++)
    {
        if (wellKnown[i].type != type)
            continue;
        uint32_t size = 8 + 4 * wellKnown[i].count;
        if (!sid || *cbSid < size)
        {
            *cbSid = size;
            return fail(ERROR_INSUFFICIENT_BUFFER);
        }
        memset(sid, 0, size);
        sid[0] = 1;
        sid[1] = wellKnown[i].count;
        sid[7] = wellKnown[i].authority; /* 6-byte big-endian identifier authority */
        memcpy(sid + 8, wellKnown[i].sub, 4 * wellKnown[i].count);
        *cbSid = size;
        return 1;
    }
    return fail(ERROR_INVALID_PARAMETER);
}

int InitializeAcl(ACL *acl, uint32_t length, uint32_t revision)
{
    if (length < sizeof(ACL))
        return fail(ERROR_INSUFFICIENT_BUFFER);
    if (length > 0xFFFF || length % 4 || (revision != 2 && revision != 4))
        return fail(ERROR_INVALID_PARAMETER);
    *acl = (ACL){(uint8_t)revision, 0, (uint16_t)length, 0, 0};
    return 1;
}

/* Appends an ACE {type, flags, size, mask, SID} after the ACEs already in the ACL. */
static int add_ace(ACL *acl, uint32_t revision, uint8_t type, uint32_t mask, const uint8_t *sid)
{
    if (acl->AclRevision < 2 || revision > acl->AclRevision)
        return fail(ERROR_UNKNOWN_REVISION);
    if (!sid || sid[0] != 1 || sid[1] > 15)
        return fail(ERROR_INVALID_SID);
    uint8_t *ace = (uint8_t *)(acl + 1);
    for (int i = 0; i < acl->AceCount; i++)
        ace += *(uint16_t *)(ace + 2);
    uint16_t size = (uint16_t)(8 + 8 + 4 * sid[1]);
    if (ace + size > (uint8_t *)acl + acl->AclSize)
        return fail(ERROR_ALLOTTED_SPACE_EXCEEDED);
    ace[0] = type;
    ace[1] = 0;
    memcpy(ace + 2, &size, 2);
    memcpy(ace + 4, &mask, 4);
    memcpy(ace + 8, sid, size - 8);
    acl->AceCount++;
    return 1;
}

int AddAccessAllowedAce(ACL *acl, uint32_t revision, uint32_t mask, const uint8_t *sid)
{
    return add_ace(acl, revision, 0, mask, sid);
}

int AddAccessDeniedAce(ACL *acl, uint32_t revision, uint32_t mask, const uint8_t *sid)
{
    return add_ace(acl, revision, 1, mask, sid);
}

int InitializeSecurityDescriptor(SECURITY_DESCRIPTOR *sd, uint32_t revision)
{
    if (revision != 1)
        return fail(ERROR_UNKNOWN_REVISION);
    memset(sd, 0, sizeof *sd);
    sd->Revision = 1;
    return 1;
}

int SetSecurityDescriptorDacl(SECURITY_DESCRIPTOR *sd, int present, ACL *dacl, int defaulted)
{
    if (sd->Revision != 1)
        return fail(ERROR_INVALID_SECURITY_DESCR);
    sd->Control &= ~(SE_DACL_PRESENT | SE_DACL_DEFAULTED);
    sd->Dacl = present ? dacl : NULL;
    if (present)
        sd->Control |= SE_DACL_PRESENT | (defaulted ? SE_DACL_DEFAULTED : 0);
    return 1;
}

/* "X:\a\b" -> "$STUB_DRIVE_X/a/b"; NULL when the drive has no folder set. */
static char *map_path(const uint16_t *windowsPath)
{
    char *path = utf16_to_utf8(windowsPath, -1), *mapped = NULL;
    if (path && path[0] && path[1] == ':')
    {
        char setting[] = "STUB_DRIVE_X";
        setting[11] = (char)(path[0] & ~0x20);
        const char *root = getenv(setting);
        if (root)
        {
            mapped = malloc(strlen(root) + strlen(path) + 1);
            strcpy(mapped, root);
            strcat(mapped, path + 2);
            for (char *c = mapped; *c; c++)
                if (*c == '\\')
                    *c = '/';
        }
    }
    free(path);
    return mapped;
}

static void *reap(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

int CreateProcessAsUserW(void *token, const uint16_t *appName, uint16_t *commandLine, void *processAttributes,
                         void *threadAttributes, int inheritHandles, uint32_t creationFlags, void *environment,
                         const uint16_t *currentDirectory, void *startupInfo, PROCESS_INFORMATION *info)
{
    (void)commandLine, (void)processAttributes, (void)threadAttributes, (void)inheritHandles;
    (void)creationFlags, (void)environment, (void)startupInfo;
    struct passwd *pw = getpwuid((uid_t)(uintptr_t)token);
    if (!pw)
        return fail(ERROR_INVALID_HANDLE);
    char *app = map_path(appName), *dir = currentDirectory ? map_path(currentDirectory) : NULL;
    if (!app || (currentDirectory && !dir))
    {
        free(app), free(dir);
        return fail(ERROR_PATH_NOT_FOUND);
    }
    gid_t groups[64];
    int groupCount = 64, fds[2], error = 0;
    if (getgrouplist(pw->pw_name, pw->pw_gid, groups, &groupCount) < 0)
        groupCount = 0;
    uid_t uid = pw->pw_uid;
    gid_t gid = pw->pw_gid;
    pipe2(fds, O_CLOEXEC);
    pid_t pid = fork();
    if (pid == 0)
    {
        /* Only async-signal-safe calls from here; an exec failure goes back through the pipe. */
        char *argv[] = {app, NULL};
        if ((!dir || chdir(dir) == 0) && setgroups(groupCount, groups) == 0 && setgid(gid) == 0 &&
            setuid(uid) == 0)
            execv(app, argv);
        error = errno;
        write(fds[1], &error, sizeof error);
        _exit(127);
    }
    close(fds[1]);
    ssize_t got;
    while ((got = read(fds[0], &error, sizeof error)) < 0 && errno == EINTR)
        ;
    close(fds[0]);
    free(app), free(dir);
    if (pid < 0 || got == sizeof error)
    {
        if (pid > 0)
            waitpid(pid, NULL, 0);
        return fail(pid < 0 ? ERROR_ACCESS_DENIED
                    : error == ENOENT ? ERROR_FILE_NOT_FOUND
                    : error == ENOTDIR ? ERROR_PATH_NOT_FOUND
                    : (error == EACCES || error == EPERM) ? ERROR_ACCESS_DENIED
                    : ERROR_BAD_EXE_FORMAT);
    }
    /* Nobody else waits for the child, so a thread reaps it when it ends. */
    pthread_t reaper;
    pthread_create(&reaper, NULL, reap, (void *)(intptr_t)pid);
    pthread_detach(reaper);
    info->hProcess = info->hThread = (void *)(intptr_t)pid;
    info->dwProcessId = info->dwThreadId = (uint32_t)pid;
    return 1;
}
