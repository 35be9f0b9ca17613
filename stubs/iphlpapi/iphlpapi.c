/*
 * Stand-in for GetBestInterfaceEx of the Windows IP helper library (iphlpapi.dll), for the
 * plug-in under Mono on Linux (mapped in by the dllmap in Core.dll.config). It finds the index of
 * the interface that this machine's routing gives for an address: it connects a UDP socket to
 * the address, which sends nothing, and looks up the interface that holds the local address the
 * kernel chose. The address comes as the managed SocketAddress layout: family (2 or 23) in the
 * first two bytes, IPv4 address at offset 4, IPv6 address at offset 8. Returns 0 on success, a
 * Windows error code otherwise.
 * Build: gcc -shared -fPIC -o libiphlpapi.so iphlpapi.c
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERROR_INVALID_PARAMETER 87
#define ERROR_NETWORK_UNREACHABLE 1231
#define ERROR_NOT_FOUND 1168

uint32_t GetBestInterfaceEx(const uint8_t *destAddr, uint32_t *bestIfIndex)
{
    struct sockaddr_storage dest, local;
    socklen_t destLen, localLen = sizeof(local);
    int family = destAddr[0] | (destAddr[1] << 8);
    memset(&dest, 0, sizeof(dest));

    if (family == 2)
    {
        struct sockaddr_in *in4 = (struct sockaddr_in *)&dest;
        in4->sin_family = AF_INET;
        in4->sin_port = htons(53);
        memcpy(&in4->sin_addr, destAddr + 4, 4);
        destLen = sizeof(*in4);
    }
    else if (family == 23)
    {
        struct sockaddr_in6 *in6 = (struct sockaddr_in6 *)&dest;
        in6->sin6_family = AF_INET6;
        in6->sin6_port = htons(53);
        memcpy(&in6->sin6_addr, destAddr + 8, 16);
        destLen = sizeof(*in6);
    }
    else
    {
        return ERROR_INVALID_PARAMETER;
    }

    int s = socket(dest.ss_family, SOCK_DGRAM, 0);
    if (s < 0)
    {
        return ERROR_NETWORK_UNREACHABLE;
    }
    int routed = connect(s, (struct sockaddr *)&dest, destLen) == 0
        && getsockname(s, (struct sockaddr *)&local, &localLen) == 0;
    close(s);
    if (!routed)
    {
        return ERROR_NETWORK_UNREACHABLE;
    }

    struct ifaddrs *list, *ifa;
    uint32_t result = ERROR_NOT_FOUND;
    if (getifaddrs(&list) != 0)
    {
        return ERROR_NOT_FOUND;
    }
    for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
    {
        if (ifa->ifa_addr == NULL || ifa->ifa_addr->sa_family != local.ss_family)
        {
            continue;
        }
        int same = local.ss_family == AF_INET
            ? memcmp(&((struct sockaddr_in *)ifa->ifa_addr)->sin_addr, &((struct sockaddr_in *)&local)->sin_addr, 4) == 0
            : memcmp(&((struct sockaddr_in6 *)ifa->ifa_addr)->sin6_addr, &((struct sockaddr_in6 *)&local)->sin6_addr, 16) == 0;
        if (same)
        {
            *bestIfIndex = if_nametoindex(ifa->ifa_name);
            result = 0;
            break;
        }
    }
    freeifaddrs(list);
    return result;
}
