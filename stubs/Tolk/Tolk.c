/* Stand-in for Tolk (the screen reader layer the plug-in speaks through on Windows).
   Each utterance is written as one line, "Tolk: TEXT", to standard output.
   The plug-in hands strings over as UTF-16; they are written out as UTF-8. */
#include <stdbool.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

static bool loaded;
static const uint16_t name[] = { 'S', 't', 'a', 'n', 'd', '-', 'i', 'n', 0 };

static void put(const char *s, size_t n) {
    while (n > 0) {
        ssize_t w = write(1, s, n);
        if (w <= 0) return;
        s += w;
        n -= (size_t)w;
    }
}

static void line(const char *prefix, const uint16_t *text) {
    char buf[8192];
    size_t n = strlen(prefix);
    memcpy(buf, prefix, n);
    for (; text && *text && n < sizeof buf - 8; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (c == '\n' || c == '\r') c = ' ';
        if (c < 0x80) buf[n++] = (char)c;
        else if (c < 0x800) { buf[n++] = (char)(0xC0 | c >> 6); buf[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { buf[n++] = (char)(0xE0 | c >> 12); buf[n++] = (char)(0x80 | (c >> 6 & 0x3F)); buf[n++] = (char)(0x80 | (c & 0x3F)); }
        else { buf[n++] = (char)(0xF0 | c >> 18); buf[n++] = (char)(0x80 | (c >> 12 & 0x3F)); buf[n++] = (char)(0x80 | (c >> 6 & 0x3F)); buf[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    buf[n++] = '\n';
    put(buf, n);
}

void Tolk_Load(void) { loaded = true; }
bool Tolk_IsLoaded(void) { return loaded; }
void Tolk_Unload(void) { if (loaded) put("Tolk: unloaded\n", 15); loaded = false; }
void Tolk_TrySAPI(bool trySAPI) { (void)trySAPI; }
const uint16_t *Tolk_DetectScreenReader(void) { return loaded ? name : 0; }
bool Tolk_HasSpeech(void) { return loaded; }

bool Tolk_Output(const uint16_t *str, bool interrupt) {
    if (!loaded) return false;
    (void)interrupt;
    line("Tolk: ", str);
    return true;
}

bool Tolk_Speak(const uint16_t *str, bool interrupt) { return Tolk_Output(str, interrupt); }
