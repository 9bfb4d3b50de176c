/* Stands in for Windows' gdi32.dll region calls under Mono on Linux (built as libgdi32.so; a program
   maps its DllImport("GDI32.DLL") onto it with a dllmap in its .exe.config). CreateRoundRectRgn makes
   a rounded-rectangle region and returns its handle (1, 2, ...), or 0 when no more can be made, as
   gdi32 does on failure; the region is handed to user32's SetWindowRgn (stubs/user32). */
#define MAX_REGIONS 1024

struct region { int left, top, right, bottom, ellipse_width, ellipse_height; };

static struct region regions[MAX_REGIONS];
static int region_count;

int CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h)
{
    int n = __sync_add_and_fetch(&region_count, 1);
    if (n > MAX_REGIONS)
        return 0;
    regions[n - 1].left = x1 < x2 ? x1 : x2;
    regions[n - 1].right = x1 < x2 ? x2 : x1;
    regions[n - 1].top = y1 < y2 ? y1 : y2;
    regions[n - 1].bottom = y1 < y2 ? y2 : y1;
    regions[n - 1].ellipse_width = w;
    regions[n - 1].ellipse_height = h;
    return n;
}
