/*
 * Provides a Valheim Plus configuration type the plug-in can see, and a World base that starts the
 * host once, resets the world before each test and runs text commands while capturing console
 * output. Tests run one at a time because they share one static host, plug-in and scene.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Valheim Plus's configuration type, as its assembly has it; present and off unless a test turns it on.
namespace ValheimPlus.Configurations
{
    public class Configuration
    {
        /// <summary>
        /// Settable so a test can null it; the default instance has CraftFromChest off.
        /// </summary>
        public static Configuration Current { get; set; } = new();
        public CraftFromChestConfiguration CraftFromChest { get; set; } = new();
    }

    public class CraftFromChestConfiguration
    {
        public bool IsEnabled { get; set; }
    }
}

namespace ItemPull.Tests
{
    // The plug-in is loaded once per run, as the example loads it, in a temporary working folder.
    public abstract class World
    {
        protected static readonly Host Host;
        protected static readonly string StartLog;

        static World()
        {
            // Runs once. The temporary folder receives the settings files the plug-in writes and
            // the old.cfg that StartTests creates.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("itempull").FullName);
            Host host = null;
            // A static readonly field can't be assigned inside a lambda, so the local carries the
            // host out.
            StartLog = Capture(() => host = Host.Start());
            Host = host;
        }

        protected static ItemPullPlugin Plugin => ItemPullPlugin.Instance;

        // Each test starts with no chests or pieces, an empty inventory, the screen closed and the default settings.
        protected World()
        {
            Host.Player.m_buildPiece = null;
            Host.Player.transform.position = default;
            Host.Gui.Hide();
            Host.Gui.m_selectedRecipe = default;
            // Object.Destroy takes effect at the end of the frame, so the Frames(30) below lets
            // the chests and pieces go before the test begins.
            foreach (var chest in Host.Chests) UnityEngine.Object.Destroy(chest.gameObject);
            foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(piece.gameObject);
            Host.Chests.Clear();
            Host.Player.GetInventory().m_inventory.Clear();
            // Resets every entry, including shortcuts and custom groups, so values one test sets
            // do not leak into the next.
            foreach (var entry in Plugin.Config) entry.Value.BoxedValue = entry.Value.DefaultValue;
            Host.Frames(30);
        }

        protected static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(output);
            // Console.Out is restored in finally, so a throwing command doesn't leave output
            // redirected.
            try { action(); }
            finally { System.Console.SetOut(console); }
            return output.ToString();
        }

        protected static string Run(params string[] lines) => Capture(() => { foreach (var line in lines) Host.Execute(line); });

        protected static void SelectRecipe()
        {
            Host.Gui.m_selectedRecipe = new InventoryGui.RecipeDataPair(Host.Recipe, null);
            Host.Frames(1);
        }

        /// <summary>
        /// Counts by shared name; for example, "Wood" becomes "$item_wood". InChest numbers
        /// Host.Chests from 1.
        /// </summary>
        protected static int Count(Inventory inventory, string id) => inventory.CountItems("$item_" + id.ToLowerInvariant());
        protected static int InChest(int number, string id) => Count(Host.Chests[number - 1].GetInventory(), id);
        protected static int Carried(string id) => Count(Host.Player.GetInventory(), id);
        protected static ItemDrop.ItemData Slot(int x, int y) => Host.Player.GetInventory().GetItemAt(x, y);
    }
}
