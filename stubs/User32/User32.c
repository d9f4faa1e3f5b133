/* Stand-in for CL's window, in place of User32.dll's FindWindow and PostMessage under Mono
 * (built as libUser32.so beside BriveNo.exe). A window of class C exists while the file
 * <temp folder>/C exists: CL's stand-in creates it, reads it and removes it. PostMessage appends
 * "msg wParam lParam" as one line to that file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_WINDOWS 64

static char windows[MAX_WINDOWS][256];  /* class names; a handle is an index + 1 */
static int window_count;

static void window_path(char *path, size_t size, const char *class_name)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(path, size, "%s/%s", (tmp && *tmp) ? tmp : "/tmp", class_name);
}

int FindWindow(const char *class_name, const char *window_name)
{
    char path[512];
    int i;

    if (class_name == NULL)
        return 0;
    window_path(path, sizeof path, class_name);
    if (access(path, F_OK) != 0)
        return 0;
    for (i = 0; i < window_count && strcmp(windows[i], class_name) != 0; i++)
        ;
    if (i == window_count) {
        if (window_count == MAX_WINDOWS)
            return 0;
        snprintf(windows[window_count++], sizeof windows[0], "%s", class_name);
    }
    return i + 1;
}

int PostMessage(int hwnd, int msg, int wparam, int lparam)
{
    char path[512];
    FILE *window;

    if (hwnd < 1 || hwnd > window_count)
        return 0;
    window_path(path, sizeof path, windows[hwnd - 1]);
    if (access(path, F_OK) != 0 || (window = fopen(path, "a")) == NULL)
        return 0;
    fprintf(window, "%d %d %d\n", msg, wparam, lparam);
    fclose(window);
    return 1;
}
