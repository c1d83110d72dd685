/* Stand-in for macOS QuartzCore's CGWindowListCopyWindowInfo: lists the windows the stand-in programs have open
 * (one file per window in /tmp/macOS-windows, named by the owning process id and holding the window title) as the
 * JSON text [{"kCGWindowName": title, "kCGWindowOwnerPID": pid}, ...] that the Foundation stand-in reads. */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *CGWindowListCopyWindowInfo(unsigned int option, unsigned int relativeToWindow)
{
    size_t size = 2, used = 1;
    char *list = malloc(size);
    strcpy(list, "[");
    DIR *windows = opendir("/tmp/macOS-windows");
    struct dirent *entry;
    while (windows && (entry = readdir(windows)))
    {
        int pid = atoi(entry->d_name);
        char path[300], title[256] = "", item[600];
        if (pid <= 0 || kill(pid, 0) != 0)
            continue;
        snprintf(path, sizeof path, "/tmp/macOS-windows/%s", entry->d_name);
        FILE *file = fopen(path, "r");
        if (!file)
            continue;
        if (fgets(title, sizeof title, file))
            title[strcspn(title, "\r\n")] = 0;
        fclose(file);
        for (char *c = title; *c; c++)
            if (*c == '"' || *c == '\\')
                *c = '\'';
        int length = snprintf(item, sizeof item, "%s{\"kCGWindowName\":\"%s\",\"kCGWindowOwnerPID\":%d}", used > 1 ? "," : "", title, pid);
        list = realloc(list, size += length);
        strcpy(list + used, item);
        used += length;
    }
    if (windows)
        closedir(windows);
    list = realloc(list, size + 1);
    strcpy(list + used, "]");
    return list;
}
