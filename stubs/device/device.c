/*
 * Stand-in for the device maker's driver libraries (hppccompio, hppdcompio, hpbuio32,
 * FXCompChannel, d4channel), which are a device's and are not rebuilt here. It reaches the
 * device over TCP instead of USB or Dot4: a port or address is "host:port". The build compiles
 * this one file into a separate shared library for each name, so each keeps its own channel.
 */
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/ioctl.h>
#include <sys/socket.h>

#define MAX_LOCKS 16

static int bulk = -1;
static int interrupt_channel = -1;
static unsigned long timeout_ms = 0;
static unsigned long open_timeout_ms = 0;
static unsigned long last_status = 0;

static struct {
	char port[256];
	char key[256];
	struct timespec expires;
} locks[MAX_LOCKS];

static int fail(void)
{
	last_status = errno ? (unsigned long)errno : 1;
	return 0;
}

static int ok(void)
{
	last_status = 0;
	return 1;
}

static void apply_timeout(int fd)
{
	struct timeval tv = { (time_t)(timeout_ms / 1000), (suseconds_t)(timeout_ms % 1000) * 1000 };
	setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
	setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
}

/* Connects to host and port, waiting at most the open time-out (0: no limit). -1 on failure. */
static int connect_to(const char *host, const char *port)
{
	struct addrinfo hints = { 0 }, *list, *ai;
	int fd = -1;

	hints.ai_socktype = SOCK_STREAM;
	if (getaddrinfo(host, port, &hints, &list) != 0) {
		errno = EHOSTUNREACH;
		return -1;
	}
	for (ai = list; ai != NULL && fd < 0; ai = ai->ai_next) {
		struct pollfd p;
		int err = 0;
		socklen_t len = sizeof err;

		fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
		if (fd < 0)
			continue;
		fcntl(fd, F_SETFL, O_NONBLOCK);
		if (connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) {
			err = errno;
			p.fd = fd;
			p.events = POLLOUT;
			if (err == EINPROGRESS && poll(&p, 1, open_timeout_ms ? (int)open_timeout_ms : -1) != 1)
				err = ETIMEDOUT;
			else if (err == EINPROGRESS)
				getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len);
		}
		if (err != 0) {
			close(fd);
			fd = -1;
			errno = err;
		}
	}
	freeaddrinfo(list);
	if (fd >= 0) {
		fcntl(fd, F_SETFL, 0);
		apply_timeout(fd);
	}
	return fd;
}

/* Connects to "host:port". */
static int connect_address(const char *address)
{
	char host[256];
	const char *colon = address ? strrchr(address, ':') : NULL;

	if (colon == NULL || (size_t)(colon - address) >= sizeof host) {
		errno = EINVAL;
		return -1;
	}
	memcpy(host, address, colon - address);
	host[colon - address] = '\0';
	return connect_to(host, colon + 1);
}

static int open_channel(int fd)
{
	if (fd < 0)
		return fail();
	if (bulk >= 0)
		close(bulk);
	bulk = fd;
	return ok();
}

int IsConnected(const char *port)
{
	int fd = connect_address(port);

	if (fd < 0)
		return fail();
	close(fd);
	return ok();
}

int OpenBulk(const char *port)
{
	return open_channel(connect_address(port));
}

int OpenConnection(const char *address, int port, const char *serviceName, int stream)
{
	char number[16];

	(void)serviceName;
	(void)stream;
	snprintf(number, sizeof number, "%d", port);
	return open_channel(connect_to(address, number));
}

int CloseBulk(void)
{
	if (bulk < 0) {
		errno = EBADF;
		return fail();
	}
	close(bulk);
	bulk = -1;
	return ok();
}

int Close(void)
{
	return CloseBulk();
}

int ReadBulk(unsigned char *bytes, unsigned long *size)
{
	ssize_t n = -1;

	errno = EBADF;
	if (bulk >= 0)
		n = recv(bulk, bytes, *size, 0);
	if (n < 0) {
		*size = 0;
		return fail();
	}
	*size = (unsigned long)n;
	return ok();
}

int Read(unsigned char *bytes, unsigned long *size)
{
	return ReadBulk(bytes, size);
}

