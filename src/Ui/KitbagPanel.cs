/*
 * Builds, shows and drives a side panel beside the player's inventory for managing saved loadouts.
 * The panel is created once, lazily, on the first Open through Jotunn's GUIManager, then only
 * shown and hidden. Two overlapping halves share the same space: the main half lists loadouts in
 * six scrolling rows and has a name field and action buttons, and the edit half drives
 * LoadoutWindow while a loadout is being changed. Shared static state holds the selected loadout
 * name, the scroll offset, the input-blocking flags and the pending two-press confirmation. Each
 * action changes LoadoutStore.Current, then calls SaveChanges, which saves, notifies LoadoutWindow
 * and calls Refresh before the action writes its own status line.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Kitbag.Ui
{
    // The panel shown beside the open inventory. It lists the saved loadouts and has the buttons
    // that act on them. A second half of the panel is shown while a loadout is being edited in the
    // loadout window; only one of the two halves is visible at a time.
    internal static class KitbagPanel
    {
        // The top-centre anchor every element is laid out from, so offsets are distances from the
        // panel's top edge.
        private static readonly Vector2 Top = new Vector2(0.5f, 1f);

        // The list shows six rows and scrolls past that.
        private const int Rows = 6;

        /// <summary>
        /// Inner is the width of full-width elements, 20 short of the panel on each side. Two Half
        /// buttons centred at ±(280-136)/2 = ±72 span -140..-4 and 4..140, leaving an 8 px gap
        /// between them and lining their outer edges up with the full-width rows.
        /// </summary>
        private const float Width = 320f;
        private const float Inner = 280f;
        private const float Half = 136f;
        private const float RowHeight = 30f;
        private const float ButtonHeight = 32f;
        private const float Gap = 6f;
        /// <summary>
        /// Height of the wrapping status text at the bottom; longer messages are cut off, not
        /// grown.
        /// </summary>
        private const float StatusHeight = 100f;

        /// <summary>
        /// Null until Build succeeds, which is how Open knows it still has to build. Every other
        /// field below is filled by Build and its helpers.
        /// </summary>
        private static GameObject _panel;
        private static RectTransform _rect;
        private static Text _title;
        private static GameObject _main;
        private static GameObject _edit;
        private static Text _status;
        private static RectTransform _list;
        private static InputField _name;
        private static Text _deathRunLabel;
        private static Text _equipLabel;
        private static Text _slotLabel;
        private static InputField _amount;
        private static GameObject _wornButton;
        private static Text _wornLabel;
        private static GameObject _removeButton;
        /// <summary>
        /// Parallel lists indexed by visible row (0 to Rows-1), filled in BuildMain; Refresh and
        /// OnRow index them directly, so each must hold exactly Rows entries.
        /// </summary>
        private static readonly List<GameObject> RowButtons = new List<GameObject>();
        private static readonly List<Text> RowTexts = new List<Text>();
        /// <summary>
        /// The four stack-amount controls, shown and hidden together by RefreshEdit.
        /// </summary>
        private static readonly List<GameObject> AmountRow = new List<GameObject>();

        /// <summary>
        /// Kept as a name, not an object, so Refresh can look it up again and drop it once that
        /// loadout is gone.
        /// </summary>
        private static string _selected;
        /// <summary>
        /// Index of the loadout shown in the first row.
        /// </summary>
        private static int _scroll;
        /// <summary>
        /// True only while this panel holds GUIManager's input block, so ReleaseInput never undoes
        /// a block it didn't set.
        /// </summary>
        private static bool _blocking;
        /// <summary>
        /// Lets Escape still be handled on the frame right after a field stops being focused.
        /// </summary>
        private static bool _typingLastFrame;

        // Delete and Replace take two presses, the second within the window, so an accidental click
        // costs a press.
        private static string _confirm;
        /// <summary>
        /// A Time.time deadline, paired with _confirm.
        /// </summary>
        private static float _confirmUntil;
        private const int MaxNameLength = 24;
        private const float ConfirmSeconds = 4f;

        /// <summary>
        /// True only while the panel is open and its edit half is the active one.
        /// </summary>
        private static bool Editing => IsOpen && _edit != null && _edit.activeSelf;
        public static bool IsOpen => _panel != null && _panel.activeSelf;

        // The loadout the panel has selected.
        public static string Selected => _selected;

        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        private static void Open()
        {
            // If Build fails, _panel stays null and nothing is shown, so the next Open tries
            // again.
            if (_panel == null && !Build()) return;

            _panel.SetActive(true);
            // Last among its siblings, so it draws above them.
            _panel.transform.SetAsLastSibling();
            KeepOnScreen();
            ShowMain();

            var book = LoadoutStore.Current;
            // Select also copies the name into the name field and clears any pending confirmation.
            if (book != null && book.ActiveLoadout != null) Select(book.ActiveLoadout.Name);

            // The opening status depends on the state: no loadouts at all, a death run in
            // progress, or the ordinary hint.
            if (book != null && book.Loadouts.Count == 0)
                SetStatus("No loadouts yet. Set up your inventory the way you like it, type a name and press Save as new.");
            else if (book != null && book.Recovering)
                SetStatus($"On a death run: {book.ReturnTo} comes back when you loot your grave{DeathRun.Where(book)}. End death run switches back now.");
            else
                SetStatus($"Pick a loadout. Use makes it the one {Plugin.Key.Value} refills from.");

            Refresh();
        }

        public static void Close()
        {
            // A no-op when already closed, so it can be called freely.
            if (!IsOpen) return;

            // Closes the loadout window and releases any input block before hiding, so the game
            // isn't left unable to read keys; clearing _confirm means a reopened panel needs a
            // fresh double press.
            StopEditing();
            ReleaseInput();
            _confirm = null;
            _panel.SetActive(false);
        }

        // Run every frame while the panel is open.
        public static void Update()
        {
            if (!IsOpen) return;
            // Hides itself as soon as the inventory closes or the plugin is turned off.
            if (!InventoryGui.IsVisible() || !Plugin.Enabled.Value)
            {
                Close();
                return;
            }

            // Typing means either text field has keyboard focus.
            bool typing = (_name != null && _name.isFocused) || (_amount != null && _amount.isFocused);
            if (typing && !_blocking)
            {
                // Keep the game from reacting to keys while a field is being typed in.
                GUIManager.BlockInput(true);
                _blocking = true;
            }

            // Blocking input takes Escape away from the game too, so handle it here: release the
            // input and close the inventory.
            if ((typing || _typingLastFrame) && ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                _typingLastFrame = false;
                ReleaseInput();
                // Returning skips the repositioning and scrolling for this frame.
                InventoryGui.instance.Hide();
                return;
            }

            // Releases the block once neither field has focus.
            if (!typing && _blocking) ReleaseInput();
            _typingLastFrame = typing;

            KeepOnScreen();

            // The wheel scrolls the list, but only while the list is showing.
            var book = LoadoutStore.Current;
            // The list only scrolls when there are more than Rows loadouts. A positive wheel value
            // moves toward the top, so _scroll 2 becomes 1; Refresh clamps the result.
            if (!Editing && book != null && book.Loadouts.Count > Rows && _list != null
                && RectTransformUtility.RectangleContainsScreenPoint(_list, ZInput.pointerPosition))
            {
                float wheel = ZInput.GetMouseScrollWheel();
                if (wheel != 0f)
                {
                    _scroll += wheel > 0f ? -1 : 1;
                    Refresh();
                }
            }
        }

        // Shift the panel back inside the screen when any edge sticks out.
        // The corner buffer is reused to avoid allocating an array on every call.
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// The corners come back as bottom-left, top-left, top-right, bottom-right, compared
        /// against screen pixels. The top check runs after the bottom check and the left check
        /// after the right one, so a panel larger than the screen keeps its top-left corner
        /// visible. Example: a right edge at 2000 on a 1920-wide screen gives dx = -80.
        /// </summary>
        private static void KeepOnScreen()
        {
            _rect.GetWorldCorners(Corners);

            float dx = 0f;
            float dy = 0f;
            if (Corners[0].y < 0f) dy = -Corners[0].y;
            if (Corners[1].y + dy > Screen.height) dy = Screen.height - Corners[1].y;
            if (Corners[2].x > Screen.width) dx = Screen.width - Corners[2].x;
            if (Corners[0].x + dx < 0f) dx = -Corners[0].x;

            if (dx != 0f || dy != 0f) _rect.position += new Vector3(dx, dy, 0f);
        }

        /// <summary>
        /// False while the panel is closed.
        /// </summary>
        public static bool ContainsPointer()
        {
            return IsOpen && RectTransformUtility.RectangleContainsScreenPoint(_rect, ZInput.pointerPosition);
        }

        public static void SetStatus(string text)
        {
            if (_status != null) _status.text = text;
        }

        // Save with a result line the player can read.
        public static bool SaveChanges()
        {
            // Save returns an error message, or null on success.
            var error = LoadoutStore.Save();
            if (error != null) SetStatus($"Couldn't save the loadout file: {error}");
            // The loadout window's buttons follow the active loadout, and this can change it.
            LoadoutWindow.Changed();
            Refresh();
            // Callers only write their own status when this returns true, so a failed save's error
            // message stays on screen.
            return error == null;
        }

        // A run put items back, possibly with a result line for what it wanted and didn't get.
        public static void ShowResult(string summary, List<string> details)
        {
            // Results that arrive while the panel is closed are dropped. Details are appended one
            // per line after the summary.
            if (!IsOpen) return;

            SetStatus(details.Count > 0 ? summary + "\n" + string.Join("\n", details) : summary);
        }

        public static void OnSlotSelected()
        {
            RefreshEdit();
        }

        public static void StopEditing()
        {
            // Recorded before closing, so "Done editing." is shown only when editing really ended.
            bool editing = LoadoutWindow.IsOpen;
            LoadoutWindow.Close();
            // The loadout window is closed even if the panel was never built.
            if (_panel == null) return;

            ShowMain();
            if (editing && IsOpen) SetStatus("Done editing.");
            Refresh();
        }

        // ----- filling the panel ---------------------------------------------------------------

        public static void Refresh()
        {
            // Nothing to fill before Build.
            if (_panel == null) return;

            var book = LoadoutStore.Current;
            // Without a book an empty list is used, so every row hides.
            var loadouts = book != null ? book.Loadouts : new List<Loadout>();

            // A selection name that no longer exists falls back to the active loadout, or the
            // first one.
            if (_selected != null && (book == null || book.Find(_selected) == null)) _selected = null;
            // The book is not null here, since loadouts is only non-empty when it came from the
            // book.
            if (_selected == null && loadouts.Count > 0)
                _selected = (book.ActiveLoadout ?? loadouts[0]).Name;

            // Example: with 9 loadouts the largest offset is 3, so the rows show indexes 3 to 8;
            // with six or fewer it is always 0.
            _scroll = Mathf.Clamp(_scroll, 0, Math.Max(0, loadouts.Count - Rows));

            for (int row = 0; row < Rows; row++)
            {
                int index = row + _scroll;
                bool used = index < loadouts.Count;
                RowButtons[row].SetActive(used);
                if (!used) continue;

                var loadout = loadouts[index];
                // The selection is matched ignoring letter case.
                bool selected = string.Equals(loadout.Name, _selected, StringComparison.OrdinalIgnoreCase);
                var marks = new List<string>();
                if (book.ActiveLoadout == loadout) marks.Add("active");
                // A row is marked as the death run by looking up the book's DeathRun name.
                if (book.Find(book.DeathRun) == loadout) marks.Add("death run");
                RowTexts[row].text = marks.Count > 0
                    ? $"{loadout.Name}  ({string.Join(", ", marks)})"
                    : loadout.Name;
                RowTexts[row].color = selected
                    ? GUIManager.Instance.ValheimOrange
                    : GUIManager.Instance.ValheimBeige;
            }

            // Button labels are read back from state on every refresh, not toggled in place.
            _deathRunLabel.text = book != null && book.Recovering ? "End death run" : "Death run";
            _equipLabel.text = Plugin.AutoEquip.Value ? "Equip worn items: on" : "Equip worn items: off";
            RefreshEdit();
        }

        // The edit side: which slot is being changed, and what the buttons act on.
        private static void RefreshEdit()
        {
            // Nothing to fill before Build.
            if (_edit == null) return;

            var slot = LoadoutWindow.Selected;
            var data = slot == null ? null : Items.Shared(slot.Prefab);
            // Only items whose maximum stack size is above one get the amount row.
            bool stacked = data != null && data.m_maxStackSize > 1;

            _slotLabel.text = slot == null
                ? "Click a slot in the loadout window to change it."
                : $"{Items.Name(slot.Prefab)}, slot {slot.Pos.x + 1},{slot.Pos.y + 1}" + (stacked ? "" : " (one per slot)");

            foreach (var row in AmountRow) row.SetActive(stacked);
            // The field isn't overwritten while the player is typing in it.
            if (stacked && !_amount.isFocused) _amount.text = slot.Amount.ToString();

            _wornButton.SetActive(slot != null && LoadoutWindow.SelectedIsWearable());
            if (slot != null) _wornLabel.text = slot.Worn ? "Worn: yes" : "Worn: no";
            _removeButton.SetActive(slot != null);
        }

        // ----- building it ---------------------------------------------------------------------

        private static bool Build()
        {
            var gui = GUIManager.Instance;
            var inventory = InventoryGui.instance;
            // The panel is parented to the player's inventory GUI, so both the GUI and the
            // inventory must exist.
            if (gui == null || inventory == null || inventory.m_player == null)
            {
                Plugin.Log.LogWarning("Kitbag couldn't open its panel: the inventory screen or Jotunn's GUI isn't ready.");
                return false;
            }

            // (30 + 6) × 6 = 216.
            float listHeight = (RowHeight + Gap) * Rows;
            // Where the status line starts: title, list, name field, three rows of paired buttons,
            // an extra gap, then edit, equip and run now.
            float buttons = 60f + listHeight + Gap + ButtonHeight + 114f + 12f + 114f;
            float height = buttons + StatusHeight + 14f;
            // Anchored at the bottom-right corner of the inventory's player panel.
            var corner = new Vector2(1f, 0f);
            // Top margin above the title.
            float y = 18f;

            _panel = gui.CreateWoodpanel(inventory.m_player, corner, corner, Vector2.zero,
                Width, height);
            _panel.name = "KitbagPanel";
            _rect = (RectTransform)_panel.transform;
            // Bottom-left pivot, so the panel sits just right of the inventory's bottom-right corner.
            _rect.pivot = Vector2.zero;
            _rect.anchoredPosition = new Vector2(12f, 0f);

            var inner = _panel.transform;
            // Cleared so that a rebuild after the panel object is destroyed doesn't append to
            // stale rows.
            RowButtons.Clear();
            RowTexts.Clear();
            AmountRow.Clear();

            _title = AddText(inner, "Kitbag", y, 36, 26, gui.ValheimOrange);
            // The close button sits at x = 130, near the top-right corner, on the title's line.
            AddButton(inner, "X", y, RowHeight, RowHeight, 130f, Close);
            y += 42f;

            // Both halves start at the same y and overlap; ShowMain and StartEditing keep only one
            // of them active.
            BuildMain(gui, Group(inner, "Main"), y, listHeight);
            BuildEdit(gui, Group(inner, "Edit"), y);

            // The status text sits at the height both halves were laid out to end above.
            _status = AddText(inner, "", buttons, StatusHeight, 14, gui.ValheimBeige);
            _status.alignment = TextAnchor.UpperCenter;
            _status.horizontalOverflow = HorizontalWrapMode.Wrap;
            _status.verticalOverflow = VerticalWrapMode.Truncate;

            ShowMain();
            return true;
        }

        /// <summary>
        /// The rows are parented to the group, not to the list object. The list is an empty
        /// rectangle covering them, used by Update only to test whether the pointer is over the
        /// list.
        /// </summary>
        private static void BuildMain(GUIManager gui, Transform group, float top, float listHeight)
        {
            _main = group.gameObject;

            // The list itself: a transparent container the rows are stacked in.
            var list = new GameObject("Loadouts", typeof(RectTransform));
            list.transform.SetParent(group, false);
            _list = (RectTransform)list.transform;
            _list.anchorMin = _list.anchorMax = Top;
            _list.sizeDelta = new Vector2(Inner, listHeight);
            _list.anchoredPosition = At(top, listHeight);

            for (int row = 0; row < Rows; row++)
            {
                // A for loop shares one variable across all iterations, so without this copy every
                // row's lambda would see Rows.
                int captured = row;
                // Row n sits at top + n × 36.
                var button = AddButton(group, "", top + row * (RowHeight + Gap), Inner, RowHeight, 0,
                    () => OnRow(captured));
                RowButtons.Add(button);
                RowTexts.Add(button.GetComponentInChildren<Text>());
            }
            top += listHeight + Gap;

            // Save a new loadout from the inventory as it stands.
            _name = gui.CreateInputField(group, Top, Top, At(top, ButtonHeight),
                InputField.ContentType.Standard, "Loadout name", 16, Inner, ButtonHeight)
                .GetComponent<InputField>();
            // The name field accepts at most 24 characters.
            _name.characterLimit = MaxNameLength;
            top += ButtonHeight + Gap;

            AddButton(group, "Save as new", top, Half, ButtonHeight, -(Inner - Half) / 2, SaveAsNew);
            AddButton(group, "Rename", top, Half, ButtonHeight, (Inner - Half) / 2, Rename);
            top += ButtonHeight + Gap;

            AddButton(group, "Use", top, Half, ButtonHeight, -(Inner - Half) / 2, Use);
            AddButton(group, "Delete", top, Half, ButtonHeight, (Inner - Half) / 2, Delete);
            top += ButtonHeight + Gap;

            AddButton(group, "Replace", top, Half, ButtonHeight, -(Inner - Half) / 2, Replace);
            _deathRunLabel = AddButton(group, "", top, Half, ButtonHeight, (Inner - Half) / 2,
                ToggleDeathRun).GetComponentInChildren<Text>();
            // A double gap separates the paired buttons from the full-width ones.
            top += ButtonHeight + Gap * 2;

            AddButton(group, "Edit loadout", top, Inner, ButtonHeight, 0, StartEditing);
            top += ButtonHeight + Gap;

            _equipLabel = AddButton(group, "", top, Inner, ButtonHeight, 0, ToggleEquip)
                .GetComponentInChildren<Text>();
            top += ButtonHeight + Gap;

            // The key name is baked into the label when the panel is built.
            AddButton(group, $"Run now ({Plugin.Key.Value})", top, Inner, ButtonHeight, 0, RunNow);
        }

        /// <summary>
        /// Builds the edit half: a hint text, the selected-slot label, the amount row, and the
        /// Worn, Take out and Done buttons.
        /// </summary>
        private static void BuildEdit(GUIManager gui, Transform group, float top)
        {
            _edit = group.gameObject;

            var hint = AddText(group,
                "Click an item in your inventory, then a slot in the loadout window below it, to put that " +
                "item there. Click a loadout slot to pick it up, then another slot to move it, or " +
                "anywhere outside the window to take it out. Right-click a slot to take it out too.",
                top, 112, 14, gui.ValheimBeige);
            hint.alignment = TextAnchor.UpperCenter;
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            top += 118f;

            _slotLabel = AddText(group, "", top, RowHeight, 16, gui.ValheimOrange);
            top += RowHeight + Gap;

            // Stack size, with steps and a type-in. Hidden for gear and single items.
            AmountRow.Add(AddButton(group, "-", top, 40, ButtonHeight, -107, () => StepAmount(-1)));

            var field = gui.CreateInputField(group, Top, Top, At(top, ButtonHeight, -39),
                InputField.ContentType.IntegerNumber, "", 16, 80, ButtonHeight);
            _amount = field.GetComponent<InputField>();
            // Up to four digits, so at most 9999 can be typed.
            _amount.characterLimit = 4;
            // The typed value is applied when editing of the field ends, not on each keystroke.
            _amount.onEndEdit.AddListener(OnAmountTyped);
            AmountRow.Add(field);

            AmountRow.Add(AddButton(group, "+", top, 40, ButtonHeight, 29, () => StepAmount(1)));
            AmountRow.Add(AddButton(group, "Max", top, 70, ButtonHeight, 92,
                () => LoadoutWindow.SetAmount(int.MaxValue)));
            top += ButtonHeight + Gap;

            _wornButton = AddButton(group, "", top, Inner, ButtonHeight, 0, LoadoutWindow.ToggleWorn);
            _wornLabel = _wornButton.GetComponentInChildren<Text>();
            top += ButtonHeight + Gap;

            _removeButton = AddButton(group, "Take out of the loadout", top, Inner, ButtonHeight, 0,
                LoadoutWindow.RemoveSelected);
            top += ButtonHeight + Gap * 2;

            AddButton(group, "Done editing", top, Inner, ButtonHeight, 0, StopEditing);
        }

        private static void ShowMain()
        {
            // Before Build there is nothing to switch. Otherwise the title is also reset from
            // "Editing ...".
            if (_main == null) return;
            _main.SetActive(true);
            _edit.SetActive(false);
            _title.text = "Kitbag";
        }

        // ----- actions -------------------------------------------------------------------------

        private static void StartEditing()
        {
            // SelectedLoadout already sets the "pick a loadout" status when nothing is selected.
            var loadout = SelectedLoadout(LoadoutStore.Current);
            if (loadout == null) return;

            // Open returns false on failure, and the panel then stays on the main half.
            if (!LoadoutWindow.Open())
            {
                SetStatus("Couldn't open the loadout window. The log has the details.");
                return;
            }
            _main.SetActive(false);
            _edit.SetActive(true);
            _title.text = $"Editing {loadout.Name}";
            SetStatus("Changes are saved as you make them. Worn only matters with Equip worn items on.");
            RefreshEdit();
        }

        // Step the selected loadout slot by one, or ten with shift.
        private static void StepAmount(int direction)
        {
            var slot = LoadoutWindow.Selected;
            if (slot == null) return;

            // Holding either Shift key multiplies the step, so pressing "-" with Shift on an
            // amount of 25 asks for 15.
            int step = ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false) ? 10 : 1;
            LoadoutWindow.SetAmount(slot.Amount + direction * step);
        }

        private static void OnAmountTyped(string text)
        {
            // Unparseable text, such as an empty field, leaves the amount alone; RefreshEdit then
            // shows the slot's current amount again.
            if (int.TryParse(text, out int amount)) LoadoutWindow.SetAmount(amount);
            RefreshEdit();
        }

        private static void OnRow(int row)
        {
            var book = LoadoutStore.Current;
            int index = row + _scroll;
            // Guards against a click on a row whose loadout has since been removed.
            if (book == null || index >= book.Loadouts.Count) return;

            Select(book.Loadouts[index].Name);
            Refresh();
        }

        private static void Select(string name)
        {
            // Putting the name in the field gives Rename and Save as new a starting point;
            // clearing _confirm stops a pending Delete or Replace from carrying over to the new
            // selection.
            _selected = name;
            if (_name != null) _name.text = name;
            _confirm = null;
        }

        private static void SaveAsNew()
        {
            var player = Player.m_localPlayer;
            var book = LoadoutStore.Current;
            if (player == null || book == null) return;

            var name = CleanName(_name.text);
            // An empty field, or one still showing the selected loadout's own name, gets an
            // automatic name instead. For example, selecting "Mining" and pressing Save as new
            // without typing saves "Loadout 1" if that name is free.
            if (name.Length == 0 || (book.Find(name) != null && name == _selected))
                name = NextName(book);
            // A typed name that matches any other loadout is refused.
            if (book.Find(name) != null)
            {
                SetStatus($"There's already a loadout called {name}. Type another name, or select it and press Replace.");
                return;
            }

            // Capture reports how many inventory items it left out.
            var loadout = LoadoutStore.Capture(player, name, out int skipped);
            book.Loadouts.Add(loadout);
            // First loadout ever becomes the active one, so refills work without the extra step.
            if (book.ActiveLoadout == null) book.Active = name;
            Select(name);

            // On a failed save the error message stays and no success line is shown.
            if (!SaveChanges()) return;
            string active = book.ActiveLoadout == loadout ? " It's the active loadout." : " Press Use to make it the active one.";
            SetStatus($"Saved {name}: {loadout.Slots.Count} slots.{active}{Skipped(skipped)}");
        }

        // Replace the selected loadout with what's in the inventory now, keeping its place in the
        // list. Two presses, so it can't be overwritten by accident.
        private static void Replace()
        {
            var player = Player.m_localPlayer;
            var book = LoadoutStore.Current;
            var existing = SelectedLoadout(book);
            // The book is not null whenever existing is, since SelectedLoadout returns null
            // without one.
            if (player == null || existing == null) return;

            if (!Confirmed("replace"))
            {
                SetStatus($"Press Replace again to save your inventory as it is now over {existing.Name}.");
                return;
            }

            var loadout = LoadoutStore.Capture(player, existing.Name, out int skipped);
            // The new capture takes the old loadout's index, so the list order is unchanged; it
            // keeps the same name, so the name-based references stay valid.
            book.Loadouts[book.Loadouts.IndexOf(existing)] = loadout;

            if (!SaveChanges()) return;
            SetStatus($"Replaced {loadout.Name}: {loadout.Slots.Count} slots.{Skipped(skipped)}");
        }

        private static void Rename()
        {
            var book = LoadoutStore.Current;
            var loadout = SelectedLoadout(book);
            if (loadout == null) return;

            var name = CleanName(_name.text);
            if (name.Length == 0)
            {
                SetStatus("Type the new name in the box first.");
                return;
            }
            // An unchanged name does nothing at all, not even a save.
            if (name == loadout.Name) return;
            var other = book.Find(name);
            // A match on the loadout itself is allowed through.
            if (other != null && other != loadout)
            {
                SetStatus($"There's already a loadout called {name}.");
                return;
            }

            // Taken before the rename, so the book's Active name can be moved to the new name
            // afterwards.
            bool wasActive = book.ActiveLoadout == loadout;
            string previous = loadout.Name;

            // The active, death run and to-return names all follow the loadout rather than being
            // left pointing at a name that no longer exists.
            if (string.Equals(book.DeathRun, previous, StringComparison.OrdinalIgnoreCase)) book.DeathRun = name;
            if (string.Equals(book.ReturnTo, previous, StringComparison.OrdinalIgnoreCase)) book.ReturnTo = name;

            loadout.Name = name;
            if (wasActive) book.Active = name;
            Select(name);

            if (SaveChanges()) SetStatus($"Renamed {previous} to {name}.");
        }

        // Make the selected loadout the one a refill draws from. Also ends a death run without
        // waiting for the grave.
        private static void Use()
        {
            var book = LoadoutStore.Current;
            var loadout = SelectedLoadout(book);
            if (loadout == null) return;

            // Whether a death run was on before Use, so the message can say it ended.
            bool ended = book.Recovering;
            book.Use(loadout.Name);

            if (SaveChanges())
                SetStatus($"{loadout.Name} is the active loadout. {Plugin.Key.Value} refills from it."
                          + (ended ? " That ended the death run." : ""));
        }

        private static void ToggleDeathRun()
        {
            var book = LoadoutStore.Current;
            if (book == null) return;

            // While one is on, the button ends it and switches back to the loadout it replaced.
            if (book.Recovering)
            {
                // ReturnTo is looked up before EndRecovery runs, and only a loadout that still
                // exists is made active and selected again.
                var returnTo = book.Find(book.ReturnTo);
                book.EndRecovery();
                if (returnTo != null)
                {
                    book.Active = returnTo.Name;
                    Select(returnTo.Name);
                }
                if (SaveChanges())
                    SetStatus(returnTo != null
                        ? $"Ended the death run. {returnTo.Name} is active again."
                        : "Ended the death run.");
                return;
            }

            var loadout = SelectedLoadout(book);
            if (loadout == null) return;

            // Pressed on the loadout that's already the death run one, turns it back off.
            if (book.Find(book.DeathRun) == loadout)
            {
                // An empty name means no death run loadout.
                book.DeathRun = "";
                if (SaveChanges()) SetStatus("No death run loadout now: dying won't switch loadouts.");
                return;
            }

            // Marking a loadout as the death run one doesn't change which loadout is active.
            book.DeathRun = loadout.Name;
            if (SaveChanges())
                SetStatus($"{loadout.Name} is your death run loadout. When you die, Kitbag switches to it; press {Plugin.Key.Value} "
                          + "to kit up from your spares. Your loadout comes back when you loot your grave.");
        }

        private static void Delete()
        {
            var book = LoadoutStore.Current;
            var loadout = SelectedLoadout(book);
            if (loadout == null) return;
            if (!Confirmed("delete"))
            {
                SetStatus($"Press Delete again to delete {loadout.Name}.");
                return;
            }

            // Every name in the book that pointed at the deleted loadout is blanked, so none is
            // left naming a missing loadout.
            book.Loadouts.Remove(loadout);
            if (string.Equals(book.Active, loadout.Name, StringComparison.OrdinalIgnoreCase)) book.Active = "";
            if (string.Equals(book.DeathRun, loadout.Name, StringComparison.OrdinalIgnoreCase)) book.DeathRun = "";
            if (string.Equals(book.ReturnTo, loadout.Name, StringComparison.OrdinalIgnoreCase)) book.ReturnTo = "";

            // Clearing the selection lets SaveChanges' Refresh fall back to the active or first
            // loadout.
            _selected = null;
            if (SaveChanges())
                SetStatus($"Deleted {loadout.Name}."
                          + (book.ActiveLoadout == null && book.Loadouts.Count > 0
                              ? " No loadout is active now: pick one and press Use." : ""));
            // Copies that fallback into the name field; with no loadouts left the field keeps the
            // old text.
            if (_selected != null && _name != null) _name.text = _selected;
        }

        private static void ToggleEquip()
        {
            // Flips the config value; Refresh then rewrites the button label.
            Plugin.AutoEquip.Value = !Plugin.AutoEquip.Value;
            SetStatus(Plugin.AutoEquip.Value
                ? "A run also puts on what the loadout wears."
                : "A run never changes what you're wearing.");
            Refresh();
        }

        // Run the active loadout now, the same as the key.
        private static void RunNow()
        {
            var player = Player.m_localPlayer;
            // Nothing runs without a local player or while the player is dead. Plugin.Preview is
            // passed along to Restocker.Run.
            if (player != null && !player.IsDead()) Restocker.Run(player, Plugin.Preview.Value);
        }

        // Delete and Replace need two presses, the second within the window, and only on the same
        // loadout, so one click can't do the damage.
        private static bool Confirmed(string action)
        {
            // The key ties the action to the selected name, such as "delete|Mining". A press at
            // t=10 arms it until 14, and a second press at t=12 returns true and disarms it. A
            // second press at t=15 only re-arms it until 19, and pressing a different action in
            // between replaces the key.
            string key = action + "|" + _selected;
            bool yes = _confirm == key && Time.time < _confirmUntil;
            _confirm = yes ? null : key;
            _confirmUntil = Time.time + ConfirmSeconds;
            return yes;
        }

        private static Loadout SelectedLoadout(LoadoutBook book)
        {
            // Also covers a missing book and a selection that no longer exists.
            var loadout = book == null || _selected == null ? null : book.Find(_selected);
            if (loadout == null) SetStatus("Pick a loadout in the list first.");
            return loadout;
        }

        private static void ReleaseInput()
        {
            // Only releases a block this panel set.
            if (!_blocking) return;
            _blocking = false;
            GUIManager.BlockInput(false);
        }

        // ----- helpers -------------------------------------------------------------------------

        private static string CleanName(string text)
        {
            // Null becomes empty, and line breaks become spaces before trimming.
            return (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string NextName(LoadoutBook book)
        {
            // Returns the lowest free number: with "Loadout 1" and "Loadout 3" taken it gives
            // "Loadout 2".
            for (int n = 1; ; n++)
            {
                string name = $"Loadout {n}";
                if (book.Find(name) == null) return name;
            }
        }

        private static string Skipped(int skipped)
        {
            // Adds nothing when no items were left out.
            return skipped > 0 ? $" Left out {skipped} items that have no item ID." : "";
        }

        // A full-size child of the panel, so the edit and main halves swap without rebuilding
        // anything.
        private static Transform Group(Transform root, string name)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(root, false);
            var rect = (RectTransform)obj.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return obj.transform;
        }

        private static Vector2 At(float top, float height, float x = 0f)
        {
            // Gives the centre of an element hanging from the top anchor; At(60, 32, -72) is (-72,
            // -76).
            return new Vector2(x, -(top + height / 2f));
        }

        private static Text AddText(Transform parent, string text, float top, float height, int size, Color color)
        {
            // Every text spans the full Inner width, with a black outline.
            var obj = GUIManager.Instance.CreateText(text, parent, Top, Top, At(top, height), GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, Inner, height, false);
            var component = obj.GetComponent<Text>();
            component.alignment = TextAnchor.MiddleCenter;
            return component;
        }

        private static GameObject AddButton(Transform parent, string text, float top, float width, float height, float x, Action onClick)
        {
            var obj = GUIManager.Instance.CreateButton(text, parent, Top, Top, At(top, height, x), width, height);
            // Wraps the Action in a lambda because onClick takes a UnityAction.
            obj.GetComponent<Button>().onClick.AddListener(() => onClick());
            return obj;
        }
    }
}
