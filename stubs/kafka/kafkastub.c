/* Stand-in for a Kafka broker: librdkafka's mock cluster behind a port forwarder (no broker can be had here).
 *
 * librdkafka (the .so from the librdkafka.redist NuGet package) is dlopen'ed at run time; its mock
 * cluster is a real broker for tests (topics are auto-created, consumer groups and offset commits work).
 * The mock broker is told to advertise 127.0.0.1:<listen-port> in Metadata, so clients keep talking
 * through this forwarder after bootstrap.
 *
 * Build: gcc -O2 -Wall -o kafkastub kafkastub.c -ldl -lpthread      (run.sh builds it in bin/)
 * Run:   kafkastub <listen-port> <path-to-librdkafka.so> [topic...]     (stops on SIGTERM/SIGINT)
 */
#include <arpa/inet.h>
#include <dlfcn.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static volatile int stop;
static int target_port;

static void die(const char *what) { fprintf(stderr, "kafkastub: %s\n", what); exit(1); }

static void *sym(void *lib, const char *name)
{
    void *p = dlsym(lib, name);
    if (!p) { fprintf(stderr, "kafkastub: %s not found: %s\n", name, dlerror()); exit(1); }
    return p;
}

/* Copy bytes both ways between the client and the mock broker until either side closes. */
static void *pump(void *arg)
{
    int cfd = (int)(intptr_t)arg, one = 1;
    int bfd = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(target_port) };
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bfd < 0 || connect(bfd, (struct sockaddr *)&a, sizeof a) < 0) goto done;
    setsockopt(cfd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    setsockopt(bfd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    struct pollfd p[2] = { { .fd = cfd, .events = POLLIN }, { .fd = bfd, .events = POLLIN } };
    char buf[65536];
    while (!stop) {
        if (poll(p, 2, 500) < 0) { if (errno == EINTR) continue; break; }
        int i, closed = 0;
        for (i = 0; i < 2 && !closed; i++) {
            if (!(p[i].revents & (POLLIN | POLLHUP | POLLERR))) continue;
            ssize_t n = read(p[i].fd, buf, sizeof buf), off = 0;
            if (n <= 0) { closed = 1; break; }
            while (off < n) {
                ssize_t w = write(p[1 - i].fd, buf + off, n - off);
                if (w <= 0) { closed = 1; break; }
                off += w;
            }
        }
        if (closed) break;
    }
done:
    if (bfd >= 0) close(bfd);
    close(cfd);
    return NULL;
}

/* Accept clients on the listening socket, one forwarding thread each. */
static void *acceptor(void *arg)
{
    int lfd = (int)(intptr_t)arg;
    while (!stop) {
        int cfd = accept(lfd, NULL, NULL);
        if (cfd < 0) {
            if (!stop && errno != EINTR) { perror("kafkastub: accept"); usleep(100000); }
            continue;
        }
        pthread_t t;
        if (pthread_create(&t, NULL, pump, (void *)(intptr_t)cfd) != 0) close(cfd);
        else pthread_detach(t);
    }
    return NULL;
}

int main(int argc, char **argv)
{
    if (argc < 3) { fprintf(stderr, "usage: %s <listen-port> <path-to-librdkafka.so> [topic...]\n", argv[0]); return 2; }
    int port = atoi(argv[1]);
    if (port <= 0 || port > 65535) die("bad listen port");

    /* SIGTERM/SIGINT are blocked in every thread (librdkafka's and ours) and taken by sigwait() below. */
    sigset_t sigs;
    sigemptyset(&sigs);
    sigaddset(&sigs, SIGTERM);
    sigaddset(&sigs, SIGINT);
    pthread_sigmask(SIG_BLOCK, &sigs, NULL);
    signal(SIGPIPE, SIG_IGN);

    void *lib = dlopen(argv[2], RTLD_NOW | RTLD_LOCAL);
    if (!lib) { fprintf(stderr, "kafkastub: dlopen %s: %s\n", argv[2], dlerror()); return 1; }
    void *(*conf_new)(void) = sym(lib, "rd_kafka_conf_new");
    int (*conf_set)(void *, const char *, const char *, char *, size_t) = sym(lib, "rd_kafka_conf_set");
    void *(*kafka_new)(int, void *, char *, size_t) = sym(lib, "rd_kafka_new");
    void *(*cluster_new)(void *, int) = sym(lib, "rd_kafka_mock_cluster_new");
    const char *(*bootstraps)(void *) = sym(lib, "rd_kafka_mock_cluster_bootstraps");
    void (*set_host_port)(void *, int32_t, const char *, int) = sym(lib, "rd_kafka_mock_broker_set_host_port");
    int (*topic_create)(void *, const char *, int, int) = sym(lib, "rd_kafka_mock_topic_create");
    void (*cluster_destroy)(void *) = sym(lib, "rd_kafka_mock_cluster_destroy");
    void (*kafka_destroy)(void *) = sym(lib, "rd_kafka_destroy");

    /* A producer handle (type 0) only hosts the mock cluster; it never produces. */
    char err[512];
    void *conf = conf_new();
    conf_set(conf, "log_level", "4", err, sizeof err);   /* hide the "no bootstrap.servers" notice */
    void *rk = kafka_new(0, conf, err, sizeof err);
    if (!rk) { fprintf(stderr, "kafkastub: rd_kafka_new: %s\n", err); return 1; }
    void *mc = cluster_new(rk, 1);
    if (!mc) die("rd_kafka_mock_cluster_new failed");
    const char *bs = bootstraps(mc);               /* "127.0.0.1:NNNN" or "localhost:NNNN" */
    const char *colon = strrchr(bs, ':');
    if (!colon || (target_port = atoi(colon + 1)) <= 0) die("cannot parse mock bootstraps");
    set_host_port(mc, 1, "127.0.0.1", port);       /* Metadata points clients back at us */
    for (int i = 3; i < argc; i++)                  /* topics that exist before any client subscribes */
        topic_create(mc, argv[i], 1, 1);

    int one = 1, lfd = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(port) };
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(lfd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (lfd < 0 || bind(lfd, (struct sockaddr *)&a, sizeof a) < 0 || listen(lfd, 64) < 0) {
        fprintf(stderr, "kafkastub: cannot listen on 127.0.0.1:%d: %s\n", port, strerror(errno));
        return 1;
    }
    printf("kafka stand-in on 127.0.0.1:%d -> %s\n", port, bs);
    fflush(stdout);

    pthread_t t;
    if (pthread_create(&t, NULL, acceptor, (void *)(intptr_t)lfd) != 0) die("pthread_create failed");
    int sig;
    sigwait(&sigs, &sig);
    stop = 1;
    close(lfd);
    cluster_destroy(mc);
    kafka_destroy(rk);
    return 0;
}
