/*
 * Stand-in for audfreq.dll, the native audio-frequency library that EQSpectrumAnalyzerCtrl
 * imports. The real library listens to the sound device; this one has no device and makes up
 * 16 band levels (0 to 64) that change over time, so the spectrum control can run.
 *
 * AudioFreqStart(callback) starts a thread that hands the callback a pointer to 16 Int32 levels
 * about every 40 ms and returns a non-zero handle that fits in 32 bits (0 on failure).
 * AudioFreqEnd(handle) stops that thread, waits for it and returns non-zero (0 for a wrong handle).
 *
 * Build (see README.md): x86_64-w64-mingw32-gcc -shared -O2 -Wall -static-libgcc -o stubs/audfreq.dll stubs/audfreq.c
 */
#include <windows.h>
#include <math.h>

#define BAND_COUNT 16
#define MAX_LEVEL 64
#define INTERVAL_MS 40
#define HANDLE_VALUE 1

typedef void (__cdecl *PAUDIOFREQCALLBACKPROC)(INT32 *freqBand);

static HANDLE g_thread;
static volatile LONG g_stop;
static PAUDIOFREQCALLBACKPROC g_callback;

static DWORD WINAPI FeedLevels(LPVOID unused)
{
    INT32 levels[BAND_COUNT];
    unsigned int seed = GetTickCount();
    double t = 0.0;
    int i;

    (void)unused;
    while (!g_stop)
    {
        for (i = 0; i < BAND_COUNT; i++)
        {
            /* A slow wave over the bands, lower towards the high bands, with some noise. */
            double wave = 0.5 + 0.5 * sin(t + i * 0.6);
            double level = MAX_LEVEL * wave * (1.0 - i / (2.0 * BAND_COUNT));
            seed = seed * 1103515245u + 12345u;
            level += (int)((seed >> 16) % 13) - 6;
            if (level < 0)
                level = 0;
            if (level > MAX_LEVEL)
                level = MAX_LEVEL;
            levels[i] = (INT32)level;
        }
        g_callback(levels);
        t += 0.25;
        Sleep(INTERVAL_MS);
    }
    return 0;
}

__declspec(dllexport) UINT_PTR __cdecl AudioFreqStart(PAUDIOFREQCALLBACKPROC callback)
{
    if (callback == NULL || g_thread != NULL)
        return 0;

    g_callback = callback;
    g_stop = 0;
    g_thread = CreateThread(NULL, 0, FeedLevels, NULL, 0, NULL);
    return g_thread != NULL ? HANDLE_VALUE : 0;
}

__declspec(dllexport) UINT32 __cdecl AudioFreqEnd(UINT_PTR handle)
{
    if (handle != HANDLE_VALUE || g_thread == NULL)
        return 0;

    InterlockedExchange(&g_stop, 1);
    WaitForSingleObject(g_thread, INFINITE);
    CloseHandle(g_thread);
    g_thread = NULL;
    return 1;
}
