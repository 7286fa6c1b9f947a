/*
 * Stand-in for Windows' kernel32.dll under Mono: only the high resolution timer that
 * NorvaVio.Server.Tools.InteropTools imports. App.config maps kernel32.dll to this library.
 */
#include <stdint.h>
#include <time.h>

/* Current value of a monotonic clock, in nanoseconds. */
int QueryPerformanceCounter(int64_t *performanceCount)
{
    struct timespec now;

    if (clock_gettime(CLOCK_MONOTONIC, &now) != 0)
        return 0;

    *performanceCount = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

/* Ticks of QueryPerformanceCounter per second. */
int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}
