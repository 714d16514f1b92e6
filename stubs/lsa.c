/*
 * Stand-in for the Windows LSA functions that AccountRightGranter imports from advapi32.dll and
 * kernel32.dll. The build links it under each name that .NET probes for those imports.
 * Accounts are this machine's (getpwnam); granted rights are kept as lines "SID right" in the file
 * named by LSA_POLICY_FILE. The last error is the thread's errno, as .NET keeps it on Linux.
 */
#include <errno.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332
#define STATUS_ACCESS_DENIED 0xC0000022u
#define STATUS_NO_SUCH_PRIVILEGE 0xC0000060u
#define STATUS_OBJECT_NAME_NOT_FOUND 0xC0000034u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define SID_SIZE 28

typedef struct {
    uint16_t Length;
    uint16_t MaximumLength;
    uint16_t *Buffer;
} LsaUnicodeString;

static const char *known_rights[] = {
    "SeAssignPrimaryTokenPrivilege", "SeAuditPrivilege", "SeBackupPrivilege", "SeBatchLogonRight",
    "SeChangeNotifyPrivilege", "SeCreateGlobalPrivilege", "SeCreatePagefilePrivilege",
    "SeCreatePermanentPrivilege", "SeCreateSymbolicLinkPrivilege", "SeCreateTokenPrivilege",
    "SeDebugPrivilege", "SeDelegateSessionUserImpersonatePrivilege", "SeDenyBatchLogonRight",
    "SeDenyInteractiveLogonRight", "SeDenyNetworkLogonRight", "SeDenyRemoteInteractiveLogonRight",
    "SeDenyServiceLogonRight", "SeEnableDelegationPrivilege", "SeImpersonatePrivilege",
    "SeIncreaseBasePriorityPrivilege", "SeIncreaseQuotaPrivilege", "SeIncreaseWorkingSetPrivilege",
    "SeInteractiveLogonRight", "SeLoadDriverPrivilege", "SeLockMemoryPrivilege",
    "SeMachineAccountPrivilege", "SeManageVolumePrivilege", "SeNetworkLogonRight",
    "SeProfileSingleProcessPrivilege", "SeRelabelPrivilege", "SeRemoteInteractiveLogonRight",
    "SeRemoteShutdownPrivilege", "SeRestorePrivilege", "SeSecurityPrivilege", "SeServiceLogonRight",
    "SeShutdownPrivilege", "SeSyncAgentPrivilege", "SeSystemEnvironmentPrivilege",
    "SeSystemProfilePrivilege", "SeSystemtimePrivilege", "SeTakeOwnershipPrivilege", "SeTcbPrivilege",
    "SeTimeZonePrivilege", "SeTrustedCredManAccessPrivilege", "SeUndockPrivilege",
    "SeUnsolicitedInputPrivilege",
};

/* S-1-5-21-a-b-c-uid, with a, b and c hashed from the domain name. */
static void build_sid(unsigned char *sid, const char *domain, uint32_t uid)
{
    uint32_t sub[5] = {21, 2166136261u, 0, 0, uid};
    for (const char *c = domain; *c; c++)
        sub[1] = (sub[1] ^ (unsigned char)*c) * 16777619u;
    sub[2] = sub[1] * 16777619u;
    sub[3] = sub[2] * 16777619u;
    memset(sid, 0, SID_SIZE);
    sid[0] = 1;
    sid[1] = 5;
    sid[7] = 5;
    memcpy(sid + 8, sub, sizeof sub);
}

int LookupAccountName(const char *system_name, const char *account_name, void *sid, int *sid_length,
                      char *domain_name, int *domain_name_length, int *use)
{
    char domain[256] = "";
    const char *name = strchr(account_name, '\\');
    if (name) {
        snprintf(domain, sizeof domain, "%.*s", (int)(name - account_name), account_name);
        name++;
    } else {
        gethostname(domain, sizeof domain - 1);
        name = account_name;
    }

    struct passwd *account = getpwnam(name);
    if (!account) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }

    int needed = (int)strlen(domain) + 1;
    if (!sid || *sid_length < SID_SIZE || !domain_name || *domain_name_length < needed) {
        *sid_length = SID_SIZE;
        *domain_name_length = needed;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }

    build_sid(sid, domain, account->pw_uid);
    memcpy(domain_name, domain, needed);
    *sid_length = SID_SIZE;
    *domain_name_length = needed - 1;
    *use = 1;
    return 1;
}

int IsValidSid(const unsigned char *sid)
{
    return sid && sid[0] == 1 && sid[1] <= 15;
}

uint32_t LsaOpenPolicy(LsaUnicodeString *system_name, void *object_attributes, int desired_access, void **policy_handle)
{
    if (geteuid() != 0)
        return STATUS_ACCESS_DENIED;
    *policy_handle = malloc(1);
    return 0;
}

uint32_t LsaAddAccountRights(void *policy_handle, const unsigned char *sid, LsaUnicodeString *rights, uint32_t count)
{
    const char *granted[64];
    if (count > 64)
        return STATUS_INVALID_PARAMETER;
    for (uint32_t i = 0; i < count; i++) {
        char name[128] = "";
        for (int c = 0; c < rights[i].Length / 2 && c < (int)sizeof name - 1; c++)
            name[c] = (char)rights[i].Buffer[c];
        granted[i] = NULL;
        for (size_t k = 0; k < sizeof known_rights / sizeof *known_rights; k++)
            if (strcasecmp(name, known_rights[k]) == 0)
                granted[i] = known_rights[k];
        if (!granted[i])
            return STATUS_NO_SUCH_PRIVILEGE;
    }

    const char *path = getenv("LSA_POLICY_FILE");
    FILE *policy = path ? fopen(path, "a+") : NULL;
    if (!policy)
        return STATUS_OBJECT_NAME_NOT_FOUND;

    char sid_text[96];
    uint32_t sub[5];
    memcpy(sub, sid + 8, sizeof sub);
    snprintf(sid_text, sizeof sid_text, "S-1-5-%u-%u-%u-%u-%u", sub[0], sub[1], sub[2], sub[3], sub[4]);
    for (uint32_t i = 0; i < count; i++) {
        char wanted[256], line[256];
        snprintf(wanted, sizeof wanted, "%s %s\n", sid_text, granted[i]);
        int found = 0;
        rewind(policy);
        while (!found && fgets(line, sizeof line, policy))
            found = strcmp(line, wanted) == 0;
        if (!found)
            fputs(wanted, policy);
    }
    fclose(policy);
    return 0;
}

int64_t LsaClose(void *handle)
{
    free(handle);
    return 0;
}

void FreeSid(void *sid)
{
    free(sid);
}

uint32_t LsaNtStatusToWinError(uint32_t status)
{
    switch (status) {
    case 0:
        return 0;
    case STATUS_ACCESS_DENIED:
        return 5;
    case STATUS_NO_SUCH_PRIVILEGE:
        return 1313;
    default:
        return 317;
    }
}

int GetLastError(void)
{
    return errno;
}
