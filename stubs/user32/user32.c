/* Stands in for Windows' user32.dll MessageBox under Mono on Linux (built as libuser32.so, which Mono
   finds for DllImport("user32.dll")). There is no Windows window system here: the host program that
   owns the window (the example browser, a test) shows the box through the handler it registers with
   User32.MessageBoxes.SetHandler. With no handler the box cannot be shown, and like MessageBox on
   failure it returns 0. */
typedef int (*message_box_handler)(int hWnd, const char *text, const char *caption, int type);

static message_box_handler handler;

void SetMessageBoxHandler(message_box_handler h)
{
    handler = h;
}

int MessageBox(int hWnd, const char *text, const char *caption, int type)
{
    return handler ? handler(hWnd, text, caption, type) : 0;
}
