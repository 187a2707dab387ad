/*
 * A stand-in for Windows' WinINet (wininet.dll), which Mono on Linux does not have. ObbeVan.csproj
 * builds it with gcc into out/libwininet.so. It holds only what WindowsProxy calls: the default
 * connection's proxy flags and auto-config (PAC) URL, read and written through
 * InternetQueryOptionW / InternetSetOptionW with INTERNET_OPTION_PER_CONNECTION_OPTION, and
 * kernel32's GlobalFree for the string it hands out (App.config, beside this file, maps that
 * entry here for ObbeVan.exe).
 * The two values live in a small file under the user's config folder, so a later process sees
 * what an earlier one set, as it sees Windows' own setting: the flags as four bytes, then the URL
 * in UTF-16, as the caller passes it.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INTERNET_OPTION_REFRESH 37
#define INTERNET_OPTION_SETTINGS_CHANGED 39
#define INTERNET_OPTION_PER_CONNECTION_OPTION 75
#define INTERNET_PER_CONN_FLAGS 1
#define INTERNET_PER_CONN_AUTOCONFIG_URL 4
#define PROXY_TYPE_DIRECT 1
#define MAX_URL 4096

typedef struct {
    uint32_t option;
    union { uint32_t number; uint16_t *text; uint64_t time; } value;
} PerConnOption;

typedef struct {
    uint32_t size;
    uint16_t *connection;
    uint32_t count;
    uint32_t error;
    PerConnOption *options;
} PerConnOptionList;

typedef struct {
    uint32_t flags;
    uint16_t url[MAX_URL + 1];
} Setting;

static FILE *open_setting(const char *mode)
{
    char path[4096];
    const char *config = getenv("XDG_CONFIG_HOME");
    if (config && *config)
        snprintf(path, sizeof path, "%s/wininet-connection", config);
    else
        snprintf(path, sizeof path, "%s/.config/wininet-connection", getenv("HOME") ? getenv("HOME") : ".");
    return fopen(path, mode);
}

/* A machine that never set anything connects directly, as Windows does. */
static void load(Setting *setting)
{
    memset(setting, 0, sizeof *setting);
    setting->flags = PROXY_TYPE_DIRECT;
    FILE *file = open_setting("rb");
    if (!file) return;
    if (fread(&setting->flags, sizeof setting->flags, 1, file) == 1)
        fread(setting->url, sizeof(uint16_t), MAX_URL, file);
    fclose(file);
}

static size_t length_of(const uint16_t *text)
{
    size_t n = 0;
    while (text && text[n] && n < MAX_URL) n++;
    return n;
}

static int save(const Setting *setting)
{
    FILE *file = open_setting("wb");
    if (!file) return 0;
    fwrite(&setting->flags, sizeof setting->flags, 1, file);
    fwrite(setting->url, sizeof(uint16_t), length_of(setting->url), file);
    return fclose(file) == 0;
}

static int fail(PerConnOptionList *list, uint32_t index)
{
    if (list) list->error = index;
    errno = EINVAL;
    return 0;
}

int InternetQueryOptionW(void *internet, uint32_t option, void *buffer, uint32_t *length)
{
    (void)internet;
    PerConnOptionList *list = buffer;
    if (option != INTERNET_OPTION_PER_CONNECTION_OPTION || !list || !length || *length < sizeof *list)
        return fail(NULL, 0);
    Setting setting;
    load(&setting);
    for (uint32_t i = 0; i < list->count; i++) {
        PerConnOption *entry = &list->options[i];
        size_t size = (length_of(setting.url) + 1) * sizeof(uint16_t);
        if (entry->option == INTERNET_PER_CONN_FLAGS)
            entry->value.number = setting.flags;
        else if (entry->option != INTERNET_PER_CONN_AUTOCONFIG_URL)
            return fail(list, i);
        /* No string for an empty URL, as WinINet does; a given one is the caller's to free. */
        else if (!setting.url[0])
            entry->value.text = NULL;
        else if ((entry->value.text = malloc(size)))
            memcpy(entry->value.text, setting.url, size);
        else
            return fail(list, i);
    }
    return 1;
}

int InternetSetOptionW(void *internet, uint32_t option, void *buffer, uint32_t length)
{
    (void)internet;
    if (option == INTERNET_OPTION_REFRESH || option == INTERNET_OPTION_SETTINGS_CHANGED)
        return 1;
    PerConnOptionList *list = buffer;
    if (option != INTERNET_OPTION_PER_CONNECTION_OPTION || !list || length < sizeof *list)
        return fail(NULL, 0);
    Setting setting;
    load(&setting);
    for (uint32_t i = 0; i < list->count; i++) {
        PerConnOption *entry = &list->options[i];
        if (entry->option == INTERNET_PER_CONN_FLAGS)
            setting.flags = entry->value.number;
        else if (entry->option != INTERNET_PER_CONN_AUTOCONFIG_URL)
            return fail(list, i);
        else {
            memset(setting.url, 0, sizeof setting.url);
            if (entry->value.text)
                memcpy(setting.url, entry->value.text, length_of(entry->value.text) * sizeof(uint16_t));
        }
    }
    return save(&setting) ? 1 : fail(list, 0);
}

/* kernel32's GlobalFree: NULL on success. Only the string above comes here. */
void *GlobalFree(void *memory)
{
    free(memory);
    return NULL;
}
