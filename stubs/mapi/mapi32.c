/*
 * Stand-in for mapi32.dll's Simple MAPI MAPISendMail, which Valroria's feedback form calls to open
 * a pre-filled message in the user's mail app. Here the message becomes a mailto: link (to,
 * subject, body, and each attachment as attach=, as xdg-email writes it) handed on to xdg-open,
 * which opens the user's mail app. xdg-open's failure answers MAPI_E_FAILURE, so the caller falls
 * back as it does without a mail client.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { uint32_t reserved, recipClass; char *name, *address; uint32_t eidSize; void *entryID; } MapiRecipDesc;
typedef struct { uint32_t reserved, flags; int32_t position; char *path, *name; void *type; } MapiFileDesc;
typedef struct
{
    uint32_t reserved; char *subject, *noteText, *messageType, *dateReceived, *conversationID;
    uint32_t flags; MapiRecipDesc *originator; uint32_t recipCount; MapiRecipDesc *recips;
    uint32_t fileCount; MapiFileDesc *files;
} MapiMessage;

#define MAPI_E_FAILURE 2

/* Appends s to the link, percent-encoding all but unreserved characters. */
static void put(char **p, const char *s)
{
    for (; s && *s; s++)
    {
        unsigned char c = (unsigned char)*s;
        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || strchr("-_.~@", c)) *(*p)++ = c;
        else *p += sprintf(*p, "%%%02X", c);
    }
}

uint32_t MAPISendMail(void *session, uintptr_t ui, MapiMessage *m, uint32_t flags, uint32_t reserved)
{
    size_t n = 64 + 3 * ((m->subject ? strlen(m->subject) : 0) + (m->noteText ? strlen(m->noteText) : 0));
    for (uint32_t i = 0; i < m->recipCount; i++) n += 3 * strlen(m->recips[i].address ? m->recips[i].address : "") + 1;
    for (uint32_t i = 0; i < m->fileCount; i++) n += 3 * strlen(m->files[i].path ? m->files[i].path : "") + 8;
    char *url = malloc(n), *p = url;
    p += sprintf(p, "mailto:");
    for (uint32_t i = 0; i < m->recipCount; i++)
    {
        const char *a = m->recips[i].address ? m->recips[i].address : "";
        if (!strncmp(a, "SMTP:", 5)) a += 5;
        if (i) *p++ = ',';
        put(&p, a);
    }
    p += sprintf(p, "?subject="); put(&p, m->subject);
    p += sprintf(p, "&body="); put(&p, m->noteText);
    for (uint32_t i = 0; i < m->fileCount; i++) { p += sprintf(p, "&attach="); put(&p, m->files[i].path); }
    *p = 0;

    int status = -1;
    pid_t pid = fork();
    if (pid == 0) { execlp("xdg-open", "xdg-open", url, (char *)NULL); _exit(127); }
    if (pid > 0) waitpid(pid, &status, 0);
    free(url);
    return pid > 0 && WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : MAPI_E_FAILURE;
}
