/* Stands in for Windows' Shell32.dll SHGetSpecialFolderPath under Mono on Linux (built as libshell32.so;
   the program's config maps "Shell32.dll" onto it). There are no Windows shell folders here: the host
   program registers, through Shell32.SpecialFolders.SetHandler, where the folder of a CSIDL lies (the
   installer answers from its configured folders). With no handler, or no folder for the CSIDL, the
   call fails and returns 0, as SHGetSpecialFolderPath does. */
#include <string.h>
#include <sys/stat.h>

#define MAX_PATH 260

typedef int (*folder_path_handler)(int nFolder, char *path, int size);

static folder_path_handler handler;

void SetSpecialFolderHandler(folder_path_handler h)
{
    handler = h;
}

int SHGetSpecialFolderPath(void *hwndOwner, char *lpszPath, int nFolder, int fCreate)
{
    struct stat st;
    if (!handler || !handler(nFolder, lpszPath, MAX_PATH) || lpszPath[0] == '\0')
        return 0;
    /* fCreate: the folder is made when it is not there. */
    if (fCreate && stat(lpszPath, &st) != 0 && mkdir(lpszPath, 0755) != 0)
        return 0;
    return 1;
}
