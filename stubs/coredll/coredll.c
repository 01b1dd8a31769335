/*
 * Stand-in for coredll, the Windows CE core library of the device (see README).
 * Built to libcoredll.so beside each assembly that calls coredll.dll; only the
 * functions the program calls are here.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define S_OK 0
#define E_INVALIDARG ((int32_t)0x80070057)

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
