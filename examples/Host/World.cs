/*
 * Builds a small game scene with the Kitbag plug-in loaded through the chainloader, then turns
 * one-line text actions into player input and returns whatever the game printed. The constructor
 * registers item prefabs and localized words before the plug-in starts, gives the player a kit,
 * and places named chests into Chests. Those chests sit in a cart, on a ship, far away, owned by
 * another player, private, inside another's ward or controlled by another peer, and later actions
 * find them by name. Do hands each line to Step, which handles wait and die itself and runs every
 * other line through Act inside Frames.Run. Act maps verbs to keys, clicks, fields, grid cells and
 * pointer moves, or else to a console command. Every run is wrapped in Capture, so output comes
 * back as a string instead of being shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The game's part: a small world on the stand-in with Kitbag loaded, and the actions a
    /// player takes in it, each followed by a frame.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// MyPeer and FriendPeer are network uids, used as ZNet.m_uid and as network-object owners.
        /// Me and Other are player ids, used as piece creators, and Me is also the profile's id.
        /// </summary>
        public const long MyPeer = 1;
        public const long FriendPeer = 2;
        public const long Me = 1001;
        public const long Other = 2002;

        /// <summary>
        /// Chests are keyed by the names that actions type; graves are added as grave, grave2 and
        /// so on. An entry whose chest compares equal to null, as a destroyed Unity object does, is
        /// skipped by Find and Show.
        /// </summary>
        public readonly Dictionary<string, Container> Chests = new Dictionary<string, Container>();
        public Player Player { get; private set; }

        /// <summary>What was printed while the game started.</summary>
        public readonly string Started;

        /// <summary>
        /// Prefab turns each row into an ObjectDB prefab, and the constructor registers its name
        /// under item_ plus the lowercase id. stack is the max stack size, levels the max quality
        /// and styles the variant count. Describe prints a level only when levels is above 1 and a
        /// style only when styles is above 1, so ShieldWood is the only item that shows a style.
        /// </summary>
        private static readonly (string id, string name, ItemDrop.ItemData.ItemType type, int stack, int levels, int styles, float weight)[] Items =
        {
            ("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50, 1, 0, 2f),
            ("Stone", "Stone", ItemDrop.ItemData.ItemType.Material, 50, 1, 0, 2f),
            ("Resin", "Resin", ItemDrop.ItemData.ItemType.Material, 50, 1, 0, 0.3f),
            ("Flint", "Flint", ItemDrop.ItemData.ItemType.Material, 50, 1, 0, 1f),
            ("Raspberry", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 1, 0, 0.1f),
            ("ArrowWood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo, 100, 1, 0, 0.1f),
            ("TrophyDeer", "Deer trophy", ItemDrop.ItemData.ItemType.Trophy, 20, 1, 0, 2f),
            ("SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 0, 1.5f),
            ("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 0, 2f),
            ("ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, 1, 3, 3, 4f),
            ("Bow", "Crude bow", ItemDrop.ItemData.ItemType.Bow, 1, 4, 0, 1f),
            ("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, 1, 0, 2f),
            ("Torch", "Torch", ItemDrop.ItemData.ItemType.Torch, 1, 1, 0, 1f),
            ("HelmetLeather", "Leather helmet", ItemDrop.ItemData.ItemType.Helmet, 1, 4, 0, 1f),
            ("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 1, 4, 0, 5f),
            ("ArmorLeatherLegs", "Leather pants", ItemDrop.ItemData.ItemType.Legs, 1, 4, 0, 5f),
            ("CapeDeerHide", "Deer hide cape", ItemDrop.ItemData.ItemType.Shoulder, 1, 4, 0, 1f),
        };

        /// <summary>
        /// Counts deaths so each grave gets its own key: the first is grave, the second grave2.
        /// </summary>
        private int m_graves;

        /// <summary>Starts the game in that folder with the character whose file is <paramref name="character" />.</summary>
        public World(string gameFolder, string character = "astrid")
        {
            // Started therefore holds everything printed during setup, including the plug-in's log
            // lines and the first frame.
            Started = Capture(() =>
            {
                Frames.Clear();
                ZInput.pointerPosition = Vector3.zero;
                // The plug-in's config and log files live under GameRootPath/BepInEx, so this must
                // be set before Chainloader.Start creates the plug-in and its ConfigFile reads the
                // settings.
                Paths.GameRootPath = gameFolder;
                // The words are added before any UI exists, so $-keys resolve when the screen is
                // built. Item keys match Prefab's m_name, which is "$item_" plus the lowercase id.
                foreach (var word in new[] { ("piece_chest", "Chest"), ("piece_tombstone", "Grave"), ("inventory_takeall", "Take all"), ("inventory_stackall", "Stack all") }
                             .Concat(Items.Select(i => ("item_" + i.id.ToLowerInvariant(), i.name))))
                    Localization.instance.AddWord(word.Item1, word.Item2);

                // Console here is the game's global class, which C# prefers over the
                // System.Console brought in by using; every print in this file therefore names
                // System.Console. The next lines read ZNet.instance and Game.instance at once, so
                // these components must set their instance as they are added.
                new GameObject("_GameMain", typeof(ZNet), typeof(Game), typeof(ObjectDB), typeof(MessageHud), typeof(Console));
                ZNet.instance.m_uid = MyPeer;
                // global:: is needed because this class's own name, World, hides the game's world
                // type.
                ZNet.instance.m_world = new global::World { m_name = "Meadows", m_uid = 4242 };
                Game.instance.m_playerProfile = new PlayerProfile(character, "Astrid", Me);
                // Prefabs must be in ObjectDB before the plug-in starts and before Item looks them
                // up by id.
                foreach (var item in Items) ObjectDB.instance.m_items.Add(Prefab(item));
                // InventoryGui's Awake casts its transform to RectTransform, so that component
                // must already be on the object when InventoryGui is added.
                new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui));

                // BepInEx loads the plug-ins before a world is entered, and the console starts.
                Chainloader.Start(typeof(Kitbag.Plugin).Assembly);
                Console.instance.InitTerminal();

                // m_localPlayer is what the inventory screen drags from, equips and drops with, so
                // it is set before any item is given.
                Player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
                Player.m_localPlayer = Player;
                // Give takes zero-based cells, while Cells prints and the cell action reads
                // one-based ones, so this sword shows as 1,1. The bow and hammer are not worn, and
                // cell 5,1 is left empty.
                Give(0, 0, "SwordIron", 1, 2, worn: true);
                Give(1, 0, "ShieldWood", 1, 1, style: 1, worn: true);
                Give(2, 0, "Bow", 1, 1);
                Give(3, 0, "Hammer", 1, 1);
                Give(5, 0, "ArrowWood", 40, 1, worn: true);
                Give(0, 1, "Wood", 30, 1);
                Give(1, 1, "Stone", 20, 1);
                Give(2, 1, "Raspberry", 10, 1);
                Give(0, 2, "HelmetLeather", 1, 1, worn: true);
                Give(1, 2, "ArmorLeatherChest", 1, 1, worn: true);
                Give(2, 2, "ArmorLeatherLegs", 1, 1, worn: true);
                Give(3, 2, "CapeDeerHide", 1, 1, worn: true);

                // Every chest is 6 by 3. When a parent is given the position is local to it, so
                // the cart and ship chests sit at their vehicle's origin.
                Chest("wood", new Vector3(4f, 0f, 0f), Me, null, ("Wood", 50, 1, ""), ("Wood", 50, 1, ""));
                Chest("stone", new Vector3(5f, 0f, 0f), Me, null, ("Stone", 50, 1, ""));
                Chest("mixed", new Vector3(6f, 0f, 0f), Me, null, ("Resin", 20, 1, ""), ("Raspberry", 15, 1, ""), ("Stone", 10, 1, ""), ("ArrowWood", 50, 1, ""));
                // The three SwordIron entries differ only in level (1, 3, 2) and crafter, so
                // Describe prints each one on its own.
                Chest("gear", new Vector3(7f, 0f, 0f), Me, null, ("SwordIron", 1, 1, ""), ("SwordIron", 1, 3, ""), ("SwordIron", 1, 2, "Ragnar"),
                    ("Club", 1, 1, ""), ("ShieldWood", 1, 1, ""), ("HelmetLeather", 1, 1, ""), ("ArmorLeatherChest", 1, 1, ""), ("ArmorLeatherLegs", 1, 1, ""));
                // At 150 units along x, far lies well beyond every other chest, all of which are
                // within about 25 units of the origin.
                Chest("far", new Vector3(150f, 0f, 0f), Me, null, ("Wood", 50, 1, ""));
                Chest("cart", Vector3.zero, Me, Thing("Cart", typeof(Vagon), new Vector3(3f, 0f, 3f)), ("Wood", 50, 1, ""));
                Chest("ship", Vector3.zero, Me, Thing("Karve", typeof(Ship), new Vector3(20f, 0f, 10f)), ("Wood", 50, 1, ""));
                // world is created with creator 0, matching neither Me nor Other.
                Chest("world", new Vector3(10f, 0f, -5f), 0L, null, ("Wood", 50, 1, ""));
                // Privacy is set after Chest returns, so it is applied only once the chest is
                // active and stocked.
                Chest("locked", new Vector3(-5f, 0f, 4f), Other, null, ("Wood", 50, 1, "")).m_privacy = Container.PrivacySetting.Private;
                // A PrivateArea built by Other at x = -20 with radius 8. The warded chest below
                // sits 2 units from its centre, well inside that radius.
                Transform ward = Thing("guard_stone", typeof(PrivateArea), new Vector3(-20f, 0f, 0f));
                ward.gameObject.AddComponent<Piece>().SetCreator(Other);
                ward.GetComponent<PrivateArea>().m_radius = 8f;
                Chest("warded", new Vector3(-20f, 0f, 2f), Other, null, ("Wood", 50, 1, ""));
                // friend's network object is then owned by FriendPeer instead of this game's
                // MyPeer, which is the case the busy action and InventoryGui.Show's ownership
                // check handle.
                Chest("friend", new Vector3(-4f, 0f, -4f), Other, null, ("Flint", 30, 1, "")).m_nview.GetZDO().SetOwner(FriendPeer);
                // One frame runs before the constructor returns, so its output is part of Started.
                Frames.Run();
            });
        }

        /// <summary>Runs one action line as the input of a frame; returns what the game printed.</summary>
        public string Do(string line) => Capture(() =>
        {
            // The caught kinds are the ones malformed lines raise. A wait with no number indexes
            // past words, Enum.Parse rejects an unknown key name, and the Parse calls reject
            // non-numbers. The message goes into the captured output, and the World stays usable.
            try { Step(line.Trim()); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                System.Console.WriteLine($"Can't read \"{line.Trim()}\": {e.Message}");
            }
        });

        private void Step(string line)
        {
            // The line splits into at most two parts, so for "wait 0.5" words[1] is "0.5", and die
            // needs no argument.
            string[] words = line.Split(new[] { ' ' }, 2);
            if (words[0] == "wait") Frames.Wait(float.Parse(words[1], CultureInfo.InvariantCulture));
            else if (words[0] == "die")
            {
                // Dying and respawning are separate frames. The grave is taken between them as the
                // last root that has a TombStone. m_graves is increased before the key is built,
                // so the first death gives grave and the second grave2.
                Frames.Run(Player.Die);
                Chests[++m_graves == 1 ? "grave" : "grave" + m_graves] = Frames.Roots.Select(r => r.GetComponent<TombStone>()).Last(t => t != null).m_container;
                Frames.Run(Player.Respawn);
            }
            else Frames.Run(() => Act(line));
        }

        private void Act(string line)
        {
            // The verb and cell arguments come from splitting on any run of spaces. rest keeps the
            // text after the verb with its inner spacing, so labels and console commands that
            // contain spaces survive: for "click Take all", rest is "Take all".
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0] : "";
            string rest = words.Length > 1 ? line.Substring(verb.Length).Trim() : "";
            InventoryGui gui = InventoryGui.instance;
            switch (verb)
            {
                case "key":
                    var key = (KeyCode)Enum.Parse(typeof(KeyCode), rest, true);
                    // Return first ends any field edit, as a click does, before the key press is
                    // seen.
                    if (key == KeyCode.Return) EndTyping();
                    ZInput.Press(key);
                    break;
                case "hold":
                case "release":
                    // hold and release share one call; the flag is true only for hold.
                    ZInput.Hold((KeyCode)Enum.Parse(typeof(KeyCode), rest, true), verb == "hold");
                    break;
                case "inventory":
                    gui.Show(null);
                    break;
                case "close":
                    gui.Hide();
                    break;
                case "open":
                    // Find prints its own message on a miss, so open and busy simply do nothing
                    // more.
                    if (Find(rest) is Container chest) gui.Show(chest);
                    break;
                case "busy":
                    if (Find(rest) is Container used)
                    {
                        // Another player opens or closes it on the game that controls it.
                        long me = ZNet.instance.m_uid;
                        ZNet.instance.m_uid = used.m_nview.GetZDO().GetOwner();
                        used.SetInUse(!used.IsInUse());
                        // Restoring m_uid keeps every later action running as MyPeer, so only
                        // SetInUse sees the owner's id.
                        ZNet.instance.m_uid = me;
                        System.Console.WriteLine($"{rest} is {(used.IsInUse() ? "open" : "closed")} by another player");
                    }
                    break;
                case "click":
                    EndTyping();
                    // An exact label wins over a case-insensitive prefix, so "click take" picks
                    // the Take all button only when no button is labelled exactly "take".
                    Button button = Visible<Button>().FirstOrDefault(b => Label(b.gameObject) == rest) ??
                                    Visible<Button>().FirstOrDefault(b => Label(b.gameObject).StartsWith(rest, StringComparison.OrdinalIgnoreCase));
                    if (button == null) System.Console.WriteLine($"No visible button {rest}");
                    else button.onClick.Invoke();
                    break;
                case "field":
                    EndTyping();
                    string[] parts = rest.Split(new[] { ' ' }, 2);
                    // Fields are numbered from 1 in the order Visible yields them, the same order
                    // Screen prints them in. For "field 2 hello", the text hello is typed into the
                    // second field. A number of 0, or one past the last field, finds none and
                    // prints a message.
                    InputField field = Visible<InputField>().ElementAtOrDefault(int.Parse(parts[0]) - 1);
                    if (field == null) System.Console.WriteLine($"No visible field {parts[0]}");
                    field?.ActivateInputField();
                    field?.Type(parts.Length > 1 ? parts[1] : "");
                    break;
                case "cell":
                    EndTyping();
                    // For "cell player 2,1 right", the grid is player, the cell is Vector2i(1, 0)
                    // and the click is a right-click. Grid names come from GridName: player, chest
                    // or loadout.
                    string[] cell = words.Length > 2 ? words[2].Split(',') : new string[0];
                    InventoryGrid grid = GridNamed(words.Length > 1 ? words[1] : "");
                    if (grid == null || cell.Length != 2) System.Console.WriteLine("No such grid or cell");
                    else grid.Click(new Vector2i(int.Parse(cell[0]) - 1, int.Parse(cell[1]) - 1), words.Length > 3 && words[3] == "right");
                    break;
                case "point":
                    string[] xy = rest.Split(' ');
                    // Two invariant-culture numbers set the pointer directly. Anything else is
                    // looked up as a visible object's name or label.
                    if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                        float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                        ZInput.pointerPosition = new Vector3(x, y, 0f);
                    else if (Visible<RectTransform>().FirstOrDefault(r => r.gameObject.name == rest || Label(r.gameObject) == rest) is RectTransform target)
                    {
                        // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right,
                        // so corners 0 and 2 are opposite and their average is the rectangle's
                        // centre.
                        var corners = new Vector3[4];
                        target.GetWorldCorners(corners);
                        ZInput.pointerPosition = new Vector3((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f, 0f);
                    }
                    else System.Console.WriteLine($"Nothing visible called {rest}");
                    break;
                case "mouse":
                    EndTyping();
                    ZInput.PressMouse(int.Parse(rest));
                    break;
                case "wheel":
                    ZInput.Scroll(float.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "show":
                    Show();
                    break;
                case "screen":
                    Screen();
                    break;
                default:
                    // Any other verb, including an empty line, is passed whole to the game's
                    // console.
                    Console.instance.TryRunCommand(line);
                    break;
            }
        }

        private Container Find(string name)
        {
            if (Chests.TryGetValue(name, out Container chest) && chest != null) return chest;
            System.Console.WriteLine($"No chest called {name}. show lists them.");
            return null;
        }

        // The inventory, cell by cell, and what each chest holds.
        private void Show()
        {
            System.Console.WriteLine("Inventory:");
            // The player's inventory marks worn items through Player.IsItemEquiped, while Screen's
            // grids use each item's m_equipped flag.
            Cells(Player.GetInventory(), Player.IsItemEquiped);
            foreach (KeyValuePair<string, Container> chest in Chests.Where(c => c.Value != null))
                System.Console.WriteLine($"{chest.Key}: " + string.Join(", ", chest.Value.GetInventory().GetAllItems().Select(Describe)));
        }

        // What the visible UI shows: texts, buttons, numbered fields and grid cells.
        private void Screen()
        {
            int fields = 0;
            // The checks run in a fixed order: a button, then a field, then text, then a grid. An
            // object that matches an earlier kind is printed only as that kind, and the field
            // counter rises only for fields actually printed.
            foreach (GameObject go in Visible<Transform>().Select(t => t.gameObject))
            {
                // GetComponentInParent also finds a Button on the object itself, so the inequality
                // keeps the button and skips only its children, whose text is already part of the
                // button's label.
                if (go.transform.GetComponentInParent<Button>() is Button inButton && inButton != null && inButton.gameObject != go) continue;
                if (go.GetComponent<Button>() != null) System.Console.WriteLine($"[{Label(go)}]");
                else if (go.GetComponent<InputField>() is InputField field && field != null)
                    System.Console.WriteLine($"field {++fields}: \"{field.text}\"{(field.text.Length == 0 ? $" ({field.placeholder})" : "")}");
                else if (Text(go) is string text && text.Length > 0) System.Console.WriteLine(text);
                else if (go.GetComponent<InventoryGrid>() is InventoryGrid grid && grid != null && grid.GetInventory() is Inventory inventory)
                {
                    System.Console.WriteLine($"{GridName(grid)} grid:");
                    Cells(inventory, item => item.m_equipped);
                }
            }
        }

        // Each item by its cell, row by row.
        private static void Cells(Inventory inventory, Func<ItemDrop.ItemData, bool> worn)
        {
            // Items are sorted by row and then column, and the cells are printed one-based:
            // gridPos (0,2) appears as 1,3.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                System.Console.WriteLine($"  {item.m_gridPos.x + 1},{item.m_gridPos.y + 1}  {Describe(item)}{(worn(item) ? " (worn)" : "")}");
        }

        /// <summary>
        /// The name comes from the drop prefab, which is the raw id, and is not localized. A level
        /// 3 sword from the gear chest prints as "SwordIron x1 level 3".
        /// </summary>
        private static string Describe(ItemDrop.ItemData item) =>
            $"{item.m_dropPrefab.name} x{item.m_stack}" + (item.m_shared.m_maxQuality > 1 ? $" level {item.m_quality}" : "") +
            (item.m_shared.m_variants > 1 ? $" style {item.m_variant}" : "") + (item.m_crafterName.Length > 0 ? $" by {item.m_crafterName}" : "");

        /// <summary>
        /// A legacy UI Text wins over a TMP_Text; the result is null when the object has neither.
        /// </summary>
        private static string Text(GameObject go) => go.GetComponent<UnityEngine.UI.Text>()?.text ?? go.GetComponent<TMP_Text>()?.text;

        /// <summary>
        /// GetComponentsInChildren includes the object itself and goes depth-first, so the label is
        /// the first text in that order, or the object's name when nothing has text.
        /// </summary>
        private static string Label(GameObject go) => go.GetComponentsInChildren<Transform>().Select(t => Text(t.gameObject)).FirstOrDefault(t => t != null) ?? go.name;

        /// <summary>
        /// Only roots whose transform is a RectTransform count as UI. Unity's
        /// GetComponentsInChildren skips inactive objects by default, so hidden panels are left
        /// out.
        /// </summary>
        private static IEnumerable<T> Visible<T>() where T : Component =>
            Frames.Roots.Where(r => r.transform is RectTransform).SelectMany(r => r.GetComponentsInChildren<T>());

        /// <summary>
        /// Any grid that is neither the player grid nor the container grid is named loadout.
        /// </summary>
        private static string GridName(InventoryGrid grid) =>
            grid == InventoryGui.instance.m_playerGrid ? "player" : grid == InventoryGui.instance.m_containerGrid ? "chest" : "loadout";

        private static InventoryGrid GridNamed(string name) => Visible<InventoryGrid>().FirstOrDefault(g => GridName(g) == name);

        // A click anywhere, or Return, ends the edit of a focused field.
        private static void EndTyping()
        {
            // The focused fields are listed first, because deactivating a field changes isFocused
            // while a lazy query would still be reading it.
            foreach (InputField field in Visible<InputField>().Where(f => f.isFocused).ToList()) field.DeactivateInputField();
        }

        private void Give(int x, int y, string id, int amount, int level, int style = 0, bool worn = false)
        {
            // The item is made with the full amount, and AddItem is also told that amount and the
            // cell. Equipping then reads the item back from that cell.
            ItemDrop.ItemData item = Item(id, amount, level, style, "");
            Player.GetInventory().AddItem(item, amount, x, y);
            if (worn) Player.EquipItem(Player.GetInventory().GetItemAt(x, y));
        }

        private static Transform Thing(string name, Type type, Vector3 at)
        {
            var thing = new GameObject(name, type);
            thing.transform.position = at;
            return thing.transform;
        }

        private Container Chest(string name, Vector3 at, long creator, Transform parent, params (string id, int amount, int level, string crafter)[] stock)
        {
            // The object is built inactive and switched on only after parent, creator and size are
            // set. Unity delays Awake on an inactive object, so the Container starts with a 6 by 3
            // size.
            var go = new GameObject(name, typeof(ZNetView), typeof(Piece));
            go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.GetComponent<Piece>().SetCreator(creator);
            var chest = go.AddComponent<Container>();
            chest.m_width = 6;
            chest.m_height = 3;
            go.SetActive(true);
            // Stock is added without a cell, so placement is left to the inventory; each entry
            // gets its listed level and style 0.
            foreach (var item in stock) chest.GetInventory().AddItem(Item(item.id, item.amount, item.level, 0, item.crafter));
            Chests[name] = chest;
            return chest;
        }

        /// <summary>
        /// The item data comes from the prefab's ItemDrop through Clone and then gets its own
        /// stack, level, style and crafter. Durability is set last, after the level. The crafter is
        /// the empty string when nobody made it, which Describe relies on.
        /// </summary>
        public static ItemDrop.ItemData Item(string id, int amount, int level, int style, string crafter)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = amount;
            item.m_quality = level;
            item.m_variant = style;
            item.m_crafterName = crafter;
            item.m_durability = item.GetMaxDurability();
            return item;
        }

        private static GameObject Prefab((string id, string name, ItemDrop.ItemData.ItemType type, int stack, int levels, int styles, float weight) item)
        {
            var prefab = new GameObject(item.id);
            // The prefab stays inactive, so Unity runs no Awake on its ItemDrop; it serves only as
            // a template for Item.
            prefab.SetActive(false);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + item.id.ToLowerInvariant();
            shared.m_itemType = item.type;
            shared.m_maxStackSize = item.stack;
            shared.m_maxQuality = item.levels;
            shared.m_variants = item.styles;
            shared.m_weight = item.weight;
            shared.m_icons = new[] { new Sprite { name = item.id } };
            return prefab;
        }

        /// <summary>Runs the action with the game's printing caught.</summary>
        private static string Capture(Action action)
        {
            // The old writer is restored in finally, so an exception leaves System.Console usable.
            // Output caught before the exception is lost with it.
            TextWriter old = System.Console.Out;
            var caught = new StringWriter();
            System.Console.SetOut(caught);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return caught.ToString();
        }
    }
}
