/*
 * Stand-in for the game client's native library; the client itself is not rebuilt here.
 * Initialize trades function tables with the assistant, loads it as a plugin, plays the session
 * named by its arguments through the assistant's callbacks, printing every answer, and closes.
 * Its own functions, which the assistant calls, act on a small client state and print what they
 * were given. Lines it prints start with "client:".
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>

typedef struct {
    void (*InitializeFn)(void *clientBindings);
    void (*LoadPluginFn)(const char *pluginPath, unsigned int clientVersion, const char *assetsPath, void *sdlWindow);
    void (*TickFn)(void);
    void (*ClosingFn)(void);
    int (*PacketInFn)(unsigned char *data, int *length);
    int (*PacketOutFn)(unsigned char *data, int *length);
    int (*HotkeyFn)(int key, int mod, int pressed);
    void (*MouseFn)(int button, int wheel);
    int (*UpdatePlayerPosFn)(int x, int y, int z);
    void (*FocusGainedFn)(void);
    void (*FocusLostFn)(void);
    int (*SdlEventFn)(void *ev);
    void (*ConnectedFn)(void);
    void (*DisconnectedFn)(void);
    void (*CmdListFn)(void **list, int *len);
} HostBindings;

typedef struct {
    void (*CastSpellFn)(int index);
    char *(*GetClilocFn)(int cliloc, const char *args, int capitalize);
    short (*PacketLengthFn)(int id);
    int (*GetPlayerPositionFn)(int *x, int *y, int *z);
    int (*RequestMoveFn)(int dir, int run);
    int (*PluginRecvFn)(unsigned char *data, int *length);
    int (*PluginSendFn)(unsigned char *data, int *length);
    void (*SetWindowTitleFn)(const char *title);
    void *(*ReflectionCmdFn)(void *cmd);
} ClientBindings;

#define CLIENT_VERSION 0x07006603u /* 7.0.102.3 */

static int has_position;
static int player_x, player_y, player_z;

static void print_bytes(const unsigned char *data, int length)
{
    for (int i = 0; i < length; i++)
        printf("%02x", data[i]);
}

static void CastSpell(int index)
{
    printf("client: cast spell %d\n", index);
}

/* Returns the number and the args; capitalize uppercases the first letter. */
static char *GetCliloc(int cliloc, const char *args, int capitalize)
{
    static char text[256];
    snprintf(text, sizeof text, args && *args ? "cliloc %d %s" : "cliloc %d", cliloc, args);
    if (capitalize)
        text[0] = (char)toupper((unsigned char)text[0]);
    return text;
}

static short GetPacketLength(int id)
{
    static const struct { int id; short length; } lengths[] = {
        { 0x02, 7 }, { 0x06, 5 }, { 0x1b, 37 }, { 0x22, 3 }, { 0x2e, 15 }, { 0x73, 2 },
    };
    for (size_t i = 0; i < sizeof lengths / sizeof lengths[0]; i++)
        if (lengths[i].id == id)
            return lengths[i].length;
    return -1;
}

static int GetPlayerPosition(int *x, int *y, int *z)
{
    *x = player_x;
    *y = player_y;
    *z = player_z;
    return has_position;
}

/* Directions 0-7 run clockwise from north. */
static int RequestMove(int dir, int run)
{
    static const int dx[8] = { 0, 1, 1, 1, 0, -1, -1, -1 };
    static const int dy[8] = { -1, -1, 0, 1, 1, 1, 0, -1 };
    player_x += dx[dir & 7];
    player_y += dy[dir & 7];
    printf("client: move %d%s to %d,%d\n", dir, run ? " running" : "", player_x, player_y);
    return 1;
}

static int PluginRecv(unsigned char *data, int *length)
{
    printf("client: to client ");
    print_bytes(data, *length);
    printf("\n");
    return 1;
}

static int PluginSend(unsigned char *data, int *length)
{
    printf("client: to server ");
    print_bytes(data, *length);
    printf("\n");
    return 1;
}

static void SetWindowTitle(const char *title)
{
    printf("client: window title %s\n", title);
}

static ClientBindings client = {
    CastSpell, GetCliloc, GetPacketLength, GetPlayerPosition, RequestMove,
    PluginRecv, PluginSend, SetWindowTitle, NULL,
};

static void play_packet(int (*fn)(unsigned char *, int *), const char *name, const char *hex)
{
    unsigned char data[256];
    int length = 0;
    while (hex[0] && hex[1] && length < (int)sizeof data)
    {
        sscanf(hex, "%2hhx", &data[length++]);
        hex += 2;
    }
    int answer = fn(data, &length);
    printf("client: %s -> %d, ", name, answer);
    print_bytes(data, length);
    printf(" (%d)\n", length);
}

#define CALL(fn, ...) do { if (host->fn) host->fn(__VA_ARGS__); } while (0)

void Initialize(char **argv, int argc, HostBindings *host)
{
    setvbuf(stdout, NULL, _IONBF, 0);

    CALL(InitializeFn, &client);
    CALL(LoadPluginFn, "./plugin", CLIENT_VERSION, "./assets", NULL);

    for (int i = 0; i < argc; i++)
    {
        const char *arg = argv[i];
        int a, b, c;
        if (!strcmp(arg, "connect"))
            CALL(ConnectedFn);
        else if (!strcmp(arg, "disconnect"))
            CALL(DisconnectedFn);
        else if (!strcmp(arg, "tick"))
            CALL(TickFn);
        else if (!strcmp(arg, "focus"))
            CALL(FocusGainedFn);
        else if (!strcmp(arg, "blur"))
            CALL(FocusLostFn);
        else if (!strncmp(arg, "in:", 3) && host->PacketInFn)
            play_packet(host->PacketInFn, "in", arg + 3);
        else if (!strncmp(arg, "out:", 4) && host->PacketOutFn)
            play_packet(host->PacketOutFn, "out", arg + 4);
        else if (sscanf(arg, "key:%d:%d:%d", &a, &b, &c) == 3 && host->HotkeyFn)
            printf("client: key %d -> %d\n", a, host->HotkeyFn(a, b, c));
        else if (sscanf(arg, "mouse:%d:%d", &a, &b) == 2)
            CALL(MouseFn, a, b);
        else if (sscanf(arg, "pos:%d:%d:%d", &a, &b, &c) == 3)
        {
            has_position = 1;
            player_x = a;
            player_y = b;
            player_z = c;
            if (host->UpdatePlayerPosFn)
                printf("client: position -> %d\n", host->UpdatePlayerPosFn(a, b, c));
        }
        else if (!strcmp(arg, "sdl") && host->SdlEventFn)
        {
            unsigned char event[56] = { 0 };
            printf("client: sdl event -> %d\n", host->SdlEventFn(event));
        }
        else if (!strcmp(arg, "cmds") && host->CmdListFn)
        {
            void *list = NULL;
            int len = -1;
            host->CmdListFn(&list, &len);
            printf("client: commands -> %s, %d\n", list ? "list" : "none", len);
        }
    }

    CALL(ClosingFn);
}