int WriteBulk(const unsigned char *bytes, unsigned long *size)
{
	unsigned long sent = 0;

	if (bulk < 0) {
		*size = 0;
		errno = EBADF;
		return fail();
	}
	while (sent < *size) {
		ssize_t n = send(bulk, bytes + sent, *size - sent, MSG_NOSIGNAL);
		if (n < 0) {
			*size = sent;
			return fail();
		}
		sent += (unsigned long)n;
	}
	return ok();
}

int Write(const unsigned char *bytes, unsigned long *size)
{
	return WriteBulk(bytes, size);
}

void SetTimeout(unsigned long timeout)
{
	timeout_ms = timeout;
	if (bulk >= 0)
		apply_timeout(bulk);
}

unsigned long GetTimeout(void)
{
	return timeout_ms;
}

void SetOpenTimeout(unsigned long timeout)
{
	open_timeout_ms = timeout;
}

unsigned long BytesAvailable(void)
{
	int count = 0;

	if (bulk < 0 || ioctl(bulk, FIONREAD, &count) != 0)
		return 0;
	return (unsigned long)count;
}

unsigned long Available(void)
{
	return BytesAvailable();
}

unsigned long GetLastStatus(void)
{
	return last_status;
}

static int find_lock(const char *port)
{
	int i;

	for (i = 0; i < MAX_LOCKS; i++)
		if (locks[i].port[0] != '\0' && strcmp(locks[i].port, port) == 0)
			return i;
	return -1;
}

static int expired(int i)
{
	struct timespec now;

	clock_gettime(CLOCK_MONOTONIC, &now);
	return now.tv_sec > locks[i].expires.tv_sec
		|| (now.tv_sec == locks[i].expires.tv_sec && now.tv_nsec >= locks[i].expires.tv_nsec);
}

int ExclusiveBulkCheckPermission(const char *port, const char *key)
{
	int i = find_lock(port);

	return i < 0 || expired(i) || strcmp(locks[i].key, key) == 0;
}

int ExclusiveBulkLock(const char *port, const char *key, unsigned long duration)
{
	int i = find_lock(port), j;

	if (i >= 0 && !expired(i) && strcmp(locks[i].key, key) != 0)
		return 0;
	for (j = 0; i < 0 && j < MAX_LOCKS; j++)
		if (locks[j].port[0] == '\0' || expired(j))
			i = j;
	if (i < 0 || strlen(port) >= sizeof locks[i].port || strlen(key) >= sizeof locks[i].key)
		return 0;
	strcpy(locks[i].port, port);
	strcpy(locks[i].key, key);
	clock_gettime(CLOCK_MONOTONIC, &locks[i].expires);
	locks[i].expires.tv_sec += (time_t)(duration / 1000);
	locks[i].expires.tv_nsec += (long)(duration % 1000) * 1000000L;
	if (locks[i].expires.tv_nsec >= 1000000000L) {
		locks[i].expires.tv_sec++;
		locks[i].expires.tv_nsec -= 1000000000L;
	}
	return 1;
}

int ExclusiveBulkUnlock(const char *port, const char *key)
{
	int i = find_lock(port);

	if (i < 0 || strcmp(locks[i].key, key) != 0)
		return 0;
	locks[i].port[0] = '\0';
	return 1;
}

void *OpenInterrupt(const char *port)
{
	int fd = connect_address(port);

	if (fd < 0) {
		fail();
		return NULL;
	}
	if (interrupt_channel >= 0)
		close(interrupt_channel);
	interrupt_channel = fd;
	ok();
	return &interrupt_channel;
}

int WaitForInterruptEvent(void *interruptEvent)
{
	unsigned char event;
	struct timeval none = { 0, 0 };
	int fd = interruptEvent ? *(int *)interruptEvent : -1;

	if (fd < 0)
		return 0;
	setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &none, sizeof none);
	return recv(fd, &event, 1, 0) == 1;
}

int CancelInterrupt(void)
{
	return interrupt_channel >= 0 && shutdown(interrupt_channel, SHUT_RDWR) == 0;
}

int CloseInterrupt(void)
{
	if (interrupt_channel < 0)
		return 0;
	close(interrupt_channel);
	interrupt_channel = -1;
	return 1;
}
