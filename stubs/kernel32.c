/* Stand-in for kernel32's QueryPerformanceCounter / QueryPerformanceFrequency on Linux (libkernel32.so): a monotonic clock counting nanoseconds. */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}
