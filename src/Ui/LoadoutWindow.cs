using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Kitbag.Ui
{
    internal static class LoadoutWindow
    {
        private static GameObject _window;
        private static RectTransform _rect;
        private static InventoryGrid _grid;
        private static TMP_Text _title;
        private static TMP_Text _weight;
        /// <summary>
        /// Grown holds the window rect and each ancestor of the grid whose vertical anchors are
        /// equal. BaseSizes holds each one's sizeDelta from build time at the same index, so
        /// FitRows can restore them before growing.
        /// </summary>
        private static readonly List<RectTransform> Grown = new List<RectTransform>();
        private static readonly List<Vector2> BaseSizes = new List<Vector2>();
        /// <summary>
        /// Scratch buffer for GetWorldCorners: index 0 is the bottom-left corner and index 1 is the
        /// top-left.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Height of the copied grid at build time, which FitRows counts as room already present.
        /// </summary>
        private static float _baseGridHeight;
        /// <summary>
        /// Display-only inventory rebuilt from the loadout's slots; it is null until the first
        /// Rebuild.
        /// </summary>
        private static Inventory _view;
        /// <summary>
        /// Starts true so the first Update builds _view, and every change to the loadout sets it
        /// again.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Set by Open so the grid's scroll view is reset once, on the first Update after opening.
        /// </summary>
        private static bool _resetView;
        public static bool IsOpen => _window != null && _window.activeSelf;

        /// <summary>
        /// The slot whose cell is highlighted and that SetAmount, ToggleWorn and RemoveSelected act
        /// on; it is null when none is selected.
        /// </summary>
        public static LoadoutSlot Selected { get; private set; }

        // Grows the grid and the rects around it to hold every row of the bag, then
        // shrinks the window if its bottom falls below the screen.
        private static void FitRows(int rows)
        {
            // Restoring the base sizes and scale first makes the result depend only on rows, not
            // on earlier calls.
            for (var i = 0; i < Grown.Count; i++) Grown[i].sizeDelta = BaseSizes[i];
            _rect.localScale = Vector3.one;
            // For example, with an element space of 70, 4 rows and a base grid height of 210, each
            // grown rect gains 70 in height. Rows that already fit give 0.
            var extra = Mathf.Max(0f, rows * _grid.m_elementSpace - _baseGridHeight);
            foreach (var rect in Grown) rect.sizeDelta += new Vector2(0f, extra);
            _rect.GetWorldCorners(Corners);
            var bottom = Corners[0].y;
            var top = Corners[1].y;
            // A bottom below zero means the window runs past the bottom edge.
            if (bottom < 0f && top > bottom)
            {
                // Scaling about the top-left pivot keeps the top in place and pulls the bottom to
                // about zero. For example, top 900 and bottom -100 give a scale of 0.9. The scale
                // never goes below half size.
                var scale = Mathf.Max(0.5f, top / (top - bottom));
                _rect.localScale = new Vector3(scale, scale, 1f);
            }
        }

        /// <summary>
        /// _held is the loadout slot being moved with the pointer, _heldGo is the drag image that
        /// follows it, and _usedFrame is the frame of the last click this window consumed, or -1
        /// for none.
        /// </summary>
        private static LoadoutSlot _held;
        private static GameObject _heldGo;
        private static int _usedFrame = -1;

        /// <summary>
        /// Every edit re-reads this, so changing the panel's selection retargets the window. It is
        /// null when no store is loaded or nothing is selected.
        /// </summary>
        private static Loadout Target
        {
            get
            {
                var book = LoadoutStore.Current;
                return book == null || KitbagPanel.Selected == null ? null : book.Find(KitbagPanel.Selected);
            }
        }

        public static bool Open()
        {
            var gui = InventoryGui.instance;
            // Returns false without showing anything when the GUI, the local player or a target
            // loadout is missing, or when the window can't be built.
            if (gui == null || Player.m_localPlayer == null || Target == null) return false;
            if (_window == null && !Build(gui)) return false;
            RemoveDumpButton();
            // The window takes the chest window's place, so an open container is closed and any
            // drag in progress is cancelled first.
            if (gui.m_currentContainer != null) gui.CloseContainer();
            gui.SetupDragItem(null, null, 1);
            Selected = null;
            _dirty = true;
            _resetView = true;
            _window.SetActive(true);
            // The window is sized to the real bag's row count, which is also the height Rebuild
            // gives the view.
            FitRows(Player.m_localPlayer.GetInventory().GetHeight());
            return true;
        }

        public static void Close()
        {
            // Dropping the hold destroys the drag image so it doesn't outlive the window.
            DropHeld();
            Selected = null;
            if (_window != null) _window.SetActive(false);
        }

        /// <summary>
        /// Lets other code mark the view stale after editing the loadout, so the next Update
        /// rebuilds it.
        /// </summary>
        public static void Changed() => _dirty = true;

        public static void Update()
        {
            if (!IsOpen) return;
            var gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            var loadout = Target;
            // If the inventory is hidden, a container is open or the loadout is gone, editing
            // stops through the panel instead of drawing stale data.
            if (gui == null || player == null || loadout == null || !InventoryGui.IsVisible() || gui.m_currentContainer != null)
            {
                KitbagPanel.StopEditing();
                return;
            }
            if (_dirty) Rebuild(player, loadout);
            if (_title != null) _title.text = "Loadout: " + loadout.Name;
            if (_weight != null) _weight.text = Mathf.CeilToInt(_view.GetTotalWeight()).ToString();
            // The held slot's item in the view is passed as the grid's drag item, or null when
            // nothing is held.
            _grid.UpdateInventory(_view, player, _held == null ? null : _view.GetItemAt(_held.Pos.x, _held.Pos.y));
            if (_resetView)
            {
                _grid.ResetView();
                _resetView = false;
            }
            // The highlight follows the selected loadout slot.
            foreach (var element in _grid.m_elements) element.m_selected.SetActive(Selected != null && element.Position == Selected.Pos);
            // Everything below runs only while a slot is held.
            if (_held == null) return;
            if (_heldGo != null) _heldGo.transform.position = ZInput.pointerPosition;
            // The right button cancels the move and leaves the slot where it was. Recording the
            // frame keeps OnRightClick and the right-click patch from acting on the same click.
            if (ZInput.GetMouseButtonDown(1))
            {
                DropHeld();
                _usedFrame = Time.frameCount;
            }
            else if (ZInput.GetMouseButtonDown(0) && !RectTransformUtility.RectangleContainsScreenPoint(_rect, ZInput.pointerPosition))
            {
                // A left click outside the window puts the held slot back when the pointer is over
                // the Kitbag panel; anywhere else, it takes the slot out of the loadout.
                if (KitbagPanel.ContainsPointer()) DropHeld();
                else RemoveHeld();
                _usedFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// Called from the click patches: a click on another grid while a loadout item is held
        /// takes that item out of the loadout. Returns true when the game's own handler must
        /// stand down.
        /// </summary>
        public static bool UsesClick()
        {
            if (!IsOpen) return false;
            if (_held != null)
            {
                RemoveHeld();
                _usedFrame = Time.frameCount;
                return true;
            }
            // With nothing held, the game stands down only if Update already used this frame's
            // click.
            return _usedFrame == Time.frameCount;
        }

        /// <summary>True if the loadout window already used this frame's click, so the game
        /// must not use it too.</summary>
        public static bool UsedClickThisFrame()
        {
            return IsOpen && _usedFrame == Time.frameCount;
        }

        /// <summary>
        /// Only stackable items take an amount. It is clamped to 1..max stack, so with a max of 50,
        /// 80 becomes 50 and 0 becomes 1. An unchanged amount skips the save.
        /// </summary>
        public static void SetAmount(int amount)
        {
            var slot = Selected;
            ItemDrop.ItemData.SharedData shared = slot == null ? null : Items.Shared(slot.Prefab);
            if (shared == null || shared.m_maxStackSize <= 1) return;
            amount = Mathf.Clamp(amount, 1, shared.m_maxStackSize);
            if (amount == slot.Amount) return;
            slot.Amount = amount;
            Save();
        }

        /// <summary>
        /// Flips the flag without checking wearability; SelectedIsWearable reports that separately.
        /// </summary>
        public static void ToggleWorn()
        {
            if (Selected == null) return;
            Selected.Worn = !Selected.Worn;
            Save();
        }

        public static void RemoveSelected()
        {
            var loadout = Target;
            if (loadout == null || Selected == null) return;
            var slot = Selected;
            // Dropping the hold first keeps a removed slot from staying attached to the pointer.
            DropHeld();
            Remove(loadout, slot);
        }

        /// <summary>True if the selected loadout item can be worn (so the Worn tick applies to it).</summary>
        public static bool SelectedIsWearable()
        {
            // Made from the slot itself: the view is only rebuilt on the next Update, after a change.
            var item = Selected == null ? null : StandIn(Selected);
            return item != null && item.IsEquipable();
        }

        /// <summary>
        /// Left-click handler for the copied grid. A drag from another grid adds that item to the
        /// loadout. With a slot held, the click places it. Otherwise the click selects the slot
        /// under the pointer and picks it up.
        /// </summary>
        private static void OnSelected(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
        {
            var gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            var loadout = Target;
            if (gui == null || player == null || loadout == null) return;
            // An item being dragged into it is put into the loadout, not moved from it.
            if (gui.m_dragGo != null && gui.m_dragItem != null)
            {
                var real = gui.m_dragItem;
                var amount = gui.m_dragAmount;
                // The game's drag is cleared before Add, so the dragged item stays where it was
                // and only its details and amount are recorded.
                gui.SetupDragItem(null, null, 1);
                Add(loadout, player, real, amount, pos);
                return;
            }
            if (_held != null)
            {
                Place(pos);
                return;
            }
            Selected = SlotAt(loadout, pos);
            if (Selected != null) PickUp(gui, Selected);
            // A click on empty space also reaches the customise panel.
            KitbagPanel.OnSlotSelected();
        }

        private static void OnRightClick(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        {
            // Skipped when Update already used this right-click to cancel a hold.
            if (_usedFrame == Time.frameCount) return;
            if (_held != null)
            {
                DropHeld();
                return;
            }
            var loadout = Target;
            var slot = loadout == null ? null : SlotAt(loadout, pos);
            // With nothing held, a right-click on an occupied cell takes that slot out of the
            // loadout.
            if (slot != null) Remove(loadout, slot);
        }

        /// <summary>Puts an item from the player's inventory into the loadout, stacking onto a
        /// matching bundle only if there is room in it.</summary>
        private static void Add(Loadout loadout, Player player, ItemDrop.ItemData real, int amount, Vector2i pos)
        {
            var existing = SlotAt(loadout, pos);
            // Stacking happens only onto the same prefab with room left. For example, 30 in a
            // 50-stack plus 40 dragged adds 20, and the other 20 are not recorded.
            if (existing != null && existing.Prefab == Items.Prefab(real) && StackRoom(existing) > 0)
            {
                var add = Mathf.Min(StackRoom(existing), amount);
                existing.Amount += add;
                Selected = existing;
                if (Save()) KitbagPanel.SetStatus($"Added {Items.Name(real)} x{add} to slot {pos.x + 1},{pos.y + 1}: x{existing.Amount} now.");
                return;
            }
            // Otherwise a new slot built from the item replaces whatever was in the cell,
            // including a full stack or a different item.
            var slot = LoadoutStore.SlotFor(player, real);
            if (slot == null)
            {
                KitbagPanel.SetStatus("That item has no item ID, so it can't go in a loadout.");
                return;
            }
            slot.Pos = pos;
            slot.Amount = Mathf.Clamp(amount, 1, real.m_shared.m_maxStackSize);
            loadout.Slots.RemoveAll(s => s.Pos == pos);
            loadout.Slots.Add(slot);
            // Slots are kept sorted by row, then by column, so (3,0) comes before (0,1).
            loadout.Slots.Sort((a, b) => a.Pos.y != b.Pos.y ? a.Pos.y.CompareTo(b.Pos.y) : a.Pos.x.CompareTo(b.Pos.x));
            Selected = slot;
            if (Save()) KitbagPanel.SetStatus($"Added {Items.Describe(real)}{(real.m_shared.m_maxStackSize > 1 ? $" x{slot.Amount}" : "")} to {loadout.Name}, slot {pos.x + 1},{pos.y + 1}.");
        }

        private static void Place(Vector2i pos)
        {
            var loadout = Target;
            var held = _held;
            // The hold ends before anything else, so a click on the slot's own cell just puts it
            // down unchanged.
            DropHeld();
            if (loadout == null || held.Pos == pos) return;
            var existing = SlotAt(loadout, pos);
            // A matching stack with room takes as much of the held amount as fits, and the held
            // slot is deleted once it is empty.
            var room = existing != null && existing.Prefab == held.Prefab ? StackRoom(existing) : 0;
            if (room > 0)
            {
                var moved = Mathf.Min(room, held.Amount);
                existing.Amount += moved;
                held.Amount -= moved;
                if (held.Amount <= 0) loadout.Slots.Remove(held);
                Selected = existing;
                if (Save()) KitbagPanel.SetStatus($"Stacked {Items.Name(existing.Prefab)}: x{existing.Amount} in slot {pos.x + 1},{pos.y + 1}{(held.Amount > 0 ? $", x{held.Amount} left in {held.Pos.x + 1},{held.Pos.y + 1}." : ".")}");
                return;
            }
            // Otherwise the two slots swap cells, or the held slot moves into an empty one.
            if (existing != null) existing.Pos = held.Pos;
            held.Pos = pos;
            Selected = held;
            Save();
        }

        /// <summary>
        /// Free space left in a slot's stack. A prefab that doesn't stack or isn't found gives 0,
        /// and an over-full slot gives 0 rather than a negative number.
        /// </summary>
        private static int StackRoom(LoadoutSlot slot)
        {
            var shared = Items.Shared(slot.Prefab);
            return shared != null && shared.m_maxStackSize > 1 ? Mathf.Max(0, shared.m_maxStackSize - slot.Amount) : 0;
        }

        private static void RemoveHeld()
        {
            var loadout = Target;
            var slot = _held;
            DropHeld();
            if (loadout != null && slot != null) Remove(loadout, slot);
        }

        /// <summary>
        /// Clearing a Selected that points at the removed slot stops later edits from acting on a
        /// slot no longer in the loadout.
        /// </summary>
        private static void Remove(Loadout loadout, LoadoutSlot slot)
        {
            loadout.Slots.Remove(slot);
            if (Selected == slot) Selected = null;
            if (Save()) KitbagPanel.SetStatus($"Took {Items.Name(slot.Prefab)} out of {loadout.Name}. To put it back, add it from your inventory again.");
        }

        private static void PickUp(InventoryGui gui, LoadoutSlot slot)
        {
            DropHeld();
            _held = slot;
            // The drag image shows what the view draws at the slot's cell. With no view yet or no
            // drag prefab, the slot is still held, but nothing follows the pointer.
            var shown = _view == null ? null : _view.GetItemAt(slot.Pos.x, slot.Pos.y);
            if (shown == null || gui.m_dragItemPrefab == null) return;
            _heldGo = Object.Instantiate(gui.m_dragItemPrefab, gui.transform);
            _heldGo.name = "KitbagHeld";
            var icon = _heldGo.transform.Find("icon");
            var nameText = _heldGo.transform.Find("name");
            var amountText = _heldGo.transform.Find("amount");
            if (icon != null) icon.GetComponent<Image>().sprite = shown.GetIcon();
            if (nameText != null) nameText.GetComponent<TMP_Text>().text = Localization.instance.Localize(shown.m_shared.m_name);
            if (amountText != null) amountText.GetComponent<TMP_Text>().text = slot.Amount > 1 ? slot.Amount.ToString() : "";
            _heldGo.transform.position = ZInput.pointerPosition;
        }

        /// <summary>
        /// Only releases the hold: the slot keeps its position and nothing is saved.
        /// </summary>
        private static void DropHeld()
        {
            _held = null;
            if (_heldGo != null) Object.Destroy(_heldGo);
            _heldGo = null;
        }

        /// <summary>
        /// Marks the view for rebuild and refreshes the panel whether or not saving worked; callers
        /// post a status message only when it returns true.
        /// </summary>
        private static bool Save()
        {
            _dirty = true;
            var saved = KitbagPanel.SaveChanges();
            KitbagPanel.OnSlotSelected();
            return saved;
        }

        private static void Rebuild(Player player, Loadout loadout)
        {
            var real = player.GetInventory();
            // The view copies the real bag's width, height and background, so loadout positions
            // map to the same cells.
            _view = new Inventory("Loadout", real.GetBkg(), real.GetWidth(), real.GetHeight());
            foreach (var slot in loadout.Slots)
            {
                // A slot that no longer fits the bag is left off the screen.
                if (slot.Pos.x < 0 || slot.Pos.y < 0 || slot.Pos.x >= real.GetWidth() || slot.Pos.y >= real.GetHeight()) continue;
                var data = StandIn(slot);
                if (data != null) _view.m_inventory.Add(data);
            }
            // Items went straight into the list, so the total weight is recomputed here before
            // Update reads it.
            _view.UpdateTotalWeight();
            _dirty = false;
        }

        /// <summary>An item made the way the loadout records it, for the grid to draw — never real.</summary>
        private static ItemDrop.ItemData StandIn(LoadoutSlot slot)
        {
            // Returns null when the object database isn't loaded or the prefab has no ItemDrop,
            // and Rebuild then leaves that slot undrawn.
            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(slot.Prefab);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) return null;
            var data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            // Stored values are kept within what the item allows: amount 1..max stack, quality at
            // least 1, style at least 0. Durability is set to full.
            data.m_stack = Mathf.Clamp(slot.Amount, 1, Mathf.Max(1, data.m_shared.m_maxStackSize));
            data.m_quality = slot.Quality > 0 ? slot.Quality : 1;
            data.m_variant = slot.Style >= 0 ? slot.Style : 0;
            data.m_crafterName = slot.Crafter;
            data.m_crafterID = 0;
            data.m_gridPos = slot.Pos;
            data.m_equipped = slot.Worn;
            data.m_durability = data.GetMaxDurability();
            return data;
        }

        /// <summary>
        /// Returns the first slot at the cell, or null. Add clears a cell before putting a new slot
        /// in it.
        /// </summary>
        private static LoadoutSlot SlotAt(Loadout loadout, Vector2i pos) => loadout.Slots.Find(s => s.Pos == pos);

        /// <summary>
        /// Copies the game's chest window, with its title bar, weight and grid, and hides
        /// the chest's own buttons.
        /// </summary>
        private static bool Build(InventoryGui gui)
        {
            var chest = gui.m_container;
            // The game's chest window is the template; without it nothing is built.
            if (chest == null) return false;
            _window = Object.Instantiate(chest.gameObject, chest.parent);
            _window.name = "KitbagLoadoutWindow";
            _window.SetActive(false);
            _rect = (RectTransform)_window.transform;
            // The copy becomes the sibling right after the chest window, so it draws above it.
            _rect.SetSiblingIndex(chest.GetSiblingIndex() + 1);
            _grid = _window.GetComponentInChildren<InventoryGrid>(true);
            if (_grid == null)
            {
                Object.Destroy(_window);
                _window = null;
                Plugin.Log.LogWarning("Kitbag couldn't build the loadout window: the chest window has no grid.");
                return false;
            }
            // The title and weight labels and the chest buttons are found in the copy by the same
            // child path they have in the original.
            _title = Twin<TMP_Text>(gui.m_containerName, chest);
            _weight = Twin<TMP_Text>(gui.m_containerWeight, chest);
            HideTwin(gui.m_takeAllButton, chest);
            HideTwin(gui.m_stackAllButton, chest);
            RemoveDumpButton();
            // The grid's copied elements are the chest's, so they go.
            for (var i = _grid.m_gridRoot.childCount - 1; i >= 0; i--) Object.Destroy(_grid.m_gridRoot.GetChild(i).gameObject);
            _grid.m_onSelected = OnSelected;
            _grid.m_onRightClick = OnRightClick;
            // Every cell accepts a dropped drag, so items can land on occupied cells and Add
            // decides what happens.
            _grid.CanDropDragOntoItem = _ => true;
            // Keeps the window's top-left corner in place, so it grows downward.
            var anchor = (Vector2)_rect.localPosition + Vector2.Scale(new Vector2(_rect.rect.xMin, _rect.rect.yMax), _rect.localScale);
            _rect.pivot = new Vector2(0, 1);
            _rect.localPosition = anchor;
            Grown.Clear();
            BaseSizes.Clear();
            // Walks from the grid up to the window, collecting rects with equal vertical anchors,
            // whose height follows sizeDelta. Rects stretched vertically follow their parent
            // instead.
            for (Transform step = _grid.transform; step != null && step != _rect.parent; step = step.parent)
                if (step is RectTransform rect && (rect == _rect || rect.anchorMin.y == rect.anchorMax.y))
                {
                    Grown.Add(rect);
                    BaseSizes.Add(rect.sizeDelta);
                }
            _baseGridHeight = ((RectTransform)_grid.transform).rect.height;
            return true;
        }

        /// <summary>Finds the copy of a piece of the chest window by its path through it.</summary>
        private static T Twin<T>(Component part, Transform originalRoot) where T : Component
        {
            // Records sibling indices from the part up to the original root, then replays them in
            // reverse from the copy's root. It returns null when the part isn't under the root or
            // the copy's tree differs.
            if (part == null) return null;
            var path = new List<int>();
            for (var step = part.transform; step != originalRoot; step = step.parent)
            {
                if (step == null) return null;
                path.Add(step.GetSiblingIndex());
            }
            var copy = _window.transform;
            for (var i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] >= copy.childCount) return null;
                copy = copy.GetChild(path[i]);
            }
            return copy.GetComponent<T>();
        }

        private static void HideTwin(Component part, Transform originalRoot)
        {
            var twin = Twin<Transform>(part, originalRoot);
            if (twin != null) twin.gameObject.SetActive(false);
        }

        private static void RemoveDumpButton()
        {
            // The search covers inactive children too. DestroyImmediate removes the button at once
            // rather than at the end of the frame.
            var button = FindDeep(_window.transform, DumpButton.Name);
            if (button != null) Object.DestroyImmediate(button.gameObject);
        }

        private static Transform FindDeep(Transform root, string name)
        {
            // The search includes the root itself and inactive objects, and returns the first
            // match.
            foreach (var child in root.GetComponentsInChildren<Transform>(true)) if (child.name == name) return child;
            return null;
        }
    }
}
