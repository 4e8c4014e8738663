/* Stand-in for Illustrator and its CEPHtmlEngine renderer, built from this one file under both
   names, since the helper checks process names. "Illustrator EXTENSION_ID" makes a floating panel
   (class OWL.Dock) and its content window through the Windows stand-in, starts CEPHtmlEngine from
   its own folder for that content window, prints the renderer's pid once it runs and, at the end of
   its stdin, ends and reaps the renderer and destroys its windows. "CEPHtmlEngine" waits until it
   is ended. */
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <sys/wait.h>
#include <uchar.h>
#include <unistd.h>

void *CreateWindowExW(unsigned, const char16_t *, const char16_t *, unsigned, int, int, int, int, void *, void *, void *, void *);
int DestroyWindow(void *);

int main(int argc, char **argv) {
    char engine[4096], extension[512], window[64], server[64];
    const char *name = strrchr(argv[0], '/');
    if (strcmp(name ? name + 1 : argv[0], "CEPHtmlEngine") == 0) for (;;) pause();
    if (argc != 2) { fprintf(stderr, "usage: Illustrator EXTENSION_ID\n"); return 2; }
    /* A popup with caption, thick frame and WS_EX_WINDOWEDGE: its client area is 416 x 520. */
    void *panel = CreateWindowExW(0x100, u"OWL.Dock", u"NestArtist", 0x90c40000, 240, 160, 436, 563, NULL, NULL, NULL, NULL);
    void *content = panel ? CreateWindowExW(0, u"CefBrowserWindow", NULL, 0x50000000, 0, 0, 416, 520, panel, NULL, NULL, NULL) : NULL;
    ssize_t length = readlink("/proc/self/exe", engine, sizeof engine - 32);
    if (!content || length < 0) { fprintf(stderr, "set WIN32_DESKTOP\n"); return 1; }
    strcpy(strrchr(engine, '/') + 1, "CEPHtmlEngine");
    snprintf(extension, sizeof extension, "--params_extensionid=%s", argv[1]);
    snprintf(window, sizeof window, "--params_windowid=%ld", (long)content);
    snprintf(server, sizeof server, "--params_serverid=%d", (int)getpid());
    pid_t renderer = vfork();
    if (renderer == 0) { execl(engine, engine, extension, window, server, (char *)NULL); _exit(127); }
    printf("%d\n", (int)renderer);
    fflush(stdout);
    while (getchar() != EOF) {}
    kill(renderer, SIGTERM);
    waitpid(renderer, NULL, 0);
    DestroyWindow(panel);
    return 0;
}
