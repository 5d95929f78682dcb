/*
 * Stand-in for the Windows spooler (winspool.Drv) under Mono: the calls LPrinter makes
 * (OpenPrinterA, StartDocPrinterA, StartPagePrinter, WritePrinter, EndPagePrinter, EndDocPrinter,
 * ClosePrinter) hand each document's RAW bytes to the CUPS queue of that printer name through
 * libcups. A name without a CUPS queue makes OpenPrinterA fail as on Windows.
 * Mapped by the dllmap in src/TCPServer/App.config; built with
 *   gcc -shared -fPIC -o libwinspool.so winspool.c -lcups
 */
#include <stdlib.h>
#include <string.h>
#include <cups/cups.h>

typedef struct {
    char *pDocName;
    char *pOutputFile;
    char *pDataType;
} DOCINFOA;

typedef struct {
    char *name;
    char *doc;
    unsigned char *data;
    size_t len, cap;
    int indoc;
} spool_t;

int OpenPrinterA(const char *name, void **handle, void *defaults)
{
    cups_dest_t *dest;
    spool_t *sp;

    *handle = NULL;
    if (name == NULL || *name == '\0')
        return 0;
    dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL);
    if (dest == NULL)
        return 0;
    cupsFreeDests(1, dest);
    sp = calloc(1, sizeof(spool_t));
    sp->name = strdup(name);
    *handle = sp;
    return 1;
}

int StartDocPrinterA(void *handle, int level, DOCINFOA *di)
{
    spool_t *sp = handle;

    if (sp == NULL || sp->indoc)
        return 0;
    free(sp->doc);
    sp->doc = strdup(di != NULL && di->pDocName != NULL ? di->pDocName : "");
    sp->len = 0;
    sp->indoc = 1;
    return 1;
}

int StartPagePrinter(void *handle)
{
    return handle != NULL && ((spool_t *)handle)->indoc;
}

int EndPagePrinter(void *handle)
{
    return handle != NULL && ((spool_t *)handle)->indoc;
}

int WritePrinter(void *handle, const void *bytes, int count, int *written)
{
    spool_t *sp = handle;

    *written = 0;
    if (sp == NULL || !sp->indoc || count < 0)
        return 0;
    if (sp->len + count > sp->cap) {
        size_t cap = (sp->len + count) * 2;
        unsigned char *p = realloc(sp->data, cap);
        if (p == NULL)
            return 0;
        sp->data = p;
        sp->cap = cap;
    }
    memcpy(sp->data + sp->len, bytes, count);
    sp->len += count;
    *written = count;
    return 1;
}

/* The document goes to CUPS as one raw job when it ends. */
int EndDocPrinter(void *handle)
{
    spool_t *sp = handle;
    int job, ok;

    if (sp == NULL || !sp->indoc)
        return 0;
    sp->indoc = 0;
    job = cupsCreateJob(CUPS_HTTP_DEFAULT, sp->name, sp->doc, 0, NULL);
    if (job == 0)
        return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, sp->name, job, sp->doc, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
        return 0;
    ok = sp->len == 0 || cupsWriteRequestData(CUPS_HTTP_DEFAULT, (const char *)sp->data, sp->len) == HTTP_STATUS_CONTINUE;
    if (cupsFinishDocument(CUPS_HTTP_DEFAULT, sp->name) != IPP_STATUS_OK)
        ok = 0;
    sp->len = 0;
    return ok;
}

int ClosePrinter(void *handle)
{
    spool_t *sp = handle;

    if (sp == NULL)
        return 0;
    free(sp->name);
    free(sp->doc);
    free(sp->data);
    free(sp);
    return 1;
}
