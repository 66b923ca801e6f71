/* Stand-in for kernel32's GetSystemTimes, which Mono lacks: reads the cpu line of /proc/stat and returns
   idle, kernel (idle included, as on Windows) and user time in 100-ns units. Reached through MONO_CONFIG. */
#include <stdio.h>
#include <stdint.h>
#include <unistd.h>

int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user) {
  unsigned long long us, ni, sy, id, io, irq, soft;
  FILE *f = fopen("/proc/stat", "r");
  int ok = f && fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &soft) == 7;
  if (f) fclose(f);
  if (!ok) return 0;
  uint64_t unit = 10000000 / sysconf(_SC_CLK_TCK);
  *idle = (id + io) * unit; *kernel = (sy + irq + soft) * unit + *idle; *user = (us + ni) * unit;
  return 1;
}
