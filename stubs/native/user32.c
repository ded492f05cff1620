/* Stand-in for Windows' user32, with the one function the mod calls: GetAsyncKeyState. The keys
   are the ones the program hosting the mod presses through BmpSetKey, since there is no desktop
   keyboard here. */
#include <stdint.h>

static volatile int32_t held[256];

/* The high bit is set while the key is down, as on Windows. */
int16_t GetAsyncKeyState(int32_t vKey)
{
    return vKey >= 0 && vKey < 256 && held[vKey] ? (int16_t)0x8000 : 0;
}

void BmpSetKey(int32_t vKey, int32_t down)
{
    if (vKey >= 0 && vKey < 256) held[vKey] = down != 0;
}
