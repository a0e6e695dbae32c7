/*
 * Sorts items into named deposit groups and ranks chests as destinations for a stack. Each group
 * is a pair of config entries, a name and an item list, seeded from the standard or biome
 * defaults, and there are five more blank custom groups. Editing those entries or the biome toggle
 * sets a dirty flag. The next GroupOf call then recompiles the match rules and starts caching each
 * item's group again. Rank and Destinations use GroupOf to accept a chest that already holds the
 * exact item, or a chest whose every item falls in the stack's group, and they list exact matches
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ItemPull;

internal sealed class DepositGroups
{
    /// <summary>
    /// Default category groups. Each Items string is a comma list of prefab IDs, where * is a
    /// wildcard and type:X selects every item of that ItemType. Order matters because the first
    /// matching group wins, so an item matched by several lists lands in the earliest one.
    /// </summary>
    internal static readonly (string Name, string Items)[] StandardDefaults =
    {
        ("Wood", "Wood, FineWood, RoundLog, ElderBark, YggdrasilWood, Blackwood, Frostwood"),
        ("Stone and Minerals", "Stone, Flint, Obsidian, Crystal, BlackMarble, Grausten, SulfurStone, Ice, StoneRock"),
        ("Ore and Scrap", "CopperOre, CopperScrap, TinOre, IronOre, IronScrap, BronzeScrap, SilverOre, BlackMetalScrap, FlametalOre, FlametalOreNew, GoldOre"),
        ("Metal Bars", "Copper, Tin, Bronze, Iron, Silver, BlackMetal, Flametal, FlametalNew, Gold"),
        ("Hides and Leather", "LeatherScraps, DeerHide, TrollHide, WolfPelt, LoxPelt, ScaleHide, AskHide, BjornHide, MooseHide, SealHide, Leatherstraps"),
        ("Creature Materials", "BoneFragments, Feathers, Entrails, Bloodbag, Chitin, GreydwarfEye, WolfFang, WolfClaw, FreezeGland, Ooze, OozeMork, Needle, Root, Carapace, Bilebag, Mandible, CharredBone, AskBladder, MorgenHeart, MorgenSinew, BonemawSerpentScale, BonemawSerpentTooth, SerpentScale, BjornPaw, MoleClaws, MooseSinew, ElakingHairBundle, WolfHairBundle, GiantBloodSack, HatefulBlood"),
        ("Seeds and Planting", "*Seeds, FirCone, FirConeFrost, PineCone, Acorn, AncientSeed, QueenBee, AsksvinEgg"),
        ("Cooking Ingredients", "RawMeat, DeerMeat, NeckTail, FishRaw, FishAnglerRaw, type:Fish, WolfMeat, LoxMeat, SerpentMeat, HareMeat, ChickenMeat, ChickenEgg, BugMeat, AsksvinMeat, VoltureMeat, VoltureEgg, BoneMawSerpentMeat, BjornMeat, MooseMeat, SealBlubber, RottenMeat, Larva, Raspberry, Blueberries, Cloudberry, Lingonberry, Vineberry, Carrot, Turnip, Onion, Poteitr, Kale, Oat, OatFlour, Barley, BarleyFlour, Honey, Dandelion, Thistle, Mushroom, MushroomBlue, MushroomYellow, MushroomBzerker, MushroomSmokePuff, MushroomJotunPuffs, MushroomMagecap, RoyalJelly, Sap, Fiddleheadfern, FreshSeaweed, Spice*, BreadDough, LoxPieUncooked, FishAndBreadUncooked, HoneyGlazedChickenUncooked, MagicallyStuffedShroomUncooked, MeatPlatterUncooked, MisthareSupremeUncooked, BakedPoteitrUncooked, KaleChipsUncooked, OvenPancakeUncooked, PiquantPieUncooked, RoastedCrustPieUncooked, VikingCupcakeUncooked"),
        ("Mead Bases", "MeadBase*, BarleyWineBase"),
        ("Mead and Potions", "Mead*, BarleyWine, Pukeberries"),
        ("Prepared Food", "type:Consumable, Feast*_Material"),
        ("Textiles and Fibres", "Flax, LinenThread, JuteRed, JuteBlue, NornThread, CuredSquirrelHamstring, CandleWick"),
        ("Fuel and Resin", "Coal, Resin, Tar, CharcoalResin, FrozenFuel, MemorialCoal"),
        ("Valuables", "Coins, Amber, AmberPearl, Ruby, SilverNecklace, AncientCoin, AncientGemstone*"),
        ("Trophies", "type:Trophy, Trophy*"),
        ("Tools and Utility", "type:Tool, type:Utility, type:Trinket, type:Torch, Pickaxe*, FishingRod, KnifeButcher, Saddle*, Tankard*, Lantern*, GrapplingHook, BarberKit"),
        ("Weapons and Shields", "type:OneHandedWeapon, type:TwoHandedWeapon, type:TwoHandedWeaponLeft, type:Bow, type:Shield"),
        ("Ammunition", "type:Ammo, type:AmmoNonEquipable, Arrow*, Bolt*, Bomb*, TurretBolt*, FishingBait*"),
        ("Armour and Clothing", "type:Helmet, type:Chest, type:Legs, type:Hands, type:Shoulder"),
        ("Special Materials", "SurtlingCore, BlackCore, MoltenCore, FrostCore, ShieldCore, Eitr, Softtissue, Wisp, Guck, YmirRemains, Thunderstone, HardAntler, DragonTear, DragonEgg, WitheredBone, GoblinTotem, YagluthDrop, QueenDrop, FaderDrop, FrozenKingDrop, FaderEmber, Gemstone*, DvergrNeedle, DvergrKey*, CryptKey, Chain, BronzeNails, IronNails, MechanicalSpring, SharpeningStone, Ectoplasm, Voidplasm, CelestialFeather, WrithanRoots, CrownJewel, BloodGoldKey, Dyrnwyn*Fragment, HildirKey*, Bell*, Mold*, Orb*, PowderedDragonEgg"),
    };

    /// <summary>
    /// Used instead of StandardDefaults when UseBiomeGroups is on, with the same term syntax and
    /// the same first-match order. For example, DeerStew appears under both Meadows and Black
    /// Forest, so it groups as Meadows.
    /// </summary>
    internal static readonly (string Name, string Items)[] BiomeDefaults =
    {
        ("Meadows", "Wood, FineWood, Stone, Flint, Resin, Coal, LeatherScraps, DeerHide, RawMeat, DeerMeat, NeckTail, Raspberry, Mushroom, Honey, Dandelion, QueenBee, BeechSeeds, BirchSeeds, Acorn, HardAntler, TrophyBoar, TrophyDeer, TrophyNeck, TrophyEikthyr, ArmorRags*, ArmorLeather*, HelmetLeather, CapeDeerHide, ArrowWood, ArrowFlint, ArrowFire, AxeStone, AxeFlint, KnifeFlint, SpearFlint, Club, Bow, ShieldWood*, Hammer, Hoe, CookedMeat, CookedDeerMeat, NeckTailGrilled, BoarJerky, DeerStew, MinceMeatSauce, MeadBaseHealthMinor, MeadHealthMinor, FeastMeadows_Material"),
        ("Black Forest", "RoundLog, CopperOre, CopperScrap, Copper, TinOre, Tin, Bronze, BronzeScrap, BronzeNails, TrollHide, BoneFragments, GreydwarfEye, Blueberries, Carrot, CarrotSeeds, MushroomYellow, Thistle, FirCone, PineCone, AncientSeed, SurtlingCore, TrophyGreydwarf*, TrophyForestTroll, TrophySkeleton, TrophySkeletonHildir, TrophyGhost, TrophyTheElder, CryptKey, ArmorBronze*, ArmorTrollLeather*, HelmetBronze, HelmetTrollLeather, CapeTrollHide, AtgeirBronze, AxeBronze, MaceBronze, SwordBronze, SpearBronze, PickaxeBronze, KnifeCopper, ShieldBronzeBuckler, BowFineWood, Cultivator, CarrotSoup, QueensJam, DeerStew, SpiceForests, FeastBlackforest_Material"),
        ("Swamp", "ElderBark, IronOre, IronScrap, Iron, IronNails, Entrails, Bloodbag, Ooze, Root, Chain, Guck, Turnip, TurnipSeeds, WitheredBone, TrophyAbomination, TrophyBlob, TrophyDraugr*, TrophyLeech, TrophySkeletonPoison, TrophySurtling, TrophyWraith, TrophyBonemass, Wishbone, ArmorIron*, ArmorRoot*, HelmetIron, HelmetRoot, AtgeirIron, AxeIron, Battleaxe, MaceIron, SwordIron, PickaxeIron, ShieldIron*, ShieldBanded, BowHuntsman, SledgeIron, ArrowIron, ArrowPoison, BombOoze, Sausages, BlackSoup, TurnipStew, MeadBasePoisonResist, MeadPoisonResist, FeastSwamps_Material"),
        ("Mountains", "SilverOre, Silver, Obsidian, Crystal, WolfPelt, WolfFang, WolfClaw, WolfHairBundle, WolfMeat, FreezeGland, Onion, OnionSeeds, DragonEgg, DragonTear, JuteRed, TrophyWolf, TrophyHatchling, TrophyFenring, TrophyCultist*, TrophyUlv, TrophySGolem, TrophyDragonQueen, ArmorWolf*, ArmorFenring*, HelmetDrake, HelmetFenring, CapeWolf, BowDraugrFang, BattleaxeCrystal, SwordSilver, MaceSilver, KnifeSilver, ShieldSilver, SpearWolfFang, FistFenrirClaw, ArrowSilver, ArrowObsidian, ArrowFrost, WolfJerky, WolfMeatSkewer, OnionSoup, Eyescream, MeadBaseFrostResist, MeadFrostResist, SpiceMountains, FeastMountains_Material"),
        ("Plains", "BlackMetalScrap, BlackMetal, LoxPelt, LoxMeat, Needle, Tar, Flax, LinenThread, Barley, BarleyFlour, Cloudberry, GoblinTotem, YagluthDrop, TrophyDeathsquito, TrophyLox, TrophyGoblin*, TrophyGrowth, ArmorPadded*, ArmorLox*, HelmetPadded, HelmetLox, CapeLinen, CapeLox, AtgeirBlackmetal, AxeBlackMetal, KnifeBlackMetal, SwordBlackmetal, MaceNeedle, ShieldBlackmetal*, ArrowNeedle, BarleyWine, BarleyWineBase, Bread, BreadDough, LoxPie, LoxPieUncooked, BloodPudding, FishWraps, SaddleLox, SpicePlains, FeastPlains_Material"),
        ("Mistlands", "YggdrasilWood, BlackMarble, BlackCore, Eitr, Softtissue, Wisp, Sap, Carapace, Bilebag, Mandible, ScaleHide, HareMeat, BugMeat, RoyalJelly, MushroomJotunPuffs, MushroomMagecap, DvergrNeedle, DvergrKey*, JuteBlue, QueenDrop, TrophySeeker*, TrophyGjall, TrophyTick, TrophyHare, TrophyDvergr, ArmorCarapace*, ArmorMageChest, ArmorMageLegs, HelmetCarapace, HelmetMage, CapeFeather, Demister, PickaxeBlackMetal, BowSpineSnap, CrossbowArbalest, StaffFireball, StaffIceShards, StaffShield, StaffSkeleton, AtgeirHimminAfl, THSwordKrom, KnifeSkollAndHati, SwordMistwalker, ShieldCarapace*, SpearCarapace, SledgeDemolisher, ArrowCarapace, BoltBone, BoltIron, BoltBlackmetal, BoltCarapace, BombBile, FishAndBread*, MisthareSupreme*, SeekerAspic, Salad, MushroomOmelette, YggdrasilPorridge, MeadEitr*, MeadBaseEitr*, SpiceMistlands, FeastMistlands_Material"),
        ("Ashlands", "Blackwood, Grausten, SulfurStone, Flametal*, AskHide, AskBladder, AsksvinMeat, AsksvinEgg, VoltureMeat, VoltureEgg, CharredBone, Charredskull, CharredCogwheel, MorgenHeart, MorgenSinew, BonemawSerpentScale, BonemawSerpentTooth, BoneMawSerpentMeat, Fiddleheadfern, Vineberry, MoltenCore, ShieldCore, Gemstone*, FaderDrop, FaderEmber, Dyrnwyn*Fragment, TrophyAsksvin, TrophyCharred*, TrophyVolture, TrophyMorgen, TrophyBonemawSerpent, TrophyFallenValkyrie, TrophyFader, ArmorFlametal*, ArmorAshlands*, ArmorMage*_Ashlands, HelmetFlametal, HelmetAshlandsMediumHood, HelmetMage_Ashlands, CapeAsh, CapeAsksvin, SaddleAsksvin, AxeBerzerkr*, SwordNiedhogg*, THSwordSlayer*, MaceEldner*, SpearSplitner*, BowAshlands*, CrossbowRipper*, StaffClusterbomb, StaffGreenRoots, StaffLightning, StaffRedTroll, ShieldFlametal*, ArrowCharred, BoltCharred, BombLava, BombSiege, PiquantPie*, RoastedCrustPie*, ScorchingMedley, SizzlingBerryBroth, SparklingShroomshake, MashedMeat, FierySvinstew, SpiceAshlands, FeastAshlands_Material"),
        ("Deep North", "Frostwood, Ice, FrostCore, FrozenFuel, Gold, GoldOre, BjornHide, BjornPaw, BjornMeat, MooseHide, MooseSinew, MooseMeat, SealHide, SealBlubber, Kale, KaleSeeds, Oat, OatSeeds, OatFlour, Poteitr, PoteitrSeeds, Lingonberry, MushroomSmokePuff, MushroomBzerker, FirConeFrost, GlowWorm, CelestialFeather, GiantBloodSack, HatefulBlood, NornThread, ElakingHairBundle, CuredSquirrelHamstring, Ectoplasm, Voidplasm, WrithanRoots, FrozenKingDrop, ArmorDeepNorth*, ArmorBerserker*, ArmorGold*, HelmetDN*, HelmetBerserker*, CapeDeepNorth*, TrophyBjorn*, TrophyMoose, TrophySeal, TrophyMole, TrophyFrostTroll, TrophyJotun*, TrophyElaking, TrophyWrithan, TrophyBarka, TrophyBlob_Frost, TrophyBlob_Morkhalla, *Gold*, IceShoes, IceSkates, SaddleMoose, Scythe, Shovel, Lantern_DN, StaffFrostOrbs*, StaffOrbofAhri*, StaffSpiritCaller*, StaffThunderBlood*, FistBjorn*, BakedPoteitr*, KaleChips*, MooseKebab, PulledBear, SealSoup, MeatballsMashedPoteitr, OatmealLingonberryJam, OvenPancake*, Pancakes, SmokedMooseMeat, VikingCupcake*, Lingondricka, OatMilk, ShocklateSmoothie, SpiceDeepNorth, FeastDeepNorth_Material"),
        ("Ocean", "type:Fish, FishRaw, FishAnglerRaw, FishCooked, FishSoup, SmokedFish, SerpentMeat, SerpentMeatCooked, SerpentStew, SerpentScale, Chitin, TrophySerpent, FishingRod, FishingBait*, SpearChitin, KnifeChitin, ShieldSerpentscale, FreshSeaweed, SpiceOceans, FeastOceans_Material"),
    };

    /// <summary>
    /// Enabled and ApplyToMiddleClick are read directly in Rank on each call, so unlike
    /// UseBiomeGroups they need no dirty hook.
    /// </summary>
    internal readonly BepInEx.Configuration.ConfigEntry<bool> Enabled;
    internal readonly BepInEx.Configuration.ConfigEntry<bool> UseBiomeGroups;
    internal readonly BepInEx.Configuration.ConfigEntry<bool> ApplyToMiddleClick;
    /// <summary>
    /// These lists keep the config-backed groups in their default order. Rebuild always walks
    /// Custom first, then either Biomes or Standard.
    /// </summary>
    internal readonly List<Group> Standard = new();
    internal readonly List<Group> Biomes = new();
    internal readonly List<Group> Custom = new();

    private readonly ItemPullPlugin plugin;
    /// <summary>
    /// Starts true so the first GroupOf call compiles the rules. Every SettingChanged handler
    /// hooked up in the constructor sets it again.
    /// </summary>
    private bool dirty = true;
    /// <summary>
    /// Compiled groups in priority order, each holding the group Id and one predicate per valid
    /// term. An item belongs to the group if any of its predicates accepts it.
    /// </summary>
    private readonly List<(string Id, Func<ItemDrop.ItemData, bool>[] Rules)> rules = new();
    /// <summary>
    /// Per-item cache of the group Id, keyed by prefab name, shared name and item type. A null
    /// value records that no group matched, so misses are cached too. Rebuild clears it.
    /// </summary>
    private readonly Dictionary<(string Prefab, string Name, ItemDrop.ItemData.ItemType Type), string?> itemGroups = new();

    internal DepositGroups(ItemPullPlugin plugin)
    {
        this.plugin = plugin;
        var cfg = plugin.Config;
        Enabled = cfg.Bind("12 - Grouping", "Enabled", true, "Allow deposits into chests containing other items in the same group. False restores exact-item-only deposits.");
        UseBiomeGroups = cfg.Bind("12 - Grouping", "UseBiomeGroups", false, "Use biome lists instead of standard categories. Grouping must be enabled. Custom groups apply in either mode. Biomes describe item origin/progression, not chest location.");
        ApplyToMiddleClick = cfg.Bind("12 - Grouping", "ApplyToMiddleClick", true, "Use group routing for the single-stack deposit shortcut too. False keeps that shortcut exact-item-only; Deposit All still uses Grouping / Enabled.");
        // Section ids number groups from 01 in list order; for example, the third standard default
        // becomes "Groups.03 Ore and Scrap". That id also serves as the group's identity in the
        // compiled rules.
        foreach (var g in StandardDefaults) Standard.Add(new Group(cfg, $"Groups.{Standard.Count + 1:00} {g.Name}", g.Name, g.Items));
        foreach (var g in BiomeDefaults) Biomes.Add(new Group(cfg, $"BiomeGroups.{Biomes.Count + 1:00} {g.Name}", g.Name, g.Items));
        // Five custom slots start with a blank name and item list, so Rebuild skips them until a
        // user fills them in.
        for (var i = 1; i <= 5; i++) Custom.Add(new Group(cfg, $"CustomGroups.{i:00}", "", ""));
        // Any change to a group's name or items, or to the biome toggle, invalidates the compiled
        // rules. The rebuild itself waits until the next GroupOf call.
        foreach (var group in Standard.Concat(Biomes).Concat(Custom))
        {
            group.Name.SettingChanged += (_, _) => dirty = true;
            group.Items.SettingChanged += (_, _) => dirty = true;
        }
        UseBiomeGroups.SettingChanged += (_, _) => dirty = true;
    }

    /// <summary>
    /// Returns the Id of the first active group that has a matching term, or null if none does. A
    /// result of null is cached as well, so later calls for the same item skip the rule scan.
    /// </summary>
    internal string? GroupOf(ItemDrop.ItemData item)
    {
        // This must run before the cache lookup: Rebuild also empties itemGroups, and without it
        // stale entries would survive a settings change.
        if (dirty) Rebuild();
        var key = (PrefabName(item), item.m_shared.m_name, item.m_shared.m_itemType);
        if (itemGroups.TryGetValue(key, out var cached)) return cached;
        string? found = null;
        foreach (var rule in rules)
        {
            // Rules are in priority order, so the loop stops at the first group that matches and
            // never tries later groups.
            if (rule.Rules.Any(match => match(item))) { found = rule.Id; break; }
        }
        itemGroups[key] = found;
        return found;
    }

    /// <summary>
    /// Compiles the active groups into predicates. Custom groups go first so they override the
    /// defaults, followed by only the biome list or only the standard list, depending on
    /// UseBiomeGroups.
    /// </summary>
    private void Rebuild()
    {
        // Both lists are emptied so that nothing compiled under the previous mode or settings
        // remains, and dirty is cleared before compiling.
        rules.Clear(); itemGroups.Clear(); dirty = false;
        foreach (var g in Custom.Concat(UseBiomeGroups.Value ? Biomes : Standard))
        {
            // A blank name disables a group even when its item list is filled.
            if (string.IsNullOrWhiteSpace(g.Name.Value)) continue;
            var matchers = new List<Func<ItemDrop.ItemData, bool>>();
            // Terms may be separated by commas or semicolons. Each term is trimmed and empty
            // pieces are dropped, so "Wood, ,Stone;" yields just Wood and Stone.
            foreach (var term in g.Items.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0))
            {
                if (term.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
                {
                    // The type name is parsed case-insensitively. IsDefined rejects numeric text
                    // such as type:99, which TryParse would otherwise accept as an undefined
                    // value. Unknown type names add no predicate and are ignored without error.
                    if (Enum.TryParse<ItemDrop.ItemData.ItemType>(term.Substring(5), true, out var type) && Enum.IsDefined(typeof(ItemDrop.ItemData.ItemType), type))
                        matchers.Add(item => item.m_shared.m_itemType == type);
                }
                else
                {
                    // The term is escaped so that only * acts as a wildcard: Escape turns it into
                    // \*, which is then replaced with .*. The anchors force a whole-name match, so
                    // Trophy* becomes ^Trophy.*$, which matches TrophyBoar but not ArmorTrophyX,
                    // and Dyrnwyn*Fragment needs both the prefix and the suffix.
                    var pattern = new Regex("^" + Regex.Escape(term).Replace("\\*", ".*") + "$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    // Tests both the prefab name and the shared item name, so a term may name
                    // either one, and matching ignores case.
                    matchers.Add(item => pattern.IsMatch(PrefabName(item)) || pattern.IsMatch(item.m_shared.m_name));
                }
            }
            // A group whose terms all failed to parse produces no rule at all, the same as a group
            // with a blank item list.
            if (matchers.Count > 0) rules.Add((g.Id, matchers.ToArray()));
        }
    }

    /// <summary>
    /// Gives the name used for matching and caching: the drop prefab's name with the "(Clone)"
    /// suffix of Unity instances removed. If the item has no drop prefab, it falls back to the
    /// shared name.
    /// </summary>
    internal static string PrefabName(ItemDrop.ItemData item)
    {
        if (!item.m_dropPrefab) return item.m_shared.m_name;
        return item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
    }

    /// <summary>
    /// Returns 0 for a chest that already holds the exact item, 1 for a non-empty chest whose items
    /// all share the stack's group, and -1 to reject the chest. batch separates Deposit All (true)
    /// from the single-stack shortcut (false).
    /// </summary>
    internal int Rank(Container chest, ItemDrop.ItemData item, bool batch)
    {
        var items = chest.GetInventory().GetAllItems();
        // Exact matches are accepted even when grouping is off or the item has no group.
        if (items.Any(new ItemKey(item).Matches)) return 0;
        // The empty-chest test matters because All on an empty list returns true, so without it
        // every empty chest would rank 1.
        if (!Enabled.Value || (!batch && !ApplyToMiddleClick.Value) || items.Count == 0) return -1;
        var group = GroupOf(item); if (group == null) return -1;
        // One item outside the group, or one with no group, rejects the whole chest. For example,
        // under standard groups a chest holding Wood and Stone refuses FineWood.
        return items.All(i => GroupOf(i) == group) ? 1 : -1;
    }

    /// <summary>
    /// Builds the list of chests the stack may go to, exact matches first. Returns null when there
    /// is no local player or when no chest qualifies.
    /// </summary>
    internal SearchResult? Destinations(ItemDrop.ItemData item, bool batch)
    {
        var player = Player.m_localPlayer; if (!player) return null;
        var result = new SearchResult { Key = new ItemKey(item), Name = Localization.instance.Localize(item.m_shared.m_name) };
        var ranked = new List<(Container chest, int rank)>();
        foreach (var chest in plugin.Search.Accessible(player))
        {
            // Load is called before Rank reads the chest's inventory.
            chest.Load();
            var rank = Rank(chest, item, batch);
            if (rank >= 0) ranked.Add((chest, rank));
        }
        // OrderBy is a stable sort, so within each rank the chests keep the order in which
        // Accessible returned them.
        result.Chests.AddRange(ranked.OrderBy(c => c.rank).Select(c => c.chest));
        return result.Chests.Count > 0 ? result : null;
    }

    /// <summary>
    /// One configurable group: its config section id plus its Name and Items entries.
    /// </summary>
    internal sealed class Group
    {
        internal readonly string Id;
        internal readonly BepInEx.Configuration.ConfigEntry<string> Name;
        internal readonly BepInEx.Configuration.ConfigEntry<string> Items;
        internal Group(BepInEx.Configuration.ConfigFile config, string section, string name, string items)
        {
            // The Id is the config section rather than the editable name. Renaming a group
            // therefore keeps its identity, and two groups with the same name stay distinct when
            // GroupOf results are compared.
            Id = section;
            Name = config.Bind(ItemPullPlugin.ConfigSection(section), "Name", name, "Editable group name. A blank name disables this group.");
            Items = config.Bind(ItemPullPlugin.ConfigSection(section), "Items", items, "Comma-separated prefab IDs (not translated names). Supports * wildcards and type:ItemType selectors. Blank disables the group. Custom groups take priority, then numbered active groups; first match wins.");
        }
    }
}
