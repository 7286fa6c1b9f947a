/*
 * Stand-in for Windows' shell32.dll under Mono: only SHGetFileInfo, as SystemBrowser.DiskExplorer calls it.
 * The Windows shell is not here, so every path gets a blank icon of the size the flags ask for. Under Mono's
 * System.Drawing an HICON is a libgdiplus bitmap, so the icon is made with GDI+. App.config maps shell32.dll
 * to this library.
 */
#include <stdint.h>
#include <stddef.h>

#define SHGFI_ICON 0x100
#define SHGFI_SMALLICON 0x1
#define PixelFormat32bppARGB 0x26200A

/* The part of SHFILEINFO that is written: the icon handle comes first. */
typedef struct
{
    void *iconHandle;
} SHFILEINFO;

typedef struct
{
    uint32_t GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread;
    int SuppressExternalCodecs;
} GdiplusStartupInput;

int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, uint8_t *scan0, void **bitmap);

static uintptr_t gdiplusToken;

/* Fills fileInfo->iconHandle with a blank icon: 16x16 with SHGFI_SMALLICON, else 32x32. */
uintptr_t SHGetFileInfo(const char *path, uint32_t fileAttributes, SHFILEINFO *fileInfo, uint32_t fileInfoSize, uint32_t flags)
{
    int size = (flags & SHGFI_SMALLICON) ? 16 : 32;

    if (fileInfo == NULL || !(flags & SHGFI_ICON))
        return 0;

    if (gdiplusToken == 0)
    {
        GdiplusStartupInput input = { 1, NULL, 0, 0 };
        if (GdiplusStartup(&gdiplusToken, &input, NULL) != 0)
            return 0;
    }

    fileInfo->iconHandle = NULL;
    if (GdipCreateBitmapFromScan0(size, size, 0, PixelFormat32bppARGB, NULL, &fileInfo->iconHandle) != 0)
        return 0;

    return 1;
}
