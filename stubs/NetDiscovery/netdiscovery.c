/* Stand-in for the native network discovery library (NetDiscoveryDLL), scanning loopback addresses only. */

#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define RANGE_ENV "NETDISCOVERY_SCAN_RANGE"
#define MAX_RANGES 16
#define CONNECT_TIMEOUT_MS 1000
#define DEFAULT_INTERVAL 60
#define PORT_AGENT 16990
#define PORT_FIRMWARE 16992
#define PORT_WMI 16135
#define PORT_WEB 80

/* Probe answers for one port. */
enum { PROBE_NONE = 0, PROBE_REFUSED = 1, PROBE_ACCEPTED = 2 };

/* One inclusive address range in host byte order. The first range is the scan range, the
   others are additional ranges. */
struct range
{
    uint32_t first;
    uint32_t last;
};

/* One host that replied in a scan round; isAP is set for a host that serves a web page
   but none of the endpoint services. */
struct host
{
    uint32_t ip;
    int isAP;
};

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_wake = PTHREAD_COND_INITIALIZER;
static struct range g_ranges[MAX_RANGES];
static int g_nRanges = 0;
static int g_rangesLoaded = 0;
static int g_initialized = 0;
static int g_interval = DEFAULT_INTERVAL;

static pthread_t g_thread;
static int g_threadRunning = 0;
static volatile int g_stop = 0;
static int g_iterations = -1;
static int g_tcpPortDetect = 1;
static int g_firstScanDone = 0;

static struct host *g_replied = NULL;
static int g_nReplied = 0;

/* Turns the value of .NET IPAddress.Address (network byte order read as a little-endian
   number) into a host-order address. */
static uint32_t from_dotnet(uint32_t uIP)
{
    return ((uIP & 0xFF) << 24) | ((uIP & 0xFF00) << 8) | ((uIP >> 8) & 0xFF00) | (uIP >> 24);
}

static int parse_ip(const char *text, uint32_t *ip)
{
    struct in_addr addr;
    if (1 != inet_pton(AF_INET, text, &addr))
    {
        return -1;
    }
    *ip = ntohl(addr.s_addr);
    return 0;
}

/* Reads "a-b[,c-d...]" (or single addresses) from the environment; the default is
   127.0.0.1 alone. Anything outside 127.0.0.0/8 refuses the whole value. Call with g_lock held. */
static int load_ranges(void)
{
    const char *env = getenv(RANGE_ENV);
    char buf[1024];
    char *save = NULL;
    char *item;
    int n = 0;

    g_rangesLoaded = 1;
    g_nRanges = 0;
    snprintf(buf, sizeof(buf), "%s", (env && *env) ? env : "127.0.0.1");
    for (item = strtok_r(buf, ",", &save); item; item = strtok_r(NULL, ",", &save))
    {
        char *dash = strchr(item, '-');
        struct range r;
        if (n == MAX_RANGES)
        {
            break;
        }
        if (dash)
        {
            *dash = '\0';
        }
        if (0 != parse_ip(item, &r.first) || 0 != parse_ip(dash ? dash + 1 : item, &r.last)
            || r.first > r.last || (r.first >> 24) != 127 || (r.last >> 24) != 127)
        {
            fprintf(stderr, "NetDiscovery: refusing scan range '%s': only 127.0.0.0/8 ranges are scanned\n",
                    env ? env : "");
            return -1;
        }
        g_ranges[n++] = r;
    }
    g_nRanges = n;
    return 0;
}

static void ensure_ranges(void)
{
    if (!g_rangesLoaded)
    {
        load_ranges();
    }
}

static int in_ranges(uint32_t ip, int firstOnly)
{
    int i;
    for (i = 0; i < g_nRanges && (!firstOnly || i == 0); i++)
    {
        if (ip >= g_ranges[i].first && ip <= g_ranges[i].last)
        {
            return 1;
        }
    }
    return 0;
}

/* TCP connect to ip:port (loopback only). A refused connection still proves the host
   is there; a timeout does not. */
