/*
 * Builds the status text on each Draw call and paints it in a box at the top-left of the window
 * with Unity's immediate-mode GUI, which draws only from inside an OnGUI pass. While Visible is
 * false nothing is built or drawn. The text moves through stages: no session yet, transport not
 * ready, then role, peers, heard hosts and sync counts. The echo line and key help always close
 * it.
 */
using System.Text;
using BrutalistickMP.Core;
using UnityEngine;

namespace BrutalistickMP;

/// <summary>
/// The status panel on the desktop window (F9): the session, who is in it and how far away, the
/// hosts heard, and what is being shared.
/// </summary>
internal sealed class DesktopOverlay {
    public bool Visible { get; set; }

    public void Draw(Session session, bool transportReady, bool echoOn) {
        if (!Visible) return;
        var text = new StringBuilder($"BrutalistickMP {MultiplayerMod.Version}\n");
        if (session == null) text.Append("Starting...\n");
        else if (!transportReady) text.Append("Waiting for Steam...\n");
        else {
            text.Append($"Role: {session.Role}");
            if (session.Role == Role.Client) text.Append($" on {Name(session, session.HostId)}");
            if (session.Role == Role.Joining) text.Append($" {Name(session, session.JoinTarget)}");
            text.Append('\n');
            foreach (var peer in session.Peers.Values)
                text.Append($"  {peer.Name}{(peer.Direct ? $" {peer.RttMs:F0} ms" : " (through the host)")}\n");
            foreach (var host in session.AvailableHosts)
                text.Append($"Host heard: {host.Name} {host.PlayerCount}/{host.MaxPlayers}{(host.Compatible ? "" : $" (incompatible, protocol v{host.Version})")}\n");
            text.Append($"Enemies shared: {EnemySync.SharedCount}, puppets: {EnemySync.PuppetCount}, items shared: {ItemSync.SharedCount}\n");
        }
        text.Append($"Echo test: {(echoOn ? "on" : "off")}\n");
        text.Append("F7 host/stop  F8 join/leave  F9 panel  F10 echo");

        var shown = text.ToString();
        // The box grows 18 pixels for each text line: five lines give a height of 20 + 5 × 18 =
        // 110.
        var area = new Rect(10, 10, 330, 20 + 18 * shown.Split('\n').Length);
        GUI.Box(area, "");
        GUI.Label(new Rect(area.x + 8, area.y + 6, area.width - 16, area.height - 12), shown);
    }

    /// <summary>
    /// Looks the id up among peers first, then among hosts heard, and shows the bare number when
    /// neither has it.
    /// </summary>
    private static string Name(Session session, ulong id)
        => session.Peers.TryGetValue(id, out var peer) ? peer.Name
            : session.AvailableHosts.FirstOrDefault(h => h.Id == id)?.Name ?? id.ToString();
}
