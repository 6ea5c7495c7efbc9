using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Kitbag.Ui;

namespace Kitbag {
    /// <summary>
    /// The run: puts away what the inventory holds beyond the active loadout, takes what's missing from
    /// the chests in range, equips the worn slots and arranges everything where the loadout wants it.
    /// Chests that aren't ours are asked for through <see cref="Handover"/> before anything is moved.
    /// A dump does the same and puts everything that isn't kept into one chosen chest.
    /// </summary>
    internal static class Restocker {

        /// <summary>Starts a run of the active loadout.</summary>
        public static void Run(Player player, bool preview) {
            Start(player, preview, null);
        }

        /// <summary>A run that puts everything not kept into one chest.</summary>
        public static void Dump(Player player, Container chest) {
            if (!Plugin.Preview.Value && !ChestRegistry.StillUsable(chest)) {
                player.Message(MessageHud.MessageType.Center, "Kitbag: that chest can't be changed right now.");
                return;
            }
            Start(player, Plugin.Preview.Value, chest);
        }

        private static void Start(Player player, bool preview, Container dumpInto) {
            if (Handover.Busy) {
                player.Message(MessageHud.MessageType.Center, "Kitbag: still waiting for chests to be handed over");
                return;
            }
            var book = LoadoutStore.Current;
            if (book == null) {
                return;
            }
            var loadout = book.ActiveLoadout;
            if (loadout == null) {
                player.Message(MessageHud.MessageType.Center, book.Loadouts.Count == 0
                    ? "Kitbag: no loadout yet. Open your inventory, press Kitbag and save one."
                    : "Kitbag: no loadout is active. Pick one in the Kitbag panel and press Use.");
                return;
            }
            var deathRun = book.Recovering;
            var what = dumpInto != null ? "dump" : "run";
            // A dump runs its own body on the pass, and its chest is added to the chests in range so
            // the preview count and the handover list include it.
            Action<Pass, Workspace> body = null;
            if (dumpInto != null) {
                body = (pass, workspace) => pass.Dump(workspace.StoreFor(dumpInto));
            }
            var skips = new ChestSkips();
            var chests = WithDumpChest(ChestRegistry.Find(player, Plugin.Range.Value, skips), dumpInto);

            if (preview) {
                Execute(player, loadout, chests, true, deathRun, skips, null, what, body);
                return;
            }

            var here = chests.Where(ChestRegistry.Owned).ToList();
            // When every chest in range is owned there is nothing to ask for, so the planning pass
            // is skipped. Otherwise a preview pass decides which chests that aren't owned would be
            // touched, and only those are asked for.
            var needed = here.Count == chests.Count
                             ? new List<Container>()
                             : Needed(player, loadout, chests, deathRun, body);
            // Nothing to ask for, so the run goes ahead at once, but only on the owned chests.
            // Chests that aren't owned and that the plan doesn't touch are left out of the live
            // run.
            if (needed.Count == 0) {
                Execute(player, loadout, here, false, deathRun, skips, null, what, body);
                return;
            }

            // The callback runs later, after the handover. The player may have died, teleported or
            // left by then, so the local player is looked up again rather than using the captured
            // one.
            Plugin.Instance.StartCoroutine(Handover.Ask(needed, handover => {
                var still = Player.m_localPlayer;
                if (still == null || still.IsDead() || still.IsTeleporting()) {
                    return;
                }
                // Things may have changed while waiting, so find the chests again, and count the
                // skipped ones again too.
                var againSkips = new ChestSkips();
                // Only owned chests take part after the handover. A chest that wasn't handed over
                // stays out of the run even if it is still in range.
                var again = WithDumpChest(ChestRegistry.Find(still, Plugin.Range.Value, againSkips), dumpInto).
                    Where(ChestRegistry.Owned).ToList();
                Execute(still, loadout, again, false, deathRun, againSkips, handover, what, body);
            }));
        }

        // A dump's own chest goes first in the list, added only if it isn't there already.
        private static List<Container> WithDumpChest(List<Container> chests, Container dumpInto) {
            if (dumpInto != null && !chests.Contains(dumpInto)) {
                chests.Insert(0, dumpInto);
            }
            return chests;
        }