static int probe(uint32_t ip, int port)
{
    struct sockaddr_in sa;
    struct pollfd pfd;
    int err = 0;
    socklen_t len = sizeof(err);
    int result = PROBE_NONE;
    int fd;

    if ((ip >> 24) != 127)
    {
        return PROBE_NONE;
    }
    fd = socket(AF_INET, SOCK_STREAM, 0);
    if (fd < 0)
    {
        return PROBE_NONE;
    }
    fcntl(fd, F_SETFL, fcntl(fd, F_GETFL, 0) | O_NONBLOCK);
    memset(&sa, 0, sizeof(sa));
    sa.sin_family = AF_INET;
    sa.sin_port = htons((uint16_t)port);
    sa.sin_addr.s_addr = htonl(ip);
    if (0 == connect(fd, (struct sockaddr *)&sa, sizeof(sa)))
    {
        result = PROBE_ACCEPTED;
    }
    else if (errno == ECONNREFUSED)
    {
        result = PROBE_REFUSED;
    }
    else if (errno == EINPROGRESS)
    {
        pfd.fd = fd;
        pfd.events = POLLOUT;
        if (1 == poll(&pfd, 1, CONNECT_TIMEOUT_MS)
            && 0 == getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len))
        {
            result = (0 == err) ? PROBE_ACCEPTED : (ECONNREFUSED == err ? PROBE_REFUSED : PROBE_NONE);
        }
    }
    close(fd);
    return result;
}

/* Probes one address: with TCP port detection on, the agent, management firmware and WMI ports; with it
   off, the agent port alone. Returns 1 if the host replied and fills *isAP. */
static int scan_host(uint32_t ip, int tcpPortDetect, int *isAP)
{
    int ports[] = { PORT_AGENT, PORT_FIRMWARE, PORT_WMI };
    int nPorts = tcpPortDetect ? 3 : 1;
    int replied = 0;
    int service = 0;
    int i;

    for (i = 0; i < nPorts; i++)
    {
        int r = probe(ip, ports[i]);
        replied |= (r != PROBE_NONE);
        service |= (r == PROBE_ACCEPTED);
    }
    *isAP = replied && !service && PROBE_ACCEPTED == probe(ip, PORT_WEB);
    return replied;
}

