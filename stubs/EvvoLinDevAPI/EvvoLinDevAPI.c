/*
 * Stand-in for the USB key's native SDK (EvvoLinDevAPI.dll). There is no key on these machines:
 * the key is described by a small key=value file named by the environment variable
 * EVVOLIN_DEVICE (unset or no file: no key plugged in):
 *   name=<device name>  serial=<13 characters>  register=<flag, 11 = registered>
 *   mode=<1 = ecb, else xts>  login=<login status>  secret=<text>  locked=<0|1>
 * Encrypt/decrypt is a reversible, length-preserving transform keyed by the secret and the byte
 * offset from the buffer start. Reset changes the secret and Lock marks the key locked; both are
 * written back to the file. A locked key gives no serial and refuses to open.
 * Every call returns 0 on success.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FIELD 256

typedef struct {
    char name[FIELD], serial[FIELD], secret[FIELD];
    int reg, mode, login, locked;
} Key;

typedef struct {
    uint32_t seed;
} Handle;

static int load_key(Key *k)
{
    const char *path = getenv("EVVOLIN_DEVICE");
    FILE *f;
    char line[2 * FIELD];
    memset(k, 0, sizeof(*k));
    if (!path || !(f = fopen(path, "r")))
        return 0;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '='), *end;
        if (!eq)
            continue;
        *eq++ = 0;
        end = eq + strcspn(eq, "\r\n");
        *end = 0;
        if (!strcmp(line, "name")) snprintf(k->name, FIELD, "%s", eq);
        else if (!strcmp(line, "serial")) snprintf(k->serial, FIELD, "%s", eq);
        else if (!strcmp(line, "secret")) snprintf(k->secret, FIELD, "%s", eq);
        else if (!strcmp(line, "register")) k->reg = atoi(eq);
        else if (!strcmp(line, "mode")) k->mode = atoi(eq);
        else if (!strcmp(line, "login")) k->login = atoi(eq);
        else if (!strcmp(line, "locked")) k->locked = atoi(eq);
    }
    fclose(f);
    return 1;
}

static int save_key(const Key *k)
{
    FILE *f = fopen(getenv("EVVOLIN_DEVICE"), "w");
    if (!f)
        return 1;
    fprintf(f, "name=%s\nserial=%s\nregister=%d\nmode=%d\nlogin=%d\nsecret=%s\nlocked=%d\n",
            k->name, k->serial, k->reg, k->mode, k->login, k->secret, k->locked);
    fclose(f);
    return 0;
}

/* The key named devName, if it is plugged in. */
static int find_key(const char *devName, Key *k)
{
    return load_key(k) && devName && !strcmp(devName, k->name);
}

static uint32_t hash(const char *s)
{
    uint32_t h = 2166136261u;
    while (*s)
        h = (h ^ (uint8_t)*s++) * 16777619u;
    return h;
}

static uint8_t stream_byte(uint32_t seed, uint32_t offset)
{
    uint32_t x = seed ^ (offset * 2654435761u);
    x ^= x >> 15;
    x *= 0x2c1b3c6du;
    x ^= x >> 12;
    return (uint8_t)(x ^ (x >> 24));
}

/* Encrypt (type 1) and decrypt (type 2) are the same XOR with the key stream. */
static int transform(Handle *h, uint8_t type, uint32_t len, const uint8_t *in, uint32_t outLen, uint8_t *out)
{
    uint32_t i;
    if (!h || (type != 1 && type != 2) || outLen < len)
        return 2;
    for (i = 0; i < len; i++)
        out[i] = in[i] ^ stream_byte(h->seed, i);
    return 0;
}

int InitBridgeDev_MyAPI(void) { return 0; }

int UnInitBridgeDev_MyAPI(void) { return 0; }

int EnumOneBridge_MyAPI(char *aDevDesc, uint32_t aDevDescLen, uint8_t *devNum)
{
    Key k;
    *devNum = 0;
    if (!load_key(&k) || aDevDescLen == 0)
        return 1;
    snprintf(aDevDesc, aDevDescLen, "%s", k.name);
    *devNum = 1;
    return 0;
}

int GetLoginStatus_MyAPI(const char *aDevDesc, uint8_t *aStatus)
{
    Key k;
    if (!find_key(aDevDesc, &k))
        return 1;
    *aStatus = (uint8_t)k.login;
    return 0;
}

int OpenDev_MyAPI(const char *aDevDesc, void **aFd)
{
    Key k;
    Handle *h;
    if (!find_key(aDevDesc, &k) || k.locked)
        return 1;
    h = malloc(sizeof *h);
    h->seed = hash(k.secret);
    *aFd = h;
    return 0;
}

int CloseDev_MyAPI(void **aFd)
{
    free(*aFd);
    *aFd = NULL;
    return 0;
}

int EncryptData_MyAPI(void *aFd, uint8_t aType, uint32_t aInputDataLen, const uint8_t *inputData,
                      uint32_t aOutputDataLen, uint32_t *aOutputValidLen, uint8_t *outputData, uint64_t aLba)
{
    int ret = transform(aFd, aType, aInputDataLen, inputData, aOutputDataLen, outputData);
    (void)aLba;
    if (ret == 0)
        *aOutputValidLen = aInputDataLen;
    return ret;
}

int EncryptData32Byte_MyAPI(void *aFd, uint8_t aType, uint32_t aInputDataLen, const uint8_t *aInputData,
                            uint32_t aOutputDataLen, uint8_t *aOutputData)
{
    return transform(aFd, aType, aInputDataLen, aInputData, aOutputDataLen, aOutputData);
}

int GetSn_MyAPI(const char *aDevDesc, char *aSn, uint32_t aSnLen)
{
    Key k;
    if (!find_key(aDevDesc, &k) || k.locked)
        return 1;
    strncpy(aSn, k.serial, aSnLen);
    return 0;
}

int GetUserRegisterFlag_MyAPI(const char *aDevDesc, uint8_t *aFlag)
{
    Key k;
    if (!find_key(aDevDesc, &k))
        return 1;
    *aFlag = (uint8_t)k.reg;
    return 0;
}

int ResetDataKey_MyAPI(const char *aDevDesc)
{
    Key k;
    if (!find_key(aDevDesc, &k))
        return 1;
    snprintf(k.secret, FIELD, "%08x", hash(k.secret) * 31u + 17u);
    return save_key(&k);
}

int LockUsb_MyAPI(const char *aDevDesc)
{
    Key k;
    if (!find_key(aDevDesc, &k))
        return 1;
    k.locked = 1;
    return save_key(&k);
}

int GetEncryptMode_MyAPI(const char *aDevDesc, uint8_t *nflag)
{
    Key k;
    if (!find_key(aDevDesc, &k))
        return 1;
    *nflag = (uint8_t)k.mode;
    return 0;
}
