/* Stand-in for user32.dll: windows are plain records of their parent and placement; nothing is
   drawn. The layout matches HWND__ in stubs/Graphics.cs. */
#include <stdint.h>
#include <stdlib.h>

typedef struct HWND__ { struct HWND__ *parent; int x, y, width, height; } HWND__;

HWND__ *CreateWindowExW(uint32_t exStyle, const uint16_t *className, const uint16_t *windowName, uint32_t style,
                        int x, int y, int width, int height, HWND__ *parent, void *menu, void *instance, void *param)
{
    HWND__ *w = malloc(sizeof *w);
    if (!w) return NULL;
    w->parent = parent; w->x = x; w->y = y; w->width = width; w->height = height;
    return w;
}

int MoveWindow(HWND__ *w, int x, int y, int width, int height, int repaint)
{
    if (!w) return 0;
    w->x = x; w->y = y; w->width = width; w->height = height;
    return 1;
}

int DestroyWindow(HWND__ *w)
{
    if (!w) return 0;
    free(w);
    return 1;
}
