/*
 * Stand-in for HandShareUSB.dll, the Palm USB driver library of a device.
 * It lets a handheld (stubs/Handheld, "Handheld.exe --usb") attach over a
 * loopback socket: it listens on 127.0.0.1 at the port in the environment
 * variable HANDSHARE_USB_PORT (6869 when unset).  Mono loads it as
 * libHandShareUSB.so for [DllImport("HandShareUSB.dll")].
 * Only the functions that src/Remote/USB.cs calls are here.
 */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <sys/socket.h>

static int listenFd = -1;
static int connFd = -1;
static int running = 0;

static void closeFd(int *fd)
{
	int f = *fd;
	*fd = -1;
	if (f >= 0) {
		shutdown(f, SHUT_RDWR);
		close(f);
	}
}

int usbStartIni(void)
{
	struct sockaddr_in addr;
	const char *port = getenv("HANDSHARE_USB_PORT");
	int on = 1;

	if (running)
		return -1;		/* USB library already started */
	listenFd = socket(AF_INET, SOCK_STREAM, 0);
	if (listenFd < 0)
		return -3;
	setsockopt(listenFd, SOL_SOCKET, SO_REUSEADDR, &on, sizeof(on));
	memset(&addr, 0, sizeof(addr));
	addr.sin_family = AF_INET;
	addr.sin_port = htons(port != NULL ? atoi(port) : 6869);
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	if (bind(listenFd, (struct sockaddr *) &addr, sizeof(addr)) < 0 || listen(listenFd, 1) < 0) {
		closeFd(&listenFd);
		return -5;		/* Another process is using the USB port */
	}
	running = 1;
	return 0;
}

int usbRestart(void)
{
	closeFd(&connFd);
	return 0;
}

void usbStop(void)
{
	running = 0;
	closeFd(&connFd);
	closeFd(&listenFd);
}

int usbAccept(void)
{
	int fd;

	if (!running || listenFd < 0)
		return 0;
	fd = accept(listenFd, NULL, NULL);
	if (fd < 0)
		return 0;
	if (!running) {
		close(fd);
		return 0;
	}
	connFd = fd;
	return 1;
}

void usbDisconnect(void)
{
	closeFd(&connFd);
}

int usbIsRunning(void)
{
	return running;
}

int usbIsConnected(void)
{
	return connFd >= 0;
}

int usbRead(unsigned char *buf, int offset, int maxLength)
{
	int n;

	if (connFd < 0)
		return -1;
	do {
		n = recv(connFd, buf + offset, maxLength, 0);
	} while (n < 0 && errno == EINTR);
	return n;
}

int usbWrite(unsigned char *buf, int offset, int length, int push)
{
	int sent = 0, n;

	while (connFd >= 0 && sent < length) {
		n = send(connFd, buf + offset + sent, length - sent, MSG_NOSIGNAL);
		if (n < 0) {
			if (errno == EINTR)
				continue;
			return -1;
		}
		sent += n;
	}
	return sent;
}

int usbStartHotSync(void)
{
	return 0;
}

int usbStopHotSync(void)
{
	return 0;
}
