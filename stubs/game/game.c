/* Stand-in for the game client (vindictus.exe) that the launcher's Play starts: it writes its
   arguments and working directory to game-started.txt beside itself, then keeps running for 30 s so
   that a second Play finds the game running. Built as a native program, so that Mono lists it under
   the process name "vindictus". */
#include <libgen.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char self[4096] = {0}, cwd[4096] = "", file[4200];
    if (readlink("/proc/self/exe", self, sizeof self - 1) <= 0) return 1;
    snprintf(file, sizeof file, "%s/game-started.txt", dirname(self));
    FILE *out = fopen(file, "w"); if (!out) return 1;
    for (int i = 1; i < argc; i++) fprintf(out, "%s%s", i > 1 ? " " : "", argv[i]);
    fprintf(out, "\n%s\n", getcwd(cwd, sizeof cwd) ? cwd : "");
    fclose(out);
    sleep(30);
    return 0;
}
