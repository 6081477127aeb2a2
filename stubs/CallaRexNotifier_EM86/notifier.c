/* Stand-in for the notifier program that the service launches from its own folder as
 * CallaRexNotifier_EM86.exe to tell the user about image downloads. It listens on the named pipe
 * "CallaRexNotifier_EM86" that the service's NamedPipeClient writes to (off Windows the .NET pipe
 * is the Unix socket TMPDIR/CoreFxPipe_CallaRexNotifier_EM86) and appends each message, one a
 * line, to CallaRexNotifier_EM86.messages beside itself. Built natively so that the service's
 * process lookup by name finds it. */
#include <limits.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

int main(void)
{
    char exe[PATH_MAX];
    char log[PATH_MAX + 64];
    char line[1024];
    const char *tmp = getenv("TMPDIR");
    struct sockaddr_un addr;
    ssize_t length = readlink("/proc/self/exe", exe, sizeof exe - 1);
    int server;

    if (length < 0)
        return 1;
    exe[length] = '\0';
    snprintf(log, sizeof log, "%s/CallaRexNotifier_EM86.messages", dirname(exe));

    memset(&addr, 0, sizeof addr);
    addr.sun_family = AF_UNIX;
    if (tmp == NULL || *tmp == '\0')
        tmp = "/tmp";
    snprintf(addr.sun_path, sizeof addr.sun_path, "%.*s/CoreFxPipe_CallaRexNotifier_EM86",
             (int)(strlen(tmp) - (tmp[strlen(tmp) - 1] == '/')), tmp);
    unlink(addr.sun_path);

    server = socket(AF_UNIX, SOCK_STREAM, 0);
    if (server < 0 || bind(server, (struct sockaddr *)&addr, sizeof addr) < 0 || listen(server, 8) < 0) {
        perror("CallaRexNotifier_EM86");
        return 1;
    }
    for (;;) {
        int client = accept(server, NULL, NULL);
        FILE *in;
        if (client < 0)
            continue;
        in = fdopen(client, "r");
        while (fgets(line, sizeof line, in) != NULL) {
            FILE *out = fopen(log, "a");
            if (out != NULL) {
                fputs(line, out);
                fclose(out);
            }
        }
        fclose(in);
    }
}
