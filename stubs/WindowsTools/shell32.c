/*
 * STAND-IN for the two Windows functions the update helper calls to split a command line the way
 * Windows does (Connected.RootAutoUpdate.CommandLineParser): shell32.dll's CommandLineToArgvW and
 * kernel32.dll's LocalFree. Built as one shared library; the tests point both DLL names at it.
 * Strings are UTF-16, as .NET passes LPWStr. Splitting rules: the first token (the program) ends at
 * the next space or tab, or at the closing quote when it starts with one; in the others, 2n
 * backslashes before a quote give n backslashes and the quote opens or closes a quoted part, 2n+1
 * give n backslashes and a literal quote, backslashes before anything else stay; in a run of
 * quotes every third one is literal; spaces and tabs outside quotes end an argument.
 *   cc -shared -fPIC -o shell32.so shell32.c
 */
#include <stdlib.h>
#include <uchar.h>

static int is_blank(char16_t c) { return c == ' ' || c == '\t'; }

char16_t **CommandLineToArgvW(const char16_t *line, int *count)
{
    size_t length = 0;
    while (line[length]) length++;
    size_t slots = length + 2;
    char16_t **argv = malloc(slots * sizeof(char16_t *) + 2 * slots * sizeof(char16_t));
    if (!argv) return NULL;
    char16_t *out = (char16_t *)(argv + slots);
    const char16_t *s = line;
    int argc = 0;

    /* The program name. */
    argv[argc++] = out;
    if (*s == '"') {
        for (s++; *s && *s != '"'; s++) *out++ = *s;
        if (*s) s++;
    } else {
        for (; *s && !is_blank(*s); s++) *out++ = *s;
    }
    *out++ = 0;

    while (is_blank(*s)) s++;
    while (*s) {
        argv[argc++] = out;
        int quotes = 0, backslashes = 0;
        while (*s && !(quotes == 0 && is_blank(*s))) {
            if (*s == '\\') {
                *out++ = *s++;
                backslashes++;
                continue;
            }
            if (*s == '"') {
                out -= backslashes / 2 + (backslashes & 1);
                if (backslashes & 1) *out++ = '"';
                else quotes++;
                backslashes = 0;
                for (s++; *s == '"'; s++) {
                    if (++quotes == 3) { *out++ = '"'; quotes = 0; }
                }
                if (quotes == 2) quotes = 0;
                continue;
            }
            *out++ = *s++;
            backslashes = 0;
        }
        *out++ = 0;
        while (is_blank(*s)) s++;
    }
    *count = argc;
    return argv;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
