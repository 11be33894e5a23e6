/*
  Stand-in for the Windows spooler (winspool.drv) on a machine without Windows.
  It exports the functions that src/RawPrinterHelper.cs imports and hands each
  document to CUPS as a raw job. Built by stubs/printers.sh into stubs/out/winspool.drv.
*/
#include <stdlib.h>
#include <string.h>
#include <cups/cups.h>

typedef struct {
    char *pDocName;
    char *pOutputFile;
    char *pDatatype;
} DOC_INFO_1;

typedef struct {
    char *name;
    int job;
} PRINTER;

int OpenPrinterA(const char *name, PRINTER **handle, void *defaults) {
    cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
    *handle = NULL;
    if (!dest) return 0;
    cupsFreeDests(1, dest);
    *handle = calloc(1, sizeof(PRINTER));
    (*handle)->name = strdup(name);
    return 1;
}

int StartDocPrinterA(PRINTER *printer, int level, DOC_INFO_1 *info) {
    const char *title = info->pDocName ? info->pDocName : "Document";
    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, title, 0, NULL);
    if (printer->job == 0) return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) return 0;
    return printer->job;
}

int StartPagePrinter(PRINTER *printer) {
    return 1;
}

int WritePrinter(PRINTER *printer, const char *buf, int count, int *written) {
    *written = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, buf, (size_t)count) != HTTP_STATUS_CONTINUE) return 0;
    *written = count;
    return 1;
}

int EndPagePrinter(PRINTER *printer) {
    return 1;
}

int EndDocPrinter(PRINTER *printer) {
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
}

int ClosePrinter(PRINTER *printer) {
    if (printer) {
        free(printer->name);
        free(printer);
    }
    return 1;
}
