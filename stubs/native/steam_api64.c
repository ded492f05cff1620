/* Stand-in for Steam's steam_api64 library: exactly the flat functions the mod's SteamTransport
   imports. Who we are and who our friends are come from settings in the environment:
     BMP_STEAM_ID       our Steam id (64-bit); unset means Steam is not logged on
     BMP_STEAM_NAME     our persona name
     BMP_STEAM_FRIENDS  our friends, "id=name" separated by commas
     BMP_STEAM_APPID    the app we play (480 when unset); friends play it too
   P2P packets travel over loopback UDP to the process of the friend they are sent to: the
   process of Steam id N listens on port 28000 + N % 1000. Each datagram carries the sender's id
   and the channel ahead of the data. A packet from someone whose session we have not accepted
   waits until we accept it, as with Steam. */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define PORT_BASE 28000
#define MAX_FRIENDS 64
#define MAX_ACCEPTED 64
#define MAX_WAITING 1024
#define MAX_PACKET 65507
#define HEADER 12

typedef struct { uint64_t gameId; uint32_t gameIp; uint16_t gamePort; uint16_t queryPort; uint64_t lobbyId; } FriendGameInfo;
typedef struct { uint64_t from; int32_t channel; uint32_t size; uint8_t *data; } Packet;

static int ready;
static uint64_t self_id;
static char self_name[128] = "Player";
static uint32_t app_id = 480;
static uint64_t friend_ids[MAX_FRIENDS];
static char friend_names[MAX_FRIENDS][128];
static int friend_count;
static uint64_t accepted[MAX_ACCEPTED];
static int accepted_count;
static Packet waiting[MAX_WAITING];
static int waiting_count;
static int sock = -1;

/* The interfaces are only handles here; each one's address is what the accessor returns. */
static char user_iface, friends_iface, networking_iface, utils_iface;

static uint16_t PortOf(uint64_t id) { return (uint16_t)(PORT_BASE + id % 1000); }

static void Start(void)
{
    const char *id = getenv("BMP_STEAM_ID"), *name = getenv("BMP_STEAM_NAME");
    const char *friends = getenv("BMP_STEAM_FRIENDS"), *app = getenv("BMP_STEAM_APPID");
    struct sockaddr_in at = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };

    if (ready) return;
    ready = 1;
    if (app) app_id = (uint32_t)strtoul(app, NULL, 10);
    if (name) snprintf(self_name, sizeof self_name, "%s", name);
    for (const char *p = friends; p && *p && friend_count < MAX_FRIENDS;)
    {
        const char *end = strchr(p, ','), *eq = strchr(p, '=');
        size_t len = end ? (size_t)(end - p) : strlen(p);
        friend_ids[friend_count] = strtoull(p, NULL, 10);
        if (eq && eq < p + len) snprintf(friend_names[friend_count], sizeof friend_names[0], "%.*s", (int)(p + len - eq - 1), eq + 1);
        if (friend_ids[friend_count] != 0) friend_count++;
        p = end ? end + 1 : NULL;
    }
    if (!id || !(self_id = strtoull(id, NULL, 10))) return;

    sock = socket(AF_INET, SOCK_DGRAM | SOCK_NONBLOCK, 0);
    at.sin_port = htons(PortOf(self_id));
    if (sock < 0 || bind(sock, (struct sockaddr *)&at, sizeof at) != 0)
    {
        fprintf(stderr, "[steam] can't listen on UDP port %u: %s\n", PortOf(self_id), strerror(errno));
        self_id = 0;
    }
}

void *SteamAPI_SteamUser_v020(void) { Start(); return &user_iface; }
void *SteamAPI_SteamFriends_v017(void) { Start(); return &friends_iface; }
void *SteamAPI_SteamNetworking_v006(void) { Start(); return &networking_iface; }
void *SteamAPI_SteamUtils_v009(void) { Start(); return &utils_iface; }

uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; return self_id; }
uint32_t SteamAPI_ISteamUtils_GetAppID(void *self) { (void)self; return app_id; }
const char *SteamAPI_ISteamFriends_GetPersonaName(void *self) { (void)self; return self_name; }

int32_t SteamAPI_ISteamFriends_GetFriendCount(void *self, int32_t flags) { (void)self; (void)flags; return friend_count; }

uint64_t SteamAPI_ISteamFriends_GetFriendByIndex(void *self, int32_t index, int32_t flags)
{
    (void)self; (void)flags;
    return index >= 0 && index < friend_count ? friend_ids[index] : 0;
}

