/* Stand-in for advapi32.dll on the stand-in Windows machine: LookupAccountName and
   ConvertSidToStringSid, as Utils.GetUserOrGroupSidAsString calls them through Mono (strings are
   UTF-8). "DOMAIN\name" or "name" resolves against the users and groups of the joined domain,
   read from the Mono registry files of HKLM\SAM\Domain under $MONO_REGISTRY_PATH. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

enum { SidTypeUser = 1, SidTypeGroup = 2 };

/* Reads the string value `name` of HKLM\SAM\Domain\<subkey> into out; 0 when there is none. */
static int read_value(const char *subkey, const char *name, char *out, size_t size)
{
    char key[1024], path[4096], pattern[128], text[16384];
    const char *root = getenv("MONO_REGISTRY_PATH");
    if (!root)
        return 0;
    /* Mono keeps a key as a folder with a lower-case name */
    snprintf(key, sizeof key, "sam/domain%s", subkey);
    for (char *c = key; *c; c++)
        *c = (char)tolower((unsigned char)*c);
    snprintf(path, sizeof path, "%s/LocalMachine/%s/values.xml", root, key);
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    size_t length = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[length] = 0;
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    char *start = strstr(text, pattern);
    start = start ? strchr(start, '>') : NULL;
    char *end = start ? strchr(start, '<') : NULL;
    if (!end || (size_t)(end - start) > size)
        return 0;
    memcpy(out, start + 1, end - start - 1);
    out[end - start - 1] = 0;
    return 1;
}

/* Writes the binary form of the SID "S-R-A-S1-S2-..." into sid; returns its size, 0 if invalid. */
static int parse_sid(const char *text, unsigned char *sid)
{
    unsigned long long authority;
    int used, count = 0;
    unsigned int revision;
    if (sscanf(text, "S-%u-%llu%n", &revision, &authority, &used) != 2)
        return 0;
    sid[0] = (unsigned char)revision;
    for (int i = 0; i < 6; i++)
        sid[2 + i] = (unsigned char)(authority >> (8 * (5 - i)));
    for (text += used; *text == '-' && count < 15; count++) {
        char *end;
        unsigned long sub = strtoul(text + 1, &end, 10);
        for (int i = 0; i < 4; i++)
            sid[8 + 4 * count + i] = (unsigned char)(sub >> (8 * i));
        text = end;
    }
    sid[1] = (unsigned char)count;
    return *text ? 0 : 8 + 4 * count;
}

int LookupAccountName(const char *systemName, const char *accountName, unsigned char *sid,
                      unsigned int *cbSid, char *referencedDomainName,
                      unsigned int *cchReferencedDomainName, int *use)
{
    char domain[256], subkey[512], text[256];
    unsigned char binary[68];
    const char *name = accountName ? strchr(accountName, '\\') : NULL;
    if (!accountName || !read_value("", "Name", domain, sizeof domain))
        return 0;
    if (name && (strlen(domain) != (size_t)(name - accountName) ||
                 strncasecmp(domain, accountName, name - accountName) != 0))
        return 0;
    name = name ? name + 1 : accountName;
    *use = SidTypeUser;
    snprintf(subkey, sizeof subkey, "/users/%s", name);
    if (!read_value(subkey, "Sid", text, sizeof text)) {
        *use = SidTypeGroup;
        snprintf(subkey, sizeof subkey, "/groups/%s", name);
        if (!read_value(subkey, "Sid", text, sizeof text))
            return 0;
    }
    int size = parse_sid(text, binary);
    if (!size)
        return 0;
    if (*cbSid < (unsigned int)size || *cchReferencedDomainName <= strlen(domain)) {
        /* the sizes that a second call needs */
        *cbSid = size;
        *cchReferencedDomainName = strlen(domain) + 1;
        return 0;
    }
    memcpy(sid, binary, size);
    *cbSid = size;
    strcpy(referencedDomainName, domain);
    *cchReferencedDomainName = strlen(domain);
    return 1;
}

int ConvertSidToStringSid(const unsigned char *sid, char **stringSid)
{
    char text[256];
    unsigned long long authority = 0;
    for (int i = 0; i < 6; i++)
        authority = (authority << 8) | sid[2 + i];
    int length = snprintf(text, sizeof text, "S-%u-%llu", sid[0], authority);
    for (int i = 0; i < sid[1]; i++) {
        const unsigned char *sub = sid + 8 + 4 * i;
        length += snprintf(text + length, sizeof text - length, "-%u",
                           sub[0] | sub[1] << 8 | sub[2] << 16 | (unsigned int)sub[3] << 24);
    }
    *stringSid = strdup(text);
    return *stringSid != NULL;
}
