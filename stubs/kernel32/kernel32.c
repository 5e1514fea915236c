/*
 * kernel32.c - native Linux stand-in for kernel32.dll's SetConsoleCtrlHandler
 * under Mono, as P/Invoked by 002_norreno/src/DemoServerUtil/Util.cs:
 *
 *   delegate bool ConsoleEventDelegate(int eventType);
 *   [DllImport("kernel32.dll", SetLastError = true)]
 *   static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);
 *
 * The app config maps the DLL here:
 *   <dllmap dll="kernel32.dll" target="libkernel32stub.so"/>
 *
 * Build: gcc -shared -fPIC -O2 -Wall -Wextra -pthread -o libkernel32stub.so kernel32.c
 * (norreno.csproj builds it next to the exe).
 *
 * Behaviour: add=TRUE registers the callback, add=FALSE removes it. The first
 * registration installs a SIGHUP handler (the Unix "console closed") and
 * starts an ordinary pthread. The signal handler only writes a byte to a
 * self-pipe (async-signal-safe); the pthread, woken by that byte, calls the
 * registered callbacks with CTRL_CLOSE_EVENT (2), most recently registered
 * first and stopping at the first that returns TRUE (as Windows does), then
 * ends the process with _exit(0). The callbacks run on that normal thread,
 * never in signal context: Mono attaches the foreign thread when it enters
 * the reverse-P/Invoke delegate.
 *
 * SetConsoleCtrlHandler(NULL, ...) is accepted and does nothing.
 * Removing a callback that is not registered returns FALSE with errno EINVAL
 * (Mono reports errno as the "last error" for SetLastError = true).
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <string.h>
#include <unistd.h>

#define CTRL_CLOSE_EVENT 2
#define MAX_HANDLERS 64

typedef int (*ConsoleEventCb)(int eventType); /* returns Win32 BOOL */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static ConsoleEventCb handlers[MAX_HANDLERS];
static int nhandlers;
static int installed;             /* SIGHUP handler + thread set up */
static int wake_pipe[2] = {-1, -1};

static void on_sighup(int sig)
{
    int saved = errno;
    char c = (char)sig;
    ssize_t r = write(wake_pipe[1], &c, 1); /* non-blocking; a full pipe is fine */
    (void)r;
    errno = saved;
}

static void *watcher(void *arg)
{
    (void)arg;
    char c;
    for (;;) {
        ssize_t r = read(wake_pipe[0], &c, 1);
        if (r == 1)
            break;
        if (r < 0 && errno == EINTR)
            continue;
        return NULL; /* pipe broken: nothing more to wait for */
    }

    ConsoleEventCb copy[MAX_HANDLERS];
    int n;
    pthread_mutex_lock(&lock);
    n = nhandlers;
    memcpy(copy, handlers, (size_t)n * sizeof copy[0]);
    pthread_mutex_unlock(&lock);

    for (int i = n - 1; i >= 0; i--) {
        if (copy[i](CTRL_CLOSE_EVENT))
            break;
    }
    _exit(0);
    return NULL;
}

/* Called with lock held. Returns 0 on success, an errno value otherwise. */
static int install(void)
{
    if (installed)
        return 0;

    if (pipe(wake_pipe) != 0)
        return errno;
    for (int i = 0; i < 2; i++)
        fcntl(wake_pipe[i], F_SETFD, FD_CLOEXEC);
    fcntl(wake_pipe[1], F_SETFL, fcntl(wake_pipe[1], F_GETFL) | O_NONBLOCK);

    pthread_t tid;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    int rc = pthread_create(&tid, &attr, watcher, NULL);
    pthread_attr_destroy(&attr);
    if (rc != 0) {
        close(wake_pipe[0]);
        close(wake_pipe[1]);
        wake_pipe[0] = wake_pipe[1] = -1;
        return rc;
    }

    struct sigaction sa;
    memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_sighup;
    sigemptyset(&sa.sa_mask);
    sa.sa_flags = SA_RESTART;
    sigaction(SIGHUP, &sa, NULL);

    installed = 1;
    return 0;
}

int SetConsoleCtrlHandler(ConsoleEventCb callback, int add)
{
    int err = 0;

    if (callback == NULL)
        return 1;

    pthread_mutex_lock(&lock);
    if (add) {
        if (nhandlers >= MAX_HANDLERS)
            err = ENOMEM;
        else if ((err = install()) == 0)
            handlers[nhandlers++] = callback;
    } else {
        err = EINVAL;
        for (int i = nhandlers - 1; i >= 0; i--) {
            if (handlers[i] == callback) {
                memmove(&handlers[i], &handlers[i + 1],
                        (size_t)(nhandlers - i - 1) * sizeof handlers[0]);
                nhandlers--;
                err = 0;
                break;
            }
        }
    }
    pthread_mutex_unlock(&lock);

    if (err != 0) {
        errno = err;
        return 0;
    }
    return 1;
}