static int FriendIndex(uint64_t id)
{
    for (int i = 0; i < friend_count; i++)
        if (friend_ids[i] == id) return i;
    return -1;
}

const char *SteamAPI_ISteamFriends_GetFriendPersonaName(void *self, uint64_t friendId)
{
    int i = FriendIndex(friendId);
    (void)self;
    return i < 0 ? "" : friend_names[i];
}

/* Every friend plays the same app as we do. */
bool SteamAPI_ISteamFriends_GetFriendGamePlayed(void *self, uint64_t friendId, FriendGameInfo *info)
{
    (void)self;
    memset(info, 0, sizeof *info);
    if (FriendIndex(friendId) < 0) return false;
    info->gameId = app_id;
    return true;
}

bool SteamAPI_ISteamNetworking_SendP2PPacket(void *self, uint64_t remote, const void *data, uint32_t size, int32_t sendType, int32_t channel)
{
    static uint8_t out[HEADER + MAX_PACKET];
    struct sockaddr_in to = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK), .sin_port = htons(PortOf(remote)) };
    (void)self; (void)sendType;
    if (sock < 0 || size > MAX_PACKET || remote == 0) return false;
    memcpy(out, &self_id, 8);
    memcpy(out + 8, &channel, 4);
    memcpy(out + HEADER, data, size);
    return sendto(sock, out, HEADER + size, 0, (struct sockaddr *)&to, sizeof to) == (ssize_t)(HEADER + size);
}

static bool Accepted(uint64_t id)
{
    for (int i = 0; i < accepted_count; i++)
        if (accepted[i] == id) return true;
    return false;
}

/* Everything that has arrived joins the waiting packets, the oldest dropped past the limit. */
static void Drain(void)
{
    static uint8_t in[HEADER + MAX_PACKET];
    ssize_t got;
    while (sock >= 0 && (got = recv(sock, in, sizeof in, 0)) >= HEADER)
    {
        Packet p = { .size = (uint32_t)(got - HEADER) };
        memcpy(&p.from, in, 8);
        memcpy(&p.channel, in + 8, 4);
        if (!(p.data = malloc(p.size ? p.size : 1))) break;
        memcpy(p.data, in + HEADER, p.size);
        if (waiting_count == MAX_WAITING)
        {
            free(waiting[0].data);
            memmove(waiting, waiting + 1, sizeof(Packet) * (MAX_WAITING - 1));
            waiting_count--;
        }
        waiting[waiting_count++] = p;
    }
}

/* The oldest packet on the channel from someone accepted, or -1. */
static int Next(int32_t channel)
{
    Drain();
    for (int i = 0; i < waiting_count; i++)
        if (waiting[i].channel == channel && Accepted(waiting[i].from)) return i;
    return -1;
}

bool SteamAPI_ISteamNetworking_IsP2PPacketAvailable(void *self, uint32_t *size, int32_t channel)
{
    int i = Next(channel);
    (void)self;
    *size = i < 0 ? 0 : waiting[i].size;
    return i >= 0;
}

bool SteamAPI_ISteamNetworking_ReadP2PPacket(void *self, void *dest, uint32_t destSize, uint32_t *size, uint64_t *remote, int32_t channel)
{
    int i = Next(channel);
    (void)self;
    if (i < 0) return false;
    *size = waiting[i].size;
    *remote = waiting[i].from;
    memcpy(dest, waiting[i].data, waiting[i].size < destSize ? waiting[i].size : destSize);
    free(waiting[i].data);
    memmove(waiting + i, waiting + i + 1, sizeof(Packet) * (size_t)(waiting_count - i - 1));
    waiting_count--;
    return true;
}

bool SteamAPI_ISteamNetworking_AcceptP2PSessionWithUser(void *self, uint64_t remote)
{
    (void)self;
    if (remote == 0) return false;
    if (!Accepted(remote) && accepted_count < MAX_ACCEPTED) accepted[accepted_count++] = remote;
    return true;
}

/* The session ends: the user's packets wait for a new acceptance again. */
bool SteamAPI_ISteamNetworking_CloseP2PChannelWithUser(void *self, uint64_t remote, int32_t channel)
{
    (void)self; (void)channel;
    for (int i = 0; i < accepted_count; i++)
        if (accepted[i] == remote)
        {
            accepted[i] = accepted[--accepted_count];
            return true;
        }
    return false;
}
