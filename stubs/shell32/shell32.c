/*
 * Stand-in for Windows' shell32.dll, so that PatchUtilities.GetSavedGamesPath runs on Linux under
 * Mono. It holds the one function the code calls, SHGetKnownFolderPath, and knows the one folder
 * asked for, Saved Games, which it answers as "$HOME/Saved Games".
 *
 * As the real one does, it hands back a UTF-16 string that the caller frees; Mono's
 * Marshal.FreeCoTaskMem frees with free(), so the string is allocated with malloc. It returns 0
 * (S_OK), E_INVALIDARG for any other folder and E_FAIL when HOME is unset or cannot be converted.
 *
 * run-tests.sh builds it as libshell32.so, where Mono finds it for "shell32.dll".
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

typedef struct
{
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} guid_t;

/* {4C5C32FF-BB9D-43b0-B5B4-2D72E54EAAA4}, FOLDERID_SavedGames */
static const guid_t k_savedGames = { 0x4C5C32FF, 0xBB9D, 0x43B0, { 0xB5, 0xB4, 0x2D, 0x72, 0xE5, 0x4E, 0xAA, 0xA4 } };

int32_t SHGetKnownFolderPath(const guid_t *rfid, uint32_t dwFlags, void *hToken, uint16_t **ppszPath)
{
    const char *home = getenv("HOME");
    char *utf8 = NULL;
    char *utf16 = NULL;
    size_t inLeft;
    size_t outLeft;
    char *in;
    char *out;
    iconv_t converter;

    (void)dwFlags;
    (void)hToken;
    *ppszPath = NULL;

    if (memcmp(rfid, &k_savedGames, sizeof(guid_t)) != 0)
        return E_INVALIDARG;
    if (home == NULL)
        return E_FAIL;

    inLeft = strlen(home) + strlen("/Saved Games");
    utf8 = malloc(inLeft + 1);
    /* Each UTF-8 byte gives at most one UTF-16 unit, and one more unit ends the string. */
    outLeft = (inLeft + 1) * 2;
    utf16 = calloc(inLeft + 1, 2);
    converter = (utf8 == NULL || utf16 == NULL) ? (iconv_t)-1 : iconv_open("UTF-16LE", "UTF-8");
    if (converter == (iconv_t)-1)
    {
        free(utf8);
        free(utf16);
        return E_FAIL;
    }

    strcpy(utf8, home);
    strcat(utf8, "/Saved Games");
    in = utf8;
    out = utf16;
    if (iconv(converter, &in, &inLeft, &out, &outLeft) == (size_t)-1)
    {
        iconv_close(converter);
        free(utf8);
        free(utf16);
        return E_FAIL;
    }

    iconv_close(converter);
    free(utf8);
    *ppszPath = (uint16_t *)utf16;
    return S_OK;
}