/* Scan thread: one round over every range, publish the replies, then wait the interval. */
static void *scan_thread(void *arg)
{
    int round = 0;
    (void)arg;

    pthread_mutex_lock(&g_lock);
    while (!g_stop && (g_iterations < 0 || round < g_iterations))
    {
        struct range ranges[MAX_RANGES];
        int nRanges = g_nRanges;
        int tcpPortDetect = g_tcpPortDetect;
        struct host *found = NULL;
        int nFound = 0, cap = 0, i;
        struct timespec until;
        uint64_t ip;

        memcpy(ranges, g_ranges, sizeof(ranges));
        pthread_mutex_unlock(&g_lock);
        for (i = 0; i < nRanges; i++)
        {
            for (ip = ranges[i].first; ip <= ranges[i].last; ip++)
            {
                int isAP = 0;
                if (g_stop)
                {
                    break;
                }
                if (scan_host((uint32_t)ip, tcpPortDetect, &isAP))
                {
                    if (nFound == cap)
                    {
                        cap = cap ? cap * 2 : 16;
                        found = realloc(found, cap * sizeof(*found));
                    }
                    found[nFound].ip = (uint32_t)ip;
                    found[nFound].isAP = isAP;
                    nFound++;
                }
            }
        }
        pthread_mutex_lock(&g_lock);
        if (g_stop)
        {
            free(found);
            break;
        }
        free(g_replied);
        g_replied = found;
        g_nReplied = nFound;
        g_firstScanDone = 1;
        round++;

        clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += g_interval;
        while (!g_stop && 0 == pthread_cond_timedwait(&g_wake, &g_lock, &until))
        {
            /* SetInterval wakes the wait: recount from the end of this round. */
            clock_gettime(CLOCK_REALTIME, &until);
            until.tv_sec += g_interval;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return NULL;
}

/* Stops and joins the scan thread. Call without g_lock. */
static void stop_thread(void)
{
    int running;
    pthread_mutex_lock(&g_lock);
    running = g_threadRunning;
    g_stop = 1;
    g_threadRunning = 0;
    pthread_cond_broadcast(&g_wake);
    pthread_mutex_unlock(&g_lock);
    if (running)
    {
        pthread_join(g_thread, NULL);
    }
}

void NetDiscoveryGlobalInit(void)
{
    pthread_mutex_lock(&g_lock);
    g_interval = DEFAULT_INTERVAL;
    g_initialized = 0;
    g_firstScanDone = 0;
    load_ranges();
    pthread_mutex_unlock(&g_lock);
}

void NetDiscoveryGlobalDeinit(void)
{
    stop_thread();
    pthread_mutex_lock(&g_lock);
    free(g_replied);
    g_replied = NULL;
    g_nReplied = 0;
    g_initialized = 0;
    g_firstScanDone = 0;
    pthread_mutex_unlock(&g_lock);
}

int InitScan(void)
{
    int rc;
    pthread_mutex_lock(&g_lock);
    rc = load_ranges();
    g_initialized = (0 == rc);
    pthread_mutex_unlock(&g_lock);
    return rc;
}

int FinalizeScan(void)
{
    stop_thread();
    pthread_mutex_lock(&g_lock);
    g_initialized = 0;
    g_firstScanDone = 0;
    free(g_replied);
    g_replied = NULL;
    g_nReplied = 0;
    pthread_mutex_unlock(&g_lock);
    return 0;
}

/* nIterate < 0 scans until StopScan; otherwise that many rounds. A running scan is restarted. */
int StartScan(int nIterate, int bEnableTcpPortDetc)
{
    int rc = 0;
    stop_thread();
    pthread_mutex_lock(&g_lock);
    if (!g_initialized)
    {
        rc = -1;
    }
    else
    {
        g_stop = 0;
        g_iterations = nIterate;
        g_tcpPortDetect = bEnableTcpPortDetc ? 1 : 0;
        if (0 == pthread_create(&g_thread, NULL, scan_thread, NULL))
        {
            g_threadRunning = 1;
        }
        else
        {
            rc = -1;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return rc;
}

int StopScan(void)
{
    stop_thread();
    return 0;
}

int FinishFirstScan(void)
{
    int done;
    pthread_mutex_lock(&g_lock);
    done = g_firstScanDone;
    pthread_mutex_unlock(&g_lock);
    return done;
}

/* bExcludeAddi limits the check to the scan range, leaving out the additional ranges. */
int IsIPInScanRange(uint32_t uIP, int bExcludeAddi)
{
    int in;
    pthread_mutex_lock(&g_lock);
    ensure_ranges();
    in = in_ranges(from_dotnet(uIP), bExcludeAddi);
    pthread_mutex_unlock(&g_lock);
    return in;
}

void SetInterval(int nSeconds)
{
    pthread_mutex_lock(&g_lock);
    g_interval = nSeconds > 0 ? nSeconds : DEFAULT_INTERVAL;
    pthread_cond_broadcast(&g_wake);
    pthread_mutex_unlock(&g_lock);
}

int IsScanInitilized(void)
{
    int init;
    pthread_mutex_lock(&g_lock);
    init = g_initialized;
    pthread_mutex_unlock(&g_lock);
    return init;
}

/* 1 if the last scan found the address to be an access point, else 0. */
int IsAPIP(uint32_t uIP)
{
    uint32_t ip = from_dotnet(uIP);
    int ap = 0;
    int i;
    pthread_mutex_lock(&g_lock);
    for (i = 0; i < g_nReplied; i++)
    {
        if (g_replied[i].ip == ip)
        {
            ap = g_replied[i].isAP;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return ap;
}

/* Writes "ip mac; ip mac; " for the hosts of the last round, whole entries only, and returns
   how many were written. Loopback hosts have no hardware address, so the MAC is all zeros. */
int GetRepliedClnts(char *RepliedClnts, int RepliedClntsLen)
{
    int used = 0;
    int count = 0;
    int i;
    if (!RepliedClnts || RepliedClntsLen <= 0)
    {
        return 0;
    }
    RepliedClnts[0] = '\0';
    pthread_mutex_lock(&g_lock);
    for (i = 0; i < g_nReplied; i++)
    {
        char entry[64];
        char ip[INET_ADDRSTRLEN];
        struct in_addr addr;
        int n;
        addr.s_addr = htonl(g_replied[i].ip);
        inet_ntop(AF_INET, &addr, ip, sizeof(ip));
        n = snprintf(entry, sizeof(entry), "%s 00-00-00-00-00-00; ", ip);
        if (used + n >= RepliedClntsLen)
        {
            break;
        }
        memcpy(RepliedClnts + used, entry, n + 1);
        used += n;
        count++;
    }
    pthread_mutex_unlock(&g_lock);
    return count;
}
