/*
 * Stand-in for Windows' user32.dll under Mono: only DestroyIcon, as SystemBrowser.DiskExplorer calls it for the
 * icons of the shell32 stand-in. Under Mono's System.Drawing an HICON is a libgdiplus bitmap, so destroying the
 * icon disposes that bitmap. App.config maps user32.dll to this library.
 */
#include <stddef.h>

int GdipDisposeImage(void *image);

/* Releases the icon; nonzero on success. */
int DestroyIcon(void *iconHandle)
{
    if (iconHandle == NULL)
        return 0;

    return GdipDisposeImage(iconHandle) == 0;
}
