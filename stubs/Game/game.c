/* STAND-IN for the game (Evvonex.exe), which is not rebuilt here: writes the arguments it was started
 * with into the -logFile path it was given, then stays running for some seconds. It is a native
 * program, so that under Mono the launcher sees it running by its own name (a managed one runs as
 * mono-sgen). stubs/start builds it with: cc -o Evvonex.exe stubs/Game/game.c */
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    for (int i = 1; i + 1 < argc; i++)
    {
        if (strcmp(argv[i], "-logFile") != 0)
            continue;
        FILE *log = fopen(argv[i + 1], "w");
        if (log == NULL)
            break;
        char cwd[4096];
        fprintf(log, "Evvonex stand-in started at %ld in %s\nArguments:", (long)time(NULL),
                getcwd(cwd, sizeof cwd) ? cwd : "?");
        for (int j = 1; j < argc; j++)
            fprintf(log, " %s", argv[j]);
        fprintf(log, "\n");
        fclose(log);
        break;
    }
    sleep(30);
    return 0;
}
