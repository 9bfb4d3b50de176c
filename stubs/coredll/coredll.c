/* Stand-in for coredll.dll, the Windows CE system library, on this machine (built as libcoredll.so beside
 * the device programs; Mono finds it for DllImport("coredll.dll") and DllImport("coredll")). Only the calls
 * the device code makes: ShellExecuteEx (a program is started with mono, anything else, such as a page
 * address, is handed to the device's browser: the program DEVICE_BROWSER names, default xdg-open),
 * SHCreateShortcut (a CE shortcut file: "<length>#<target>"), LocalAlloc/LocalFree, GetDiskFreeSpaceEx.
 * Device paths may use backslashes; they are read with '/'. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/statvfs.h>
#include <sys/types.h>
#include <sys/wait.h>

typedef struct {
	uint32_t cbSize, fMask;
	void *hwnd, *lpVerb;
	uint16_t *lpFile, *lpParameters, *lpDirectory;
	int32_t nShow;
	void *hInstApp, *lpIDList, *lpClass, *hkeyClass;
	uint32_t dwHotKey;
	void *hIcon, *hProcess;
} SHELLEXECUTEINFO;

static char *from_utf16(const uint16_t *w)
{
	size_t n = 0, i, o = 0;
	char *s;
	if (!w)
		return NULL;
	while (w[n])
		n++;
	s = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		uint16_t c = w[i];
		if (c < 0x80) s[o++] = (char)c;
		else if (c < 0x800) { s[o++] = 0xC0 | (c >> 6); s[o++] = 0x80 | (c & 0x3F); }
		else { s[o++] = 0xE0 | (c >> 12); s[o++] = 0x80 | ((c >> 6) & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
	}
	s[o] = 0;
	return s;
}

static char *unix_path(const char *p)
{
	char *s = strdup(p), *c;
	for (c = s; *c; c++)
		if (*c == '\\')
			*c = '/';
	return s;
}

void *LocalAlloc(int flags, int size)
{
	return (flags & 0x40) ? calloc(1, size) : malloc(size);
}

void LocalFree(void *p)
{
	free(p);
}

int ShellExecuteEx(SHELLEXECUTEINFO *ex)
{
	char *file = from_utf16(ex->lpFile), *params = from_utf16(ex->lpParameters);
	size_t len;
	pid_t pid;
	if (!file)
		return 0;
	len = strlen(file);
	pid = fork();
	if (pid == 0) {
		/* the started program outlives the caller, as on the device */
		if (fork() != 0)
			_exit(0);
		setsid();
		if (len > 4 && strcasecmp(file + len - 4, ".exe") == 0) {
			char *exe = unix_path(file);
			if (params)
				execlp("mono", "mono", exe, params, (char *)NULL);
			else
				execlp("mono", "mono", exe, (char *)NULL);
		} else {
			const char *browser = getenv("DEVICE_BROWSER");
			execlp(browser && *browser ? browser : "xdg-open", browser && *browser ? browser : "xdg-open", file, (char *)NULL);
		}
		_exit(127);
	}
	free(file);
	free(params);
	if (pid < 0)
		return 0;
	waitpid(pid, NULL, 0);
	return 1;
}

int SHCreateShortcut(const char *shortcut, const char *target)
{
	char *path = unix_path(shortcut);
	FILE *f = fopen(path, "w");
	free(path);
	if (!f)
		return 0;
	fprintf(f, "%d#%s", (int)strlen(target), target);
	return fclose(f) == 0;
}

int GetDiskFreeSpaceEx(const char *dir, int64_t *freeBytesAvailable, int64_t *totalBytes, int64_t *totalFreeBytes)
{
	struct statvfs st;
	char *path = unix_path(dir);
	int ok = statvfs(path, &st) == 0;
	free(path);
	if (!ok)
		return 0;
	*freeBytesAvailable = (int64_t)st.f_bavail * st.f_frsize;
	*totalBytes = (int64_t)st.f_blocks * st.f_frsize;
	*totalFreeBytes = (int64_t)st.f_bfree * st.f_frsize;
	return 1;
}
