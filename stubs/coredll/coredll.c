/*
 * Stand-in for coredll, the Windows CE core library of the device (see README).
 * Built to libcoredll.so beside each assembly that calls coredll.dll; only the
 * functions the program calls are here.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/utsname.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)
#define SPI_GETOEMINFO 258

static uint64_t fnv1a(uint64_t h, const unsigned char *p, size_t n)
{
    while (n--) {
        h ^= *p++;
        h *= 1099511628211ULL;
    }
    return h;
}

/* A stable id for this machine and application: /etc/machine-id hashed with the salt. */
int32_t GetDeviceUniqueID(const unsigned char *salt, uint32_t saltSize, uint32_t version,
                          unsigned char *id, uint32_t *idSize)
{
    char machine[128] = "";
    FILE *f = fopen("/etc/machine-id", "r");
    uint64_t h = 14695981039346656037ULL;
    uint32_t i;

    if (salt == NULL || id == NULL || idSize == NULL || saltSize < 8)
        return E_INVALIDARG;
    if (f != NULL) {
        if (fgets(machine, sizeof machine, f) == NULL)
            machine[0] = '\0';
        fclose(f);
    }
    h = fnv1a(h, (const unsigned char *)machine, strlen(machine));
    h = fnv1a(h, salt, saltSize);
    h = fnv1a(h, (const unsigned char *)&version, sizeof version);
    for (i = 0; i < *idSize; i++) {
        unsigned char n = (unsigned char)i;
        h = fnv1a(h, &n, 1);
        id[i] = (unsigned char)(h >> 56);
    }
    return S_OK;
}

/* Nothing idles here: resetting the idle timer just succeeds. */
void SystemIdleTimerReset(void)
{
}

/* Power policy notices (PPN_UNATTENDEDMODE and the like) are accepted. */
int32_t PowerPolicyNotify(uint32_t message, uint32_t data)
{
    (void)message;
    (void)data;
    return 1;
}

/* There is no shell to minimize into: showing or hiding a window just succeeds. */
int32_t ShowWindow(void *hWnd, int32_t nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 1;
}

/* SPI_GETOEMINFO: this machine's own identity, uname's system and machine names, in UTF-16
   into a buffer of uiParam bytes. Other actions are not supported. */
int32_t SystemParametersInfo(uint32_t uiAction, uint32_t uiParam, void *pvParam, uint32_t fWinIni)
{
    struct utsname name;
    char info[2 * sizeof name.sysname];
    uint16_t *out = pvParam;
    size_t i, n;

    (void)fWinIni;
    if (uiAction != SPI_GETOEMINFO || out == NULL || uname(&name) != 0)
        return 0;
    snprintf(info, sizeof info, "%s %s", name.sysname, name.machine);
    n = strlen(info);
    if ((n + 1) * 2 > uiParam)
        return 0;
    for (i = 0; i <= n; i++)
        out[i] = (unsigned char)info[i];
    return 1;
}
