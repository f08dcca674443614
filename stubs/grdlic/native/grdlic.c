/*
 * Stand-in for the licensing SDK's native library grdlic.dll: the five functions the program
 * calls through DllImport. The local licence store is the folder named by GRDLIC_STORE, one JSON
 * file a licence (see GrdlicApi.cs). The licence server behind the calls that grant, renew or move
 * a licence always refuses. Status numbers are those of Status.cs.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define GRD_STATUS_OK 0
#define GRD_STATUS_INVALID_PARAMETER_VALUE 3
#define GRD_STATUS_INVALID_OPERATION 4
#define GRD_STATUS_INTERNAL_ERROR 5
#define GRD_STATUS_LICENSE_NOT_FOUND 10
#define GRD_STATUS_INVALID_SERIAL_NUMBER_FORMAT 11
#define GRD_STATUS_LICENSE_IS_BANNED 26
#define REHOST_IS_NOT_ALLOWED 30
#define GRD_STATUS_LICENSE_SERVER_REFUSED 40

#define GRD_LANG_EN 0
#define GRD_LANG_DE 2

static const struct {
    int status;
    const char *en;
    const char *de;
} messages[] = {
    { GRD_STATUS_INVALID_PARAMETER_VALUE, "Invalid parameter value.", "Ung\xc3\xbcltiger Parameterwert." },
    { GRD_STATUS_INVALID_OPERATION, "Invalid operation.", "Ung\xc3\xbcltige Operation." },
    { GRD_STATUS_INTERNAL_ERROR, "Internal error.", "Interner Fehler." },
    { GRD_STATUS_LICENSE_NOT_FOUND, "License not found.", "Lizenz nicht gefunden." },
    { GRD_STATUS_INVALID_SERIAL_NUMBER_FORMAT, "Invalid serial number format.", "Ung\xc3\xbcltiges Format der Seriennummer." },
    { GRD_STATUS_LICENSE_IS_BANNED, "The license is banned.", "Die Lizenz ist gesperrt." },
    { REHOST_IS_NOT_ALLOWED, "Rehost is not allowed for this license.", "Die \xc3\x9c" "bertragung ist f\xc3\xbcr diese Lizenz nicht erlaubt." },
    { GRD_STATUS_LICENSE_SERVER_REFUSED, "The license server refused the request.", "Der Lizenzserver hat die Anfrage abgelehnt." },
};

int GrdGetErrorMessage(int errorCode, int lang, char *msgBuf, unsigned int msgBufSize)
{
    size_t i;
    if (msgBuf == NULL || msgBufSize == 0 || (lang != GRD_LANG_EN && lang != GRD_LANG_DE))
        return GRD_STATUS_INVALID_PARAMETER_VALUE;
    for (i = 0; i < sizeof(messages) / sizeof(messages[0]); i++) {
        if (messages[i].status == errorCode) {
            const char *text = lang == GRD_LANG_DE ? messages[i].de : messages[i].en;
            if (strlen(text) >= msgBufSize)
                return GRD_STATUS_INVALID_PARAMETER_VALUE;
            strcpy(msgBuf, text);
            return GRD_STATUS_OK;
        }
    }
    return GRD_STATUS_INVALID_PARAMETER_VALUE;
}

/* Five groups of six letters or digits joined by '-'. */
int GrdLicenseCheckSerialNumberFormat(const char *serialNumber)
{
    int i;
    if (serialNumber == NULL || strlen(serialNumber) != 34)
        return GRD_STATUS_INVALID_SERIAL_NUMBER_FORMAT;
    for (i = 0; i < 34; i++) {
        int separator = i % 7 == 6;
        if (separator ? serialNumber[i] != '-' : !isalnum((unsigned char)serialNumber[i]))
            return GRD_STATUS_INVALID_SERIAL_NUMBER_FORMAT;
    }
    return GRD_STATUS_OK;
}

int GrdLicenseCheckIsNotBanned(unsigned int licenseId, const char *host, unsigned int port)
{
    (void)licenseId; (void)host; (void)port;
    return GRD_STATUS_LICENSE_SERVER_REFUSED;
}

int GrdLicenseInstallRemotely(const char *visibilityJson, const unsigned char *response, unsigned int responseSize)
{
    (void)visibilityJson; (void)response; (void)responseSize;
    return GRD_STATUS_LICENSE_SERVER_REFUSED;
}

/* Does the JSON text hold "key": id anywhere (ids compared as 32-bit values)? */
static int has_id(const char *text, const char *key, unsigned int id)
{
    const char *p = text;
    size_t keyLength = strlen(key);
    while ((p = strstr(p, key)) != NULL) {
        char *end;
        long long value;
        p += keyLength;
        while (isspace((unsigned char)*p)) p++;
        if (*p != ':') continue;
        p++;
        value = strtoll(p, &end, 10);
        if (end != p && (unsigned int)value == id)
            return 1;
    }
    return 0;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long size;
    if (f == NULL) return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc((size_t)size + 1);
    if (text != NULL) {
        size_t got = fread(text, 1, (size_t)size, f);
        text[got] = '\0';
    }
    fclose(f);
    return text;
}

/* Deletes the stored licence whose licenseId or dongleId is the given id. */
int GrdLicenseRemove(unsigned int licenseId)
{
    const char *store = getenv("GRDLIC_STORE");
    DIR *dir;
    struct dirent *entry;
    int status = GRD_STATUS_LICENSE_NOT_FOUND;
    if (store == NULL || *store == '\0' || (dir = opendir(store)) == NULL)
        return GRD_STATUS_LICENSE_NOT_FOUND;
    while (status != GRD_STATUS_OK && (entry = readdir(dir)) != NULL) {
        size_t nameLength = strlen(entry->d_name);
        char path[4096];
        char *text;
        if (nameLength < 5 || strcmp(entry->d_name + nameLength - 5, ".json") != 0)
            continue;
        snprintf(path, sizeof(path), "%s/%s", store, entry->d_name);
        text = read_file(path);
        if (text == NULL)
            continue;
        if (has_id(text, "\"licenseId\"", licenseId) || has_id(text, "\"dongleId\"", licenseId))
            status = remove(path) == 0 ? GRD_STATUS_OK : GRD_STATUS_INTERNAL_ERROR;
        free(text);
    }
    closedir(dir);
    return status;
}
