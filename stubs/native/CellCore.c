/*
 * Stand-in for the phone's connection manager (CellCore.dll). Connections always succeed;
 * the detailed status reports this machine's IPv4 address (not loopback where another
 * exists) as one Wi-Fi connection, its address a sockaddr_in as on the phone (family, port, address).
 */
#include <stdint.h>
#include <string.h>
#include <ifaddrs.h>
#include <netinet/in.h>
#include <arpa/inet.h>

typedef struct { int32_t Data1; int16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { int16_t w[8]; } SYSTEMTIME;
typedef struct { uint8_t b1, b2, b3, b4; int32_t i32; int64_t i64; } SOCKADDR_STORAGE;
typedef struct { uint32_t cIPAddr; SOCKADDR_STORAGE IPAddr; } CONNMGR_CONNECTION_IPADDR;
typedef struct {
	void *pNext;
	int32_t dwVer, dwParams, dwType, dwSubtype, dwFlags, dwSecure;
	GUID guidDestNet, guidSourceNet;
	uint16_t *szDescription, *szAdapterName;
	int32_t dwConnectionStatus;
	SYSTEMTIME LastConnectTime;
	int32_t dwSignalQuality;
	CONNMGR_CONNECTION_IPADDR *pIPAddr;
} CONNMGR_CONNECTION_DETAILED_STATUS;

static uint16_t description[] = { 'W', 'i', '-', 'F', 'i', 0 };
static uint16_t adapter[16];
static CONNMGR_CONNECTION_IPADDR ipAddr;

int ConnMgrMapURL(const char *url, GUID *network, int passZero)
{
	memset(network, 0, sizeof *network);
	return 0;
}

int ConnMgrEstablishConnectionSync(void *info, void **handle, uint32_t timeout, int32_t *status)
{
	*handle = (void *)1;
	*status = 0x10; /* Connected */
	return 0;
}

int ConnMgrReleaseConnection(void *handle, int cache)
{
	return 0;
}

int ConnMgrQueryDetailedStatus(CONNMGR_CONNECTION_DETAILED_STATUS *status, int32_t *size)
{
	struct ifaddrs *list, *i;
	struct sockaddr_in *found = NULL;
	const char *name = "lo";
	size_t k;
	if (*size < (int32_t)sizeof *status) {
		*size = sizeof *status;
		return 122; /* ERROR_INSUFFICIENT_BUFFER */
	}
	if (getifaddrs(&list) != 0) return 1;
	for (i = list; i != NULL; i = i->ifa_next) {
		if (i->ifa_addr == NULL || i->ifa_addr->sa_family != AF_INET) continue;
		if (found == NULL || (strcmp(name, "lo") == 0 && strcmp(i->ifa_name, "lo") != 0)) {
			found = (struct sockaddr_in *)i->ifa_addr;
			name = i->ifa_name;
		}
	}
	memset(status, 0, sizeof *status);
	status->dwType = 2;
	status->dwSubtype = 2;
	status->dwConnectionStatus = 0x10;
	status->dwSignalQuality = -1;
	status->szDescription = description;
	for (k = 0; k < 15 && name[k]; k++) adapter[k] = (uint16_t)name[k];
	adapter[k] = 0;
	status->szAdapterName = adapter;
	if (found != NULL) {
		ipAddr.cIPAddr = 1;
		memcpy(&ipAddr.IPAddr, found, sizeof *found);
		status->pIPAddr = &ipAddr;
	}
	freeifaddrs(list);
	return 0;
}