        // Which chests that aren't ours the run would touch. Runs the whole pass as a preview against
        // a throwaway workspace, so the answer comes from the same code as the real run.
        private static List<Container> Needed(Player player, Loadout loadout,
                                              List<Container> chests, bool deathRun,
                                              Action<Pass, Workspace> body) {
            // A preview workspace is used, so the pass only records which chests it would touch. A
            // throw here is logged and the chests touched so far are still returned, so the list
            // can come up short.
            var plan = new Workspace(player, chests, preview: true, deathRun: deathRun);
            try {
                var pass = new Pass(plan, loadout, new Report(loadout.Name, true, chests.Count, new ChestSkips()));
                if (body == null) {
                    pass.Execute();
                } else {
                    body(pass, plan);
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning($"Kitbag couldn't work out which chests to ask for: {e.Message}");
            }
            // Only chests that aren't owned and that the planning pass touched are asked for. A
            // pass that touched nothing gives an empty list, and the run goes ahead without any
            // handover.
            return chests.Where(c => !ChestRegistry.Owned(c) && plan.Touched.Contains(c)).ToList();
        }

        private static void Execute(Player player, Loadout loadout,
                                    List<Container> chests, bool preview, bool deathRun,
                                    ChestSkips skips, HandoverResult handover,
                                    string what = "run", Action<Pass, Workspace> body = null) {
            var stopwatch = Stopwatch.StartNew();
            var workspace = new Workspace(player, chests, preview, deathRun);
            var report = new Report(loadout.Name, preview, chests.Count, skips);
            if (handover != null) {
                report.Handover(handover);
            }

            using (var journal = Journal.Open(LoadoutStore.CharacterKey)) {
                workspace.Journal = journal;
                var at = player.transform.position;
                journal?.Line("");
                journal?.Line($"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss} {(preview ? "Preview" : "Live")} {what} of \"{loadout.Name}\" " +
                              $"at ({at.x:0}, {at.y:0}, {at.z:0}), {chests.Count} chests in range, {skips.Total} skipped");

                // The item totals before the run, to check every one of them is still there afterwards.
                var totals = workspace.Totals();
                try {
                    var pass = new Pass(workspace, loadout, report);
                    if (body == null) {
                        pass.Execute();
                    } else {
                        body(pass, workspace);
                    }
                }
                catch (KitbagSafetyException e) {
                    report.Stopped(e.Message);
                    Plugin.Log.LogError($"Kitbag stopped a run: {e.Message}");
                }
                catch (Exception e) {
                    report.Stopped($"unexpected error: {e.Message}");
                    Plugin.Log.LogError($"Kitbag run failed: {e}");
                }
                // A preview changes nothing in the real inventory, so only a live run raises the
                // change notice. It is raised even after an exception, because slots may already
                // have been moved.
                if (!preview) {
                    // Slots were changed directly, so tell the inventory.
                    workspace.Me.Inv.Changed();
                }
                // Drift is checked after every run, preview or live, and after an exception too. A
                // change in any item count marks the run as stopped in the report.
                var drift = Drift(totals, workspace.Totals());
                if (drift != null) {
                    report.Stopped($"item totals changed: {drift}");
                    Plugin.Log.LogError($"Kitbag: item totals changed during a run: {drift}");
                }
                if (preview) {
                    // The preview reports how many chests it would ask for, using the same touched
                    // check that Needed uses.
                    report.WouldAsk(chests.Count(c => !ChestRegistry.Owned(c) && workspace.Touched.Contains(c)));
                }
                stopwatch.Stop();

                Show(player, report);
                foreach (var line in report.Full()) {
                    journal?.Line(line);
                    if (Plugin.LogReports.Value) {
                        Plugin.Log.LogInfo(line);
                    }
                }
                // Without a journal the report still goes to the screen and the log; only the
                // timing line is skipped.
                if (journal == null) {
                    return;
                }
                journal.Line($"The run took {stopwatch.Elapsed.TotalMilliseconds:0.0} ms.");
            }
        }

        /// <summary>
        /// Only puts the loadout's worn items back on, taking nothing in and moving nothing. Returns how
        /// many of them were equipped.
        /// </summary>
        public static int EquipOnly(Player player, Loadout loadout) {
            // EquipOnly works with no chests at all, so nothing can be taken in or put away. An
            // exception is logged and the count equipped so far is still returned.
            var report = new Report(loadout.Name, false, 0, new ChestSkips());
            try {
                var pass = new Pass(new Workspace(player, new List<Container>(),
                                                  preview: false, deathRun: false), loadout, report);
                pass.EquipOnly();
            }
            catch (Exception e) {
                Plugin.Log.LogError($"Kitbag couldn't put on {loadout.Name}'s gear: {e}");
            }
            return report.EquippedCount;
        }

        private static void Show(Player player, Report report) {
            player.Message(MessageHud.MessageType.Center, report.Summary());
            KitbagPanel.ShowResult(report.Summary(), report.Details(3));
            var hud = MessageHud.instance;
            if (hud == null) {
                return;
            }
            var lines = report.Details(5);
            var limit = Plugin.MessageLines.Value;
            // A limit of zero or below shows no lines, and then the "more" line is skipped as
            // well. For example, 7 detail lines with a limit of 3 show 3 lines and then "And 4
            // more".
            for (var i = 0; i < lines.Count && i < limit; i++) {
                hud.ShowMessage(MessageHud.MessageType.TopLeft, lines[i]);
            }
            if (limit > 0 && lines.Count > limit) {
                hud.ShowMessage(MessageHud.MessageType.TopLeft,
                                $"And {lines.Count - limit} more in the journal");
            }
        }

        // How the counts per item changed across a run. null if they're exactly what they were.
        private static string Drift(Dictionary<string, int> before, Dictionary<string, int> after) {
            var drift = new List<string>();
            // The union of keys catches a prefab that appeared or vanished as well as one whose
            // count changed. A missing key reads as 0, so "wood 0 to 5" means wood appeared.
            foreach (var prefab in before.Keys.Union(after.Keys)) {
                before.TryGetValue(prefab, out var was);
                after.TryGetValue(prefab, out var now);
                if (was != now) {
                    drift.Add($"{prefab} {was} to {now}");
                }
            }
            return drift.Count == 0 ? null : string.Join(", ", drift);
        }

        /// <summary>An item to put away, with how much of it.</summary>
        private readonly struct Spare {
            public readonly ItemDrop.ItemData Item;
            public readonly int Amount;

            public Spare(ItemDrop.ItemData item, int amount) {
                Item = item;
                Amount = amount;
            }
        }

        /// <summary>
        /// One pass over the inventory. Built fresh for each run, so none of the working state sits
        /// around from one run to the next.
        /// </summary>
        private sealed class Pass {

            private readonly Workspace _ws;
            private readonly Loadout _loadout;
            private readonly Report _report;

            // Items matching this are never put away.
            private readonly NameFilter _neverPutAway = new NameFilter(Plugin.NeverPutAway.Value);

            // Gear slots take one item each; stackable slots take as many as it takes to reach their amount.
            private readonly List<LoadoutSlot> _gearSlots = new List<LoadoutSlot>();
            private readonly List<LoadoutSlot> _stackSlots = new List<LoadoutSlot>();
            private readonly Dictionary<string, int> _targets = new Dictionary<string, int>();
            private readonly Dictionary<string, List<Vector2i>> _stackPositions =
                new Dictionary<string, List<Vector2i>>();

            // The in-bounds positions the loadout uses.
            private readonly HashSet<Vector2i> _reserved = new HashSet<Vector2i>();

            // Which item filled each gear slot this run.
            private readonly Dictionary<LoadoutSlot, ItemDrop.ItemData> _assigned =
                new Dictionary<LoadoutSlot, ItemDrop.ItemData>();

            public Pass(Workspace workspace, Loadout loadout, Report report) {
                _ws = workspace;
                _loadout = loadout;
                _report = report;
            }

            private Inventory Inv => _ws.Me.Inv;

            public void Execute() {
                // The order matters. Gear is assigned first so that putting away can spare it, and
                // putting away comes before refilling so there is room. Arranging comes before
                // Distribute, which splits stacks across positions.
                Classify();
                AssignGear();
                if (Plugin.AutoEquip.Value) {
                    EquipWorn(final: false);
                }
                // Death run gear is taken off before putting away, because worn items are never
                // candidates. Whatever can't be stored is put back on straight after.
                var tookOff = TakeOffDeathRunGear();
                PutAway(Candidates());
                PutBackOn(tookOff);
                Refill();
                Arrange();
                Distribute();
                if (!Plugin.AutoEquip.Value) {
                    return;
                }

                // Gear that was worn before the final equip and got swapped out goes away too.
                var worn = Inv.GetAllItems().Where(_ws.IsWorn).ToList();
                EquipWorn(final: true);

                var kept = new HashSet<ItemDrop.ItemData>(_assigned.Values);
                PutAway(worn
                    .Where(i => !_ws.IsWorn(i) && !kept.Contains(i) && Items.IsGear(i.m_shared) &&
                                !_neverPutAway.Matches(Items.Prefab(i)))
                    .Select(i => new Spare(i, i.m_stack))
                    .ToList());
            }

            /// <summary>
            /// Only puts the loadout's worn items on: no putting away, filling or moving anything else.
            /// </summary>
            public void EquipOnly() {
                Classify();
                AssignGear();
                EquipWorn(final: true);
            }

            // --- Dumping into one chest ---

            /// <summary>
            /// Puts away as usual, then moves whatever is left over into the one chest. What doesn't
            /// fit is reported as chests full.
            /// </summary>
            public void Dump(Store chest) {
                Classify();
                AssignGear();
                // reportLeftOver is false here because whatever remains goes into the dump chest.
                // Only what that chest can't take counts as full.
                foreach (var spare in PutAway(Candidates(), reportLeftOver: false)) {
                    var item = spare.Item;
                    var prefab = Items.Prefab(item);
                    // A null chest moves nothing, so the whole amount is reported as full.
                    var moved = chest == null ? 0 : _ws.Transfer(_ws.Me, chest, item, spare.Amount, null, null, out _);
                    _report.Dumped(prefab, moved);
                    if (moved < spare.Amount) {
                        _report.ChestsFull(prefab, spare.Amount - moved);
                    }
                }
            }

            // --- Reading the loadout ---

            private void Classify() {
                foreach (var slot in _loadout.Slots) {
                    // A prefab that can't be resolved is skipped entirely. It gets no target, no
                    // reserved position and no gear slot, so its items are treated as not wanted.
                    var shared = Items.Shared(slot.Prefab);
                    if (shared == null) {
                        _report.Note($"Unknown item ID {slot.Prefab} in {_loadout.Name}, skipped");
                        continue;
                    }
                    // A position past the inventory isn't reserved, so Arrange and
                    // FreeSlotOutsideLoadout ignore it. The item still counts toward its target.
                    if (InBounds(slot.Pos)) {
                        _reserved.Add(slot.Pos);
                    } else {
                        _report.Note($"{Items.Name(slot.Prefab)}: slot {slot.Pos.x + 1},{slot.Pos.y + 1} is past " +
                                     $"the {Inv.GetHeight()} rows your inventory has, so it goes in any free slot");
                    }
                    if (Items.IsGear(shared)) {
                        _gearSlots.Add(slot);
                    } else {
                        _stackSlots.Add(slot);
                        _targets.TryGetValue(slot.Prefab, out var have);
                        // Targets add up over repeated slots of the same prefab. Two slots of 50
                        // arrows give a target of 100.
                        _targets[slot.Prefab] = have + slot.Amount;
                        if (!_stackPositions.TryGetValue(slot.Prefab, out var positions)) {
                            _stackPositions[slot.Prefab] = positions = new List<Vector2i>();
                        }
                        positions.Add(slot.Pos);
                    }
                }
            }

            // --- What to wear and what to carry ---

            private void AssignGear() {
                // Cleared so the pass can reassign without stale entries. Each item fills at most
                // one gear slot because of the used set.
                _assigned.Clear();
                var used = new HashSet<ItemDrop.ItemData>();
                foreach (var slot in _gearSlots) {
                    ItemDrop.ItemData best = null;
                    foreach (var item in Inv.GetAllItems()) {
                        if (used.Contains(item) || Items.Prefab(item) != slot.Prefab) {
                            continue;
                        }
                        var rank = best == null ? 1 : Rank(slot, item, best);
                        // On a tie, the item already sitting at the slot's position wins, so items
                        // don't move around needlessly.
                        if (rank > 0 || (rank == 0 && item.m_gridPos == slot.Pos)) {
                            best = item;
                        }
                    }
                    if (best != null) {
                        _assigned[slot] = best;
                        used.Add(best);
                    }
                }
            }

            // Outside a death run, of two items that match the slot equally well the one that isn't
            // death run gear wins; otherwise the items' own comparison decides.
            private int Rank(LoadoutSlot slot, ItemDrop.ItemData a, ItemDrop.ItemData b) {
                if (!_ws.DeathRun && Items.Matches(slot, a) == Items.Matches(slot, b)) {
                    // The comparison is reversed on purpose. When b is death run gear and a isn't,
                    // the result is positive, so a ranks higher.
                    var byPenalty = Workspace.IsDeathRunGear(b).CompareTo(Workspace.IsDeathRunGear(a));
                    if (byPenalty != 0) {
                        return byPenalty;
                    }
                }
                return Items.Compare(slot, a, b);
            }

            // --- Death run gear ---

            // Outside a death run, worn death run gear that no slot was assigned and that came from a
            // known chest is taken off so it can be put away.
            private List<ItemDrop.ItemData> TakeOffDeathRunGear() {
                var takenOff = new List<ItemDrop.ItemData>();
                if (_ws.DeathRun) {
                    return takenOff;
                }
                var needed = new HashSet<ItemDrop.ItemData>(_assigned.Values);
                foreach (var item in Inv.GetAllItems().ToList()) {
                    if (!Workspace.IsDeathRunGear(item) || !_ws.IsWorn(item) || needed.Contains(item) ||
                        _neverPutAway.Matches(Items.Prefab(item)) || _ws.SourceOf(item) == null) {
                        continue;
                    }
                    if (_ws.Unequip(item)) {
                        takenOff.Add(item);
                        _ws.Journal?.Line($"  take off {Items.Prefab(item)} (death run gear) in slot " +
                                          $"{item.m_gridPos.x + 1},{item.m_gridPos.y + 1}");
                    }
                }
                return takenOff;
            }

            // Whatever came off but couldn't be put away goes back on.
            private void PutBackOn(List<ItemDrop.ItemData> takenOff) {
                foreach (var item in takenOff) {
                    // An item that was put away is no longer in the inventory, so it is skipped.
                    // One that can't be equipped again stays unworn without a note.
                    if (!Inv.ContainsItem(item) || !_ws.Equip(item)) {
                        continue;
                    }
                    _ws.Journal?.Line($"  put {Items.Prefab(item)} back on: no room for it");
                    _report.Note($"Still wearing {Items.Describe(item)}: no room for it in its chest");
                }
            }

            private void EquipWorn(bool final) {
                foreach (var slot in _loadout.Slots.Where(s => s.Worn)) {
                    var item = WornItemFor(slot);
                    if (item == null || _ws.IsWorn(item)) {
                        continue;
                    }
                    if (_ws.Equip(item)) {
                        _report.Equipped(item);
                        _ws.Journal?.Line($"  equip {Items.Prefab(item)} in slot {item.m_gridPos.x + 1},{item.m_gridPos.y + 1}");
                    } else if (final) {
                        _report.Note($"Couldn't equip {Items.Describe(item)}");
                    }
                }
            }

            // Which carried item stands in for a worn slot: the assigned item for gear; for a stack,
            // the one at the slot's position, else the biggest.
            private ItemDrop.ItemData WornItemFor(LoadoutSlot slot) {
                if (_gearSlots.Contains(slot)) {
                    return _assigned.TryGetValue(slot, out var assigned) ? assigned : null;
                }
                if (!_stackSlots.Contains(slot)) {
                    return null;
                }
                // If one of the stacks is already worn, there's nothing to do.
                var stacks = Inv.GetAllItems().Where(i => Items.Prefab(i) == slot.Prefab).ToList();
                // A worn stack of the prefab already satisfies the slot, so no second stack is
                // equipped.
                if (stacks.Count == 0 || stacks.Any(_ws.IsWorn)) {
                    return null;
                }
                return stacks.FirstOrDefault(s => s.m_gridPos == slot.Pos) ??
                       stacks.OrderByDescending(s => s.m_stack).First();
            }

            // --- Putting things away ---

            /// <summary>
            /// Everything worth putting away: what isn't worn, assigned as gear, a stack the loadout
            /// wants or a never-put-away name, then whatever the loadout's stacks hold beyond their amounts.
            /// </summary>
            private List<Spare> Candidates() {
                var assigned = new HashSet<ItemDrop.ItemData>(_assigned.Values);
                var candidates = new List<Spare>();
                foreach (var item in Inv.GetAllItems().ToList()) {
                    var prefab = Items.Prefab(item);
                    // A null prefab is never a candidate, so items without a known ID stay where
                    // they are.
                    if (prefab == null || _ws.IsWorn(item) || _neverPutAway.Matches(prefab)) {
                        continue;
                    }
                    // Gear is kept only when it is the exact assigned item, so spare copies go
                    // away. A stackable is kept whole here when the loadout wants it, and its
                    // excess is counted in the next loop.
                    var keep = Items.IsGear(item.m_shared)
                        ? assigned.Contains(item)
                        : _targets.ContainsKey(prefab);
                    if (!keep) {
                        candidates.Add(new Spare(item, item.m_stack));
                    }
                }
                // The loadout's stacks, down to the amount it wants.
                foreach (var target in _targets) {
                    if (_neverPutAway.Matches(target.Key)) {
                        continue;
                    }
                    var stacks = Inv.GetAllItems().Where(i => Items.Prefab(i) == target.Key).ToList();
                    // Stacks outside the loadout's positions and smaller stacks go first.
                    var own = _stackPositions[target.Key];
                    // Over is the amount beyond the target. For example, stacks of 30, 20 and 10
                    // against a target of 40 give an excess of 20. The 10 goes first, then 10 of
                    // the 20.
                    var over = stacks.Sum(s => s.m_stack) - target.Value;
                    foreach (var item in stacks.OrderBy(s => own.Contains(s.m_gridPos) ? 1 : 0)
                                               .ThenBy(s => s.m_stack)) {
                        if (over <= 0) {
                            break;
                        }
                        // A worn stack keeps at least one.
                        var amount = Math.Min(over, item.m_stack - (_ws.IsWorn(item) ? 1 : 0));
                        if (amount > 0) {
                            candidates.Add(new Spare(item, amount));
                            over -= amount;
                        }
                    }
                }
                return candidates;
            }

            private List<Spare> PutAway(List<Spare> candidates, bool reportLeftOver = true) {
                var leftOver = new List<Spare>();
                foreach (var candidate in candidates) {
                    var stack = candidate.Item;
                    // A candidate may already be gone, because an earlier transfer of the same
                    // stack emptied it.
                    if (!Inv.ContainsItem(stack)) {
                        continue;
                    }
                    var prefab = Items.Prefab(stack);
                    // Amount is capped by the current stack size, since a stack may have shrunk
                    // since the candidate was built.
                    var remaining = Math.Min(candidate.Amount, stack.m_stack);

                    // The chest it came from first.
                    var tried = false;
                    var backTo = _ws.SourceOf(stack);
                    if (backTo != null) {
                        tried = true;
                        var movedBack = _ws.Transfer(_ws.Me, backTo, stack, remaining, null, null, out _);
                        _report.PutAway(prefab, movedBack);
                        remaining -= movedBack;
                    }

                    // Then chests holding only this item, then chests holding it among other things, if
                    // that's allowed. Chests without it are left alone.
                    foreach (var pass in new[] { Holding.Only, Holding.AmongOthers }) {
                        if (pass == Holding.AmongOthers && !Plugin.MixedChests.Value) {
                            break;
                        }
                        foreach (var store in _ws.Chests) {
                            if (remaining <= 0) {
                                break;
                            }
                            // The source chest was already tried above, so it is skipped here to
                            // avoid sending to it twice.
                            if (ReferenceEquals(store, backTo) || Holds(store, prefab) != pass) {
                                continue;
                            }
                            tried = true;
                            var moved = _ws.Transfer(_ws.Me, store, stack, remaining, null, null, out _);
                            _report.PutAway(prefab, moved);
                            remaining -= moved;
                        }
                    }

                    // Whatever is left over stays in the inventory.
                    if (remaining > 0) {
                        leftOver.Add(new Spare(stack, remaining));
                        if (reportLeftOver) {
                            // Tried tells "every chest we could use was full" apart from "no chest
                            // holds this item at all".
                            if (tried) {
                                _report.ChestsFull(prefab, remaining);
                            } else {
                                _report.NoChest(prefab, remaining);
                            }
                        }
                    }
                }
                return leftOver;
            }

            /// <summary>
            /// Whether a chest's contents are only <paramref name="prefab"/> (Only), that and something
            /// else as well (AmongOthers), or none of it (None).
            /// </summary>
            private enum Holding { None, Only, AmongOthers }

            private static Holding Holds(Store chest, string prefab) {
                var holdsIt = false;
                var holdsOther = false;
                foreach (var item in chest.Inv.GetAllItems()) {
                    if (Items.Prefab(item) == prefab) {
                        holdsIt = true;
                    } else {
                        holdsOther = true;
                    }
                }
                if (!holdsIt) {
                    return Holding.None;
                }
                return holdsOther ? Holding.AmongOthers : Holding.Only;
            }

            // --- Filling back up ---

            private void Refill() {
                foreach (var slot in _gearSlots) {
                    RefillGear(slot);
                }
                foreach (var target in _targets) {
                    var prefab = target.Key;
                    // Counted after putting away and after gear refill, so only the real shortfall
                    // is taken.
                    var unmatched = target.Value - Items.Count(Inv, prefab);
                    if (unmatched <= 0) {
                        continue;
                    }
                    var taken = 0;
                    var stopped = false;
                    foreach (var store in _ws.Chests) {
                        foreach (var stack in store.Inv.GetAllItems().Where(i => Items.Prefab(i) == prefab)
                                                   .OrderByDescending(i => i.m_stack).ToList()) {
                            var want = Math.Min(unmatched, stack.m_stack);
                            // Less than wanted means the inventory is full.
                            var moved = _ws.Transfer(store, _ws.Me, stack, want, _stackPositions[prefab], _reserved,
                                out _);
                            taken += moved;
                            unmatched -= moved;
                            if (moved < want) {
                                stopped = true;
                            }
                            if (unmatched <= 0 || stopped) {
                                break;
                            }
                        }
                        if (unmatched <= 0 || stopped) {
                            break;
                        }
                    }
                    _report.Took(prefab, taken);
                    if (unmatched > 0) {
                        // Stopped means there was no room. Otherwise the chests simply didn't have
                        // enough.
                        if (stopped) {
                            _report.NoRoom(prefab, unmatched);
                        } else {
                            _report.Missing(prefab, unmatched);
                        }
                    }
                }
            }

            private void RefillGear(LoadoutSlot slot) {
                _assigned.TryGetValue(slot, out var have);
                if (have != null && Items.Matches(slot, have)) {
                    return; // already matches the loadout
                }
                Store from = null;
                ItemDrop.ItemData candidate = null;
                foreach (var store in _ws.Chests) {
                    foreach (var item in store.Inv.GetAllItems()) {
                        if (Items.Prefab(item) != slot.Prefab) {
                            continue;
                        }
                        // The best copy across all chests is chosen, and on a tie the first one
                        // found stays.
                        if (candidate == null || Items.Compare(slot, item, candidate) > 0) {
                            candidate = item;
                            from = store;
                        }
                    }
                }
                if (candidate == null) {
                    if (have == null) {
                        _report.Missing(slot.Prefab, 1);
                    }
                    return;
                }
                // An item already in hand stays unless the chest's copy matches the loadout.
                if (have != null && !Items.Matches(slot, candidate)) {
                    return;
                }
                var madeRoom = false;
                // A worn item in hand doesn't need to go first, since the new copy lands in
                // another slot. With no empty slot, the unworn one is swapped back into the chest
                // the new copy comes from.
                if (have != null && !_ws.IsWorn(have) && !HasEmptySlot(Inv)) {
                    // No empty slot: put the one in hand back first to make room.
                    if (_ws.Transfer(_ws.Me, from, have, 1, null, null, out _) == 0) {
                        _report.NoRoom(slot.Prefab, 1);
                        return;
                    }
                    madeRoom = true;
                }
                // Toward the loadout's slot, keeping clear of the loadout's other positions.
                if (_ws.Transfer(from, _ws.Me, candidate, 1, new[] { slot.Pos }, _reserved, out var moved) == 0 ||
                    moved == null) {
                    _report.NoRoom(slot.Prefab, 1);
                    return;
                }
                _assigned[slot] = moved;
                _report.Took(slot.Prefab, 1);
                if (!Items.Matches(slot, moved)) {
                    _report.Note($"{Items.Name(moved)}: the one in your loadout wasn't found, took " +
                                 Items.Describe(moved));
                }
                // madeRoom means the old item was already returned, so it isn't handled twice.
                if (have == null || madeRoom) {
                    return;
                }
                // The new copy is only equipped when it replaces one that was worn, so the player
                // isn't left without that slot.
                if (Plugin.AutoEquip.Value && slot.Worn && _ws.IsWorn(have) && _ws.Equip(moved)) {
                    _report.Equipped(moved);
                }
                if (_ws.IsWorn(have)) {
                    _report.Note($"Kept your other {Items.Describe(have)}: you're wearing it");
                } else if (_ws.Transfer(_ws.Me, from, have, 1, null, null, out _) == 0) {
                    _report.Note($"Kept your other {Items.Describe(have)}: no room to put it back");
                }
            }

            // --- Tidying up ---

            // Puts the loadout's items where the loadout asks for them, swapping with another of the
            // loadout's items in the way, or moving anything else out to a free slot outside the loadout.
            private void Arrange() {
                var placed = new HashSet<ItemDrop.ItemData>();
                // Planned items are the ones the loadout wants. They may be swapped with each
                // other, while anything else is moved out of the way.
                var planned = new HashSet<ItemDrop.ItemData>(_assigned.Values);
                foreach (var item in Inv.GetAllItems()) {
                    var prefab = Items.Prefab(item);
                    if (prefab != null && _targets.ContainsKey(prefab)) {
                        planned.Add(item);
                    }
                }

                // Top to bottom, left to right.
                var moved = 0;
                foreach (var slot in _loadout.Slots.OrderBy(s => s.Pos.y).ThenBy(s => s.Pos.x)) {
                    if (!InBounds(slot.Pos)) {
                        continue;
                    }
                    ItemDrop.ItemData item = _gearSlots.Contains(slot)
                        ? _assigned.TryGetValue(slot, out var assigned) ? assigned : null
                        : _stackSlots.Contains(slot) ? StackFor(slot, placed) : null;
                    if (item == null || placed.Contains(item)) {
                        continue;
                    }
                    placed.Add(item);
                    if (item.m_gridPos == slot.Pos) {
                        continue;
                    }
                    var from = item.m_gridPos;
                    var tenant = Inv.GetItemAt(slot.Pos.x, slot.Pos.y);
                    if (tenant == null) {
                        // Setting m_gridPos directly bypasses the inventory's own bookkeeping.
                        // Execute calls Changed afterwards for that reason.
                        item.m_gridPos = slot.Pos;
                    } else if (placed.Contains(tenant)) {
                        continue; // already placed for an earlier slot
                    } else if (planned.Contains(tenant)) {
                        tenant.m_gridPos = from;
                        item.m_gridPos = slot.Pos;
                    } else {
                        var free = FreeSlotOutsideLoadout();
                        // With no free slot outside the loadout, the tenant takes the item's old
                        // slot instead, a plain swap.
                        tenant.m_gridPos = free.x >= 0 ? free : from;
                        item.m_gridPos = slot.Pos;
                        _ws.Journal?.Line($"  move {Items.Prefab(tenant)} out of the way to slot " +
                                          $"{tenant.m_gridPos.x + 1},{tenant.m_gridPos.y + 1}");
                    }
                    moved++;
                    _ws.Journal?.Line($"  move {slot.Prefab} from slot {from.x + 1},{from.y + 1} to " +
                                      $"{slot.Pos.x + 1},{slot.Pos.y + 1}");
                }
                _report.Arranged(moved);
            }

            /// <summary>
            /// Spreads each of the loadout's stacks over the positions it's wanted at, each up to its
            /// slot's amount and the item's stack size, then moves any excess out of those positions.
            /// </summary>
            private void Distribute() {
                foreach (var entry in _stackPositions) {
                    var prefab = entry.Key;
                    var slots = _stackSlots.Where(s => s.Prefab == prefab && InBounds(s.Pos))
                                           .OrderBy(s => s.Pos.y).ThenBy(s => s.Pos.x).ToList();
                    var stacks = Inv.GetAllItems().Where(i => Items.Prefab(i) == prefab).ToList();
                    if (slots.Count == 0 || stacks.Count == 0) {
                        continue;
                    }
                    var max = stacks[0].m_shared.m_maxStackSize;

                    // What each position gets, in slot order, out of what is carried.
                    var share = new Dictionary<Vector2i, int>();
                    var have = stacks.Sum(s => s.m_stack);
                    foreach (var slot in slots) {
                        // Shares go in slot order, each capped by the slot amount, the stack size
                        // and what is left. For example, 70 carried against two slots of 50 with a
                        // stack size of 50 gives 50 and then 20.
                        var amount = Math.Min(Math.Min(slot.Amount, max), have);
                        share[slot.Pos] = amount;
                        have -= amount;
                    }

                    // What each stack can give up (a worn one keeps at least one).
                    var spare = new Dictionary<ItemDrop.ItemData, int>();
                    foreach (var stack in stacks) {
                        var lent = share.TryGetValue(stack.m_gridPos, out var l) ? l : 0;
                        if (_ws.IsWorn(stack)) {
                            lent = Math.Max(lent, 1);
                        }
                        spare[stack] = Math.Max(0, stack.m_stack - lent);
                    }
                    var givers = stacks.Where(s => spare[s] > 0)
                                       .OrderBy(s => share.ContainsKey(s.m_gridPos) ? 1 : 0).ToList();
                    foreach (var slot in slots) {
                        var receiver = Inv.GetItemAt(slot.Pos.x, slot.Pos.y);
                        // A slot taken by another item is skipped. Its share is then neither
                        // filled nor split off there.
                        if (receiver != null && Items.Prefab(receiver) != prefab) {
                            continue; // something else sits here
                        }
                        var need = share[slot.Pos] - (receiver?.m_stack ?? 0);
                        foreach (var giver in givers) {
                            if (need <= 0) {
                                break;
                            }
                            if (ReferenceEquals(giver, receiver) || spare[giver] <= 0) {
                                continue;
                            }
                            var lend = Math.Min(need, spare[giver]);
                            if (receiver == null) {
                                // A new empty stack placed directly at the slot's position.
                                receiver = giver.Clone();
                                receiver.m_stack = 0;
                                receiver.m_gridPos = slot.Pos;
                                receiver.m_equipped = false;
                                Inv.m_inventory.Add(receiver);
                            }
                            receiver.m_stack += lend;
                            giver.m_stack -= lend;
                            spare[giver] -= lend;
                            need -= lend;
                            _ws.Journal?.Line($"  split {prefab} x{lend} from slot {giver.m_gridPos.x + 1}," +
                                              $"{giver.m_gridPos.y + 1} to {slot.Pos.x + 1},{slot.Pos.y + 1}");
                            _report.Arranged(1);
                            // An emptied giver is removed, so no zero-sized stack stays in the
                            // inventory.
                            if (giver.m_stack <= 0) {
                                Inv.m_inventory.Remove(giver);
                            }
                        }
                    }

                    // Whatever is over a position's share moves out of the loadout's positions.
                    SplitOff(prefab, share, max);
                }
            }

            /// <summary>
            /// Moves what a stack at one of the loadout's positions holds beyond its share into other
            /// stacks of the item outside the loadout, or into free slots outside it, bottom row first.
            /// Stops when there's no free slot left.
            /// </summary>
            private void SplitOff(string prefab, Dictionary<Vector2i, int> share, int max) {
                foreach (var stack in Inv.GetAllItems().Where(i => Items.Prefab(i) == prefab).ToList()) {
                    if (!share.TryGetValue(stack.m_gridPos, out var lent)) {
                        continue; // not at one of the loadout's positions: nothing to move
                    }
                    // A worn stack keeps at least one, even when its share is zero.
                    var spare = stack.m_stack - (_ws.IsWorn(stack) ? Math.Max(lent, 1) : lent);
                    while (spare > 0) {
                        var target = Inv.GetAllItems().FirstOrDefault(i => !ReferenceEquals(i, stack) &&
                            Items.Prefab(i) == prefab && !share.ContainsKey(i.m_gridPos) && i.m_stack < max);
                        if (target == null) {
                            var free = FreeSlotOutsideLoadout();
                            if (free.x < 0) {
                                // With no free slot, the excess stays at the loadout's position
                                // above its share.
                                break;
                            }
                            target = stack.Clone();
                            target.m_stack = 0;
                            target.m_gridPos = free;
                            target.m_equipped = false;
                            Inv.m_inventory.Add(target);
                        }
                        // Each move fills the target up to the stack size. For example, a spare of
                        // 30 into a target holding 40 with a size of 50 moves 10, and the loop
                        // goes on.
                        var amount = Math.Min(spare, max - target.m_stack);
                        target.m_stack += amount;
                        stack.m_stack -= amount;
                        spare -= amount;
                        _ws.Journal?.Line($"  split {prefab} x{amount} from slot {stack.m_gridPos.x + 1}," +
                                          $"{stack.m_gridPos.y + 1} to {target.m_gridPos.x + 1}," +
                                          $"{target.m_gridPos.y + 1}, outside the loadout");
                        _report.Arranged(1);
                    }
                    // A stack whose share was zero has been moved out whole; it's removed like an
                    // emptied giver.
                    if (stack.m_stack <= 0) {
                        Inv.m_inventory.Remove(stack);
                    }
                }
            }

            private ItemDrop.ItemData StackFor(LoadoutSlot slot, HashSet<ItemDrop.ItemData> placed) {
                // The not yet placed stacks of the slot's item.
                var matching = Inv.GetAllItems()
                    .Where(i => Items.Prefab(i) == slot.Prefab && !placed.Contains(i)).ToList();
                var atSlot = matching.FirstOrDefault(s => s.m_gridPos == slot.Pos);
                if (atSlot != null) {
                    return atSlot; // already at the slot's position
                }
                var own = _stackPositions[slot.Prefab];
                // Stacks away from the loadout's own positions are preferred, then the biggest, so
                // stacks already in place aren't taken from another slot.
                return matching.OrderBy(s => own.Contains(s.m_gridPos) ? 1 : 0)
                               .ThenByDescending(s => s.m_stack)
                               .FirstOrDefault();
            }

            // A free slot the loadout doesn't use, bottom row first, left to right; (-1, -1) if none.
            private Vector2i FreeSlotOutsideLoadout() {
                for (var row = Inv.GetHeight() - 1; row >= 0; row--) {
                    for (var col = 0; col < Inv.GetWidth(); col++) {
                        var pos = new Vector2i(col, row);
                        if (_reserved.Contains(pos) || Inv.GetItemAt(col, row) != null) {
                            continue;
                        }
                        return pos;
                    }
                }
                return new Vector2i(-1, -1);
            }

            private bool InBounds(Vector2i pos) {
                return pos.x >= 0 && pos.y >= 0 && pos.x < Inv.GetWidth() && pos.y < Inv.GetHeight();
            }

            private static bool HasEmptySlot(Inventory inventory) {
                // This counts stacks against the grid size. A full count means no empty slot,
                // whatever the stacks hold.
                return inventory.NrOfItems() < inventory.GetWidth() * inventory.GetHeight();
            }
        }
    }
}
