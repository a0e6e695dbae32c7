/*
 * Keeps the chests picked by the last Locate and, until the deadline passes, draws a box and a
 * name-and-distance label over each one. Locate sets the list and the deadline from the
 * LocateSeconds setting. Tick empties the list once Time.time reaches the deadline. Draw runs in
 * the GUI pass and projects each chest through the main camera.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ItemPull;

// After Locate: outlines and distance labels on the chests that hold the selected result, for Locate / Duration seconds.
internal sealed class ChestLocator {
  private readonly ItemPullPlugin plugin;
  private readonly List<Container> chests = new();
  private float until;

  internal ChestLocator(ItemPullPlugin plugin) => this.plugin = plugin;

  // Replaces what an earlier Locate showed.
  internal void Locate(IEnumerable<Container> targets) {
    chests.Clear();
    chests.AddRange(targets);
    until = Time.time + plugin.LocateSeconds.Value;
  }

  internal void Tick() {
    if (chests.Count > 0 && Time.time >= until) Clear();
  }

  internal void Clear() => chests.Clear();

  internal void Draw() {
    var camera = Camera.main;
    var player = Player.m_localPlayer;
    if (chests.Count == 0 || !camera || !player) return;
    foreach (var chest in chests) {
      if (!chest) continue;
      var point = camera.WorldToScreenPoint(chest.transform.position);
      // A point with z at or below zero is behind the camera, so it gets no box.
      if (point.z <= 0f) continue;
      // Screen space counts y up from the bottom and GUI rects count y down from the top, so y is
      // flipped.
      var y = Screen.height - point.y;
      GUI.Box(new Rect(point.x - 40f, y - 40f, 80f, 80f), "");
      GUI.Label(new Rect(point.x - 80f, y + 44f, 160f, 24f), Localization.instance.Localize(chest.m_name) + " " +
          Mathf.RoundToInt(Vector3.Distance(player.transform.position, chest.transform.position)) + " m");
    }
  }
}
