/*
 * Message type bytes carried in each packet header, grouped into ranges: session control from 1 to
 * 10, scene control from 20 to 23, and gameplay from 30 up. Role holds the local session state.
 */
namespace BrutalistickMP.Core;

public enum MsgType : byte
{
    Hello = 1,
    JoinRequest = 2,
    JoinAccept = 3,
    JoinDeny = 4,
    Leave = 5,
    Ping = 6,
    Pong = 7,
    PlayerJoined = 8,
    PlayerLeft = 9,
    Pose = 10,

    HostScene = 20,
    LoadMission = 21,
    SelectScene = 22,
    RestartScene = 23,

    /// <summary>
    /// FirstGameplay shares 30 with EnemySpawn. Session hands every type at or above it to
    /// GameMessage rather than handling it itself.
    /// </summary>
    FirstGameplay = 30,
    EnemySpawn = 30,
    EnemyDespawn = 31,
    EnemyStates = 32,
    EnemyDied = 33,
    WaveState = 34,
    EnemyBulletFx = 35,
    EnemyShot = 36,
    PlayerHit = 37,
    ContinueMission = 38,

    EnemyDamage = 50,
    EnemyBullet = 51,
    EnemyImpulse = 52,
    EnemyResync = 53,

    ItemSpawn = 60,
    ItemStates = 61,
    ItemOwner = 62,
    ItemDespawn = 63,
    PlayerShot = 64,
    PvpHit = 65,
    EnemySlice = 66,
    EnemyGrab = 67,
    GrabHands = 68,
    EnemySpawnRequest = 69,
}

public enum Role : byte
{
    Idle = 0,
    Host = 1,
    Looking = 2,
    Joining = 3,
    Client = 4,
}
