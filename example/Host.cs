/*
 * Drives the plugin from the console. Start sets BepInEx's config folder, loads WolfRidingPlugin
 * through the Chainloader, starts StandInGame and steps the engine once, then Loaded prints the
 * settings, texts, tack items, recipes and Harmony patches that resulted. Each later input line
 * goes through Execute, which splits it into words, lets Run pick a handler by the first word,
 * turns any exception into one printed line and steps the engine. Handlers share Target, which
 * spawn sets and Need hands out, and the InventoryGui instance, whose recipe list and open
 * container carry over from station to craft and from interact to store.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Gameplay;

namespace WolfRiding.Example
{
    // The host's part: loads the plugin, starts the stand-in game and plays the player's actions.
    public static class Host
    {
        /// <summary>
        /// Set by Start from the Chainloader; Set and Loaded read its Config, so nothing may use it
        /// before Start has run.
        /// </summary>
        public static BaseUnityPlugin Plugin { get; private set; }

        // The creature the last spawn made; status, hit, tame and aim work on it.
        public static GameObject Target { get; private set; }

        /// <summary>
        /// Read afresh on each use rather than cached, so every handler acts on the current
        /// Player.m_localPlayer.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        public static void Start(string configFolder)
        {
            // Set before the plugin loads, because a BepInEx plugin builds its config file under
            // this folder when it is constructed.
            Paths.ConfigPath = configFolder;
            Plugin = Chainloader.LoadPlugin(typeof(WolfRidingPlugin).Assembly.Location);
            // One engine step after the game starts lets the new objects run Start, so Loaded sees
            // a finished setup.
            StandInGame.Start();
            EngineLoop.Step();
            Loaded();
        }

        // What loaded: the config file, the tack items, the recipes and the patches.
        private static void Loaded()
        {
            var cfg = Plugin.Config.ConfigFilePath;
            var lines = File.ReadAllLines(cfg);
            // A setting is a non-empty line that is not a comment and holds " = "; for example
            // "Speed = 1.5" counts, while "## Speed" and "[Riding]" do not.
            var settings = lines.Where(l => l.Length > 0 && !l.StartsWith("#") && l.Contains(" = ")).ToList();
            // Sections are the lines starting with "[", descriptions the ones starting with "## ",
            // counted over the whole file.
            Console.WriteLine($"config: {cfg}, {settings.Count} settings in {lines.Count(l => l.StartsWith("["))} sections, {lines.Count(l => l.StartsWith("## "))} described");
            // Walks the file in order, so each setting prints under its own section header.
            foreach (var l in lines.Where(l => l.StartsWith("[") || settings.Contains(l))) Console.WriteLine("  " + l);

            // The plugin's texts in both languages, e.g. the saddle's name and the mount's hint.
            var language = Localization.instance.GetSelectedLanguage();
            // The selected language is saved first and restored after the loop, so later commands
            // keep the player's language instead of ending on German.
            foreach (var l in new[] { "English", "German" })
            {
                Localization.instance.SetLanguage(l);
                // Localize replaces each $ token inside the one string, so the three texts print
                // joined by " | ".
                Console.WriteLine($"texts ({l}): {Localization.instance.Localize("$wt_saddle | $wt_barding_heavy | $wt_tt_use")}");
            }
            Localization.instance.SetLanguage(language);

            foreach (var kind in Items.Kinds)
            {
                var prefab = Items.Prefab(kind);
                // A kind without a prefab prints one line and the loop goes on to the next kind.
                if (prefab == null) { Console.WriteLine($"item {kind}: missing"); continue; }
                var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                // Inactive children count too, and filters without a mesh are dropped so the
                // vertex sum never reads a null mesh.
                var meshes = prefab.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh != null).ToList();
                var box = prefab.GetComponent<BoxCollider>();
                // Asks for an icon at qualities 1 to 4 and keeps those that exist; the size
                // printed is the first one's.
                var icons = Enumerable.Range(1, 4).Select(q => Items.Icon(kind, q)).Where(i => i != null).ToList();
                Console.WriteLine($"item {prefab.name}: {shared.m_name} \"{Lang.L(shared.m_name)}\", weight {shared.m_weight}, max quality {shared.m_maxQuality}, " +
                                  $"model {meshes.Count} parts {meshes.Sum(m => m.sharedMesh.vertexCount)} vertices, box {box.center} {box.size}, " +
                                  $"{icons.Count} icons" + (icons.Count > 0 ? $" {icons[0].rect.width}x{icons[0].rect.height}" : ""));
            }

            // Only the plugin's recipes, picked out by their name prefix.
            var recipes = ObjectDB.instance.m_recipes.Where(r => r.name.StartsWith("Recipe_WolfRiding_")).ToList();
            Console.WriteLine($"recipes: {recipes.Count}");
            // GetAmount(1) gives each resource's amount for crafting the item new, at quality 1.
            foreach (var r in recipes)
                Console.WriteLine($"  {r.name} at {(r.m_craftingStation != null ? r.m_craftingStation.name : "-")}:{r.m_minStationLevel}: " +
                                  string.Join(", ", r.m_resources.Select(q => q.m_resItem.name + " x" + q.GetAmount(1))));

            // Keeps the methods where the plugin's GUID is among the patch owners, so patches made
            // by others are left out.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(WolfRidingPlugin.PluginGuid)).ToList();
            Console.WriteLine($"patched: {patched.Count} methods: " + string.Join(", ", patched.Select(m => m.DeclaringType.Name + "." + m.Name)));
        }

        // One command of the player; a mistyped one prints one line and the game goes on.
        public static void Execute(string line)
        {
            // Words are split on spaces and tabs with empty entries dropped: "spawn  Wolf 2" gives
            // [spawn, Wolf, 2], and a[0] is the command.
            var a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # return before the engine step, so they let no
            // time pass.
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            try
            {
                // Errors from handlers reach the catch: a missing word gives
                // IndexOutOfRangeException, a bad number FormatException, and Need an
                // InvalidOperationException when nothing is spawned.
                if (!Run(a[0], a)) Console.WriteLine($"unknown command: {line}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{a[0]}: {e.Message}");
            }
            // RPCs, Start and a frame of Update follow every action.
            EngineLoop.Step();
        }

        private static bool Run(string command, string[] a)
        {
            // Each case returns true once handled; arguments are positional with defaults for the
            // optional ones, e.g. "give X 3" is quality 3, amount 1.
            switch (command)
            {
                case "spawn": Spawn(a[1], a.Length > 2 ? Int(a[2]) : 0); return true;
                case "tame": Need().GetComponent<Tameable>().Tame(); Console.WriteLine($"{Name(Target)} is tame"); return true;
                case "give": Give(a[1], a.Length > 2 ? Int(a[2]) : 1, a.Length > 3 ? Int(a[3]) : 1); return true;
                // The three numbers are an offset in the target's own space, so "aim 0 1 1" looks
                // one unit above and one ahead of the target, turned and scaled with it.
                case "aim": Aim(Need().transform.TransformPoint(new Vector3(Float(a[1]), Float(a[2]), Float(a[3])))); return true;
                case "hover": Hover(); return true;
                case "use": Use(a[1]); return true;
                case "interact": Interact(a.Length > 1 && a[1] == "alt"); return true;
                case "station": Station(a[1], a.Length > 2 ? Int(a[2]) : 1); return true;
                case "craft": Craft(Int(a[1]), a.Length > 2 ? Int(a[2]) : 1); return true;
                case "store": Store(a[1], a.Length > 2 ? Int(a[2]) : 1); return true;
                case "close": InventoryGui.instance.Hide(); Console.WriteLine("panel closed"); return true;
                case "control": Control(a.Skip(1).ToArray()); return true;
                case "wait": EngineLoop.Advance(Float(a[1])); Console.WriteLine($"{a[1]} s pass"); return true;
                case "hit": Hit(Float(a[1]), a.Length > 2 ? a[2] : "slash"); return true;
                case "tooltip": Tooltip(a[1], a.Length > 2 ? Int(a[2]) : 1); return true;
                // The words after the key are rejoined with single spaces, so a value may hold
                // spaces, though runs of spaces shrink to one.
                case "set": Set(a[1], string.Join(" ", a.Skip(2))); return true;
                case "language": Localization.instance.SetLanguage(a[1]); Console.WriteLine($"language: {Localization.instance.GetSelectedLanguage()}"); return true;
                case "status": Status(); return true;
                case "inventory": foreach (var i in Me.GetInventory().GetAllItems()) Console.WriteLine("  " + Item(i)); return true;
                case "ground": Ground(); return true;
                // Unknown words return false, and Execute then prints the whole line as unknown.
                default: return false;
            }
        }

        private static void Spawn(string prefabName, int stars)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { Console.WriteLine($"unknown prefab: {prefabName}"); return; }
            // The copy stands three metres ahead along the player's forward, turned a quarter turn
            // to the player's left.
            var p = Me.transform;
            // Across the player's view, its left flank towards the player.
            Target = UnityEngine.Object.Instantiate(prefab, p.position + p.forward * 3f, p.rotation * Quaternion.Euler(0f, -90f, 0f));
            var character = Target.GetComponent<Character>();
            // Stars are added on top of level 1: "spawn Wolf 2" sets level 3; zero stars, or a
            // target without Character, keeps the prefab's level.
            if (character != null && stars > 0) character.SetLevel(stars + 1);
            Console.WriteLine($"spawned {Name(Target)}" + (character != null ? $" level {character.GetLevel()}" : "") +
                              (Target.GetComponent<WolfGear>() != null ? ", fitted for tack" : ", no tack support"));
            var collider = Target.GetComponent<Collider>();
            // Aiming at the collider's centre, or half a metre above the pivot without one, puts
            // the creature under the view for the next hover, use or interact.
            Aim(collider != null ? collider.bounds.center : Target.transform.position + Vector3.up * 0.5f);
        }

        private static void Give(string prefabName, int quality, int amount)
        {
            // Checked against ObjectDB first, so an unknown name prints a line instead of reaching
            // AddItem.
            if (ObjectDB.instance.GetItemPrefab(prefabName) == null) { Console.WriteLine($"unknown prefab: {prefabName}"); return; }
            // Variant 0, and the player is recorded as crafter; a null result means the inventory
            // had no room.
            var item = Me.GetInventory().AddItem(prefabName, amount, quality, 0, Me.GetPlayerID(), Me.GetPlayerName(), false, false);
            Console.WriteLine(item != null ? "given: " + Item(item) : "no room for " + prefabName);
        }

        // The player looks at the point, and the camera behind the eye follows.
        private static void Aim(Vector3 point)
        {
            // The direction is taken from the camera's offset eye, not the player's head, so the
            // hover ray from the camera passes through the point; the step lets the view settle
            // before the next command.
            Me.SetLookDir((point - GameCamera.instance.GetOffsetedEyePos()).normalized, 0f);
            EngineLoop.Step();
            Console.WriteLine($"aiming at {point}");
        }

        private static GameObject Hovered()
        {
            // Only the hovered object is kept; the second result is discarded.
            Me.FindHoverObject(out var hover, out _);
            return hover;
        }

        private static void Hover()
        {
            var hover = Hovered();
            // The Hoverable is looked up through the parents because the hit may be a child
            // collider; newlines become " | " so the text stays on one line.
            var text = hover != null ? hover.GetComponentInParent<Hoverable>()?.GetHoverText() : null;
            Console.WriteLine(hover == null ? "hovering nothing" : $"hovering {hover.name}: {text?.Replace("\n", " | ")}");
        }

        private static void Use(string prefabName)
        {
            // The first stack whose drop prefab has that name; items without a drop prefab never
            // match.
            var item = Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName);
            if (item == null) { Console.WriteLine($"no {prefabName} in the inventory"); return; }
            // A smaller item count after UseItem is reported as the item having left the
            // inventory.
            var before = Me.GetInventory().NrOfItems();
            Me.UseItem(Me.GetInventory(), item, false);
            Console.WriteLine($"used {prefabName} on {Hovered()?.name ?? "nothing"}" + (Me.GetInventory().NrOfItems() < before ? ", it left the inventory" : ", still in the inventory"));
        }

        /// <summary>
        /// Only plain E dismounts; Shift+E while riding skips that and goes on to the hovered
        /// object.
        /// </summary>
        private static void Interact(bool alt)
        {
            // E while riding dismounts.
            if (!alt && Me.GetDoodadController() != null)
            {
                Me.StopDoodadControl();
                Console.WriteLine("dismounted");
                return;
            }
            var hover = Hovered();
            if (hover == null) { Console.WriteLine("nothing to interact with"); return; }
            Me.Interact(hover, false, alt);
            // A step after Interact lets any panel the interaction opened show before its state is
            // read below.
            EngineLoop.Step();
            // The open container's name printed here is what Store needs: Store only works while a
            // container shows in this line.
            Console.WriteLine($"{(alt ? "Shift+E" : "E")} on {hover.name}" + (Me.IsRiding() ? ", riding" : "") +
                              (InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer != null ? $", {Lang.L(InventoryGui.instance.m_currentContainer.m_name)} open" : ""));
        }

        private static void Station(string prefabName, int level)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null || prefab.GetComponent<CraftingStation>() == null) { Console.WriteLine($"unknown station: {prefabName}"); return; }
            var p = Me.transform;
            // Placed two metres to the player's right, facing the same way.
            var station = UnityEngine.Object.Instantiate(prefab, p.position + p.right * 2f, p.rotation).GetComponent<CraftingStation>();
            station.m_level = level;
            // The player uses the station before the list is read, so Recipes shows what this
            // station offers.
            station.Interact(Me, false, false);
            Console.WriteLine($"at {prefabName} level {station.GetLevel()}:");
            Recipes();
        }

        private static void Recipes()
        {
            var gui = InventoryGui.instance;
            // The list is rebuilt before reading, and its 1-based numbering here is what Craft
            // takes.
            gui.UpdateCraftingPanel();
            for (var n = 0; n < gui.m_availableRecipes.Count; n++)
            {
                var row = gui.m_availableRecipes[n];
                // Upgrades cost what the next quality needs: an item at q2 shows the resources for
                // q3, and a new item those for q1.
                var quality = row.ItemData != null ? row.ItemData.m_quality + 1 : 1;
                Console.WriteLine($"  {n + 1}. {row.Recipe.name} " + (row.ItemData != null ? $"upgrade q{row.ItemData.m_quality} -> q{quality}" : "new") +
                                  $": {string.Join(", ", row.Recipe.m_resources.Select(r => r.m_resItem.name + " x" + r.GetAmount(quality)))}" +
                                  (row.CanCraft ? "" : " (missing)"));
            }
        }

        private static void Craft(int n, int times)
        {
            var gui = InventoryGui.instance;
            // Checked against the list from the last Recipes call, made by station or an earlier
            // craft.
            if (n < 1 || n > gui.m_availableRecipes.Count) { Console.WriteLine($"no entry {n}"); return; }
            var row = gui.m_availableRecipes[n - 1];
            // These GUI fields are what DoCrafting reads, so they are set before it runs; more
            // than one time turns multi-crafting on.
            gui.m_craftRecipe = row.Recipe;
            gui.m_craftUpgradeItem = row.ItemData;
            gui.m_multiCrafting = times > 1;
            gui.m_multiCraftAmount = times;
            // Items are compared by their printed description, so a stack going from x5 to x3
            // shows as one line removed and one added; identical lines count once.
            var before = Me.GetInventory().GetAllItems().Select(Item).ToList();
            gui.DoCrafting(Me);
            var after = Me.GetInventory().GetAllItems().Select(Item).ToList();
            foreach (var gone in before.Except(after)) Console.WriteLine("  - " + gone);
            foreach (var made in after.Except(before)) Console.WriteLine("  + " + made);
            // Listed again because the resources and the missing marks change after crafting.
            Recipes();
        }

        private static void Store(string prefabName, int amount)
        {
            var container = InventoryGui.instance.m_currentContainer;
            // Works only while a container panel is open, e.g. after an interact that opened one.
            if (!InventoryGui.IsVisible() || container == null) { Console.WriteLine("no container open"); return; }
            var inv = Me.GetInventory();
            var moved = 0;
            // A copy of the matching stacks, since RemoveItem changes the inventory while the loop
            // runs.
            foreach (var item in inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName).ToList())
            {
                // Takes stacks in order until the amount is met: with 5 asked and stacks of 3 and
                // 4, it moves 3 and then 2.
                var take = Math.Min(item.m_stack, amount - moved);
                if (take <= 0) break;
                // A null from the container means it took nothing; the loop stops before removing
                // anything, so no items are lost.
                if (container.GetInventory().AddItem(prefabName, take, item.m_quality, item.m_variant, item.m_crafterID, item.m_crafterName, false, false) == null) break;
                // Removed only after the container accepted them, with quality, variant and
                // crafter carried over.
                inv.RemoveItem(item, take);
                moved += take;
            }
            Console.WriteLine($"stored {moved} {prefabName} in {Lang.L(container.m_name)}: {container.GetInventory().NrOfItems()} items");
        }

        private static void Control(string[] keys)
        {
            bool Has(string k) => keys.Contains(k);
            // Right minus left and forward minus back: "forward left" gives (-1, 0, 1), and two
            // opposite keys cancel to zero.
            var move = new Vector3((Has("right") ? 1f : 0f) - (Has("left") ? 1f : 0f), 0f, (Has("forward") ? 1f : 0f) - (Has("back") ? 1f : 0f));
            Me.SetWalk(Has("walk"));
            // Attack and secondary each fill two neighbouring arguments of SetControls.
            Me.SetControls(move, Has("attack"), Has("attack"), Has("secondary"), Has("secondary"), false, false, Has("jump"), false, Has("run"), false, false);
            // What the mount (or the player on foot) does with them.
            var gear = Me.GetDoodadController() is Sadle saddle ? WolfGear.Of(saddle) : null;
            // The body is the gear's Character when the doodad controller is a Sadle, else the
            // player on foot.
            var body = gear != null ? gear.Character : Me;
            // Vertical speed and the velocity along the body's forward axis; while riding, the
            // camera part shows the eye's offset from the rider's head.
            Console.WriteLine("controls: " + (keys.Length > 0 ? string.Join(" ", keys) : "none") + $"; {Name(body.gameObject)}" +
                              (body.InAttack() ? " attacks," : "") + (gear != null ? $" stamina {gear.Saddle.GetStamina():0.##}," : "") +
                              $" rising {body.GetVelocity().y:0.##} m/s, ahead {Vector3.Dot(body.GetVelocity(), body.transform.forward):0.##} m/s" +
                              (gear != null ? $"; camera eye {GameCamera.instance.GetOffsetedEyePos() - Me.GetHeadPoint()} off the rider's head" : ""));
        }

        private static void Hit(float amount, string type)
        {
            var character = Need().GetComponent<Character>();
            var hit = new HitData { m_point = Target.transform.position };
            // The damage type names a field: "hit 30 fire" sets m_fire to 30, and a word with no
            // such field stops before any damage.
            var field = typeof(HitData.DamageTypes).GetField("m_" + type);
            if (field == null) { Console.WriteLine($"unknown damage type: {type}"); return; }
            // DamageTypes is a struct, so the value is boxed, changed through reflection and
            // unboxed back; SetValue on hit.m_damage itself would change only a temporary copy.
            object damage = hit.m_damage;
            field.SetValue(damage, amount);
            hit.m_damage = (HitData.DamageTypes)damage;
            var before = character.GetHealth();
            character.Damage(hit);
            // A step lets the damage and any death take effect before health is read again.
            EngineLoop.Step();
            // Target compares as null once Unity destroys it, so a removed body also reads as
            // dead.
            Console.WriteLine(Target == null || character == null || character.IsDead()
                ? $"{amount} {type}: it dies"
                : $"{amount} {type}: health {before:0.##} -> {character.GetHealth():0.##} (took {before - character.GetHealth():0.##})");
        }

        private static void Tooltip(string prefabName, int quality)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) { Console.WriteLine($"unknown prefab: {prefabName}"); return; }
            var item = prefab.GetComponent<ItemDrop>().m_itemData;
            Console.WriteLine(Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, quality, false, 1f, -1, false)));
            // The prefab's own item data is changed so GetIcon picks that quality's icon, then set
            // back to 1; later uses of the prefab's data would otherwise see the raised quality.
            item.m_quality = quality;
            Console.WriteLine($"icon: {(item.GetIcon() != null ? item.GetIcon().name + " #" + item.GetIcon().GetInstanceID() : "none")}");
            item.m_quality = 1;
        }

        private static void Set(string key, string value)
        {
            // SetSerialized returns false for a key with no setting; checking the value text is
            // left to it.
            if (!Plugin.Config.SetSerialized(key, value)) { Console.WriteLine($"no setting {key}"); return; }
            Console.WriteLine($"{key} = {value}");
        }

        private static void Status()
        {
            var character = Need().GetComponent<Character>();
            var tame = Target.GetComponent<Tameable>();
            // Null-conditional reads let a target without Character print empty level and health
            // instead of failing.
            Console.WriteLine($"{Name(Target)} level {character?.GetLevel()}, health {character?.GetHealth():0.##}/{character?.GetMaxHealth():0.##}" +
                              (tame != null ? (tame.IsTamed() ? ", tame" : ", wild") : ""));
            var gear = Target.GetComponent<WolfGear>();
            if (gear == null) { Console.WriteLine("  no tack support"); return; }
            var s = gear.Stats;
            Console.WriteLine($"  tack: {gear.Kind} q{gear.Quality}, shown {gear.ShownKind} q{gear.ShownQuality}");
            // Health and speed are fractions shown as percents: 0.25 prints as "25 %".
            Console.WriteLine($"  stats: rideable {s.Rideable}, mount stamina {s.MountStamina}, armour {s.Armor}, health +{s.HealthBonus * 100f:0.#} %, speed {s.SpeedModifier * 100f:0.#} %, fire {s.FireResistant}, bags {s.BagWidth}x{s.BagHeight}");
            Console.WriteLine($"  saddle: {(gear.Saddle.gameObject.activeSelf ? "on" : "off")}, stamina {gear.Saddle.GetStamina():0.##}/{gear.Saddle.GetMaxStamina():0.##}" +
                              (gear.IsRidden ? ", ridden" : "") + $", speed {character.GetVelocity().magnitude:0.##} m/s at {Target.transform.position}");
            var bags = gear.Bags.GetInventory();
            // What the wolf's ZDO holds, read back as a fresh container would load it.
            var saved = new Inventory("", null, bags.m_width, bags.m_height);
            // The fresh inventory is sized like the live bags so the loaded items fit the same
            // grid; a ZDO with no stored items leaves it empty and prints "none".
            var data = gear.NView.GetZDO().GetByteArray(ZDOVars.s_items);
            if (data != null) saved.Load(new ZPackage(data));
            Console.WriteLine($"  bags: {bags.m_width}x{bags.m_height}, {bags.NrOfItems()} items" + (gear.BagsOpen ? ", open" : "") +
                              $"; in the ZDO: {(saved.NrOfItems() > 0 ? string.Join(", ", saved.GetAllItems().Select(Item)) : "none")}");
            // The current fed duration is printed next to gear.BaseFedDuration, with the appetite
            // factor before them.
            Console.WriteLine($"  appetite: x{gear.Appetite:0.###}, a meal lasts {tame.m_fedDuration:0.#} s of {gear.BaseFedDuration:0.#}" + (tame.IsHungry() ? ", hungry" : ", fed"));
            // Rigid parts are listed by the name of the object two levels above each renderer,
            // once per name.
            var rigid = Target.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name == "WolfRiding_Part").ToList();
            var shells = Target.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name.StartsWith("WolfRiding_")).ToList();
            var lod = Target.GetComponentInChildren<LODGroup>();
            // Counts the plugin's renderers in the first LOD level only; 0 when there is no
            // LODGroup.
            var inLod = lod != null ? lod.GetLODs()[0].renderers.Count(r => r != null && r.name.StartsWith("WolfRiding_")) : 0;
            Console.WriteLine($"  look: {rigid.Count} rigid parts on " + string.Join(", ", rigid.Select(r => r.transform.parent.parent.name).Distinct()) +
                              $"; {shells.Count} cloth shells " + string.Join(", ", shells.Select(r => r.name + " " + r.sharedMesh.vertexCount + " vertices, " + r.bones.Length + " bones")) +
                              $"; {inLod} of them in the LOD group");
        }

        private static void Ground()
        {
            // Only drops active in the hierarchy, in no set order.
            foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.gameObject.activeInHierarchy))
                Console.WriteLine($"  {Item(drop.m_itemData)} at {drop.transform.position}");
        }

        /// <summary>
        /// Also throws once the spawned object was destroyed, since Unity then compares it as null;
        /// Execute prints the message.
        /// </summary>
        private static GameObject Need() => Target != null ? Target : throw new InvalidOperationException("no target: spawn one first");

        private static string Name(GameObject go) => Utils.GetPrefabName(go);

        /// <summary>
        /// One line per item; Craft compares these strings to find what changed, so any field added
        /// here shows in its diff.
        /// </summary>
        private static string Item(ItemDrop.ItemData i) =>
            $"{(i.m_dropPrefab != null ? i.m_dropPrefab.name : "?")} \"{Lang.L(i.m_shared.m_name)}\" q{i.m_quality} x{i.m_stack}" +
            (string.IsNullOrEmpty(i.m_crafterName) ? "" : $" by {i.m_crafterName}");

        private static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Parsed invariantly, so "0.5" reads the same on any system locale, and "0,5" fails with a
        /// FormatException that Execute prints.
        /// </summary>
        private static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    }
}
