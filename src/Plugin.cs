/*
 * Adds an in-store IMGUI window where the host records aisles and per-fixture notes, previews a
 * reorganization of shelf stock, and has the game carry out the chosen moves. Update watches the
 * scene, manager, game data and save name, and calls BeginSession whenever one changes, which
 * saves pending notes and resets all per-session state. Refresh rebuilds the fixture and product
 * snapshot, drops links to fixtures whose container changed, and on first use re-links notes to
 * fixtures by locator. Edits go through Changed, which marks the notes dirty and schedules an
 * autosave that Update performs. A confirmed preview is only recorded by the UI; Update then
 * re-simulates it, compares fingerprints and moves, and starts the RunMoves coroutine, which
 * batchGeneration stops when the session changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StoreOrganizer {
  [BepInPlugin("com.storeorganizer.supermarkettogether", "StoreOrganizer", "0.7.0")]
  public sealed partial class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Folder under the BepInEx config path that holds per-save notes, local layouts and drafts;
    /// BeginSession, LocalNotes and Drafts all resolve their files against it.
    /// </summary>
    internal static string NotesDirectory { get { return Path.Combine(Paths.ConfigPath, "StoreOrganizer"); } }
    /// <summary>
    /// Editing needs this instance to run the Mirror server and the player to be in the store; for
    /// other players BeginSession leaves file null, so nothing they see can be saved.
    /// </summary>
    bool CanEditNotes { get { return NetworkServer.active && GameReader.InStore; } }
    /// <summary>
    /// Order matters: DrawWindow maps indexes 0 to 5 directly and uses MapTab (6) and UnexposedTab
    /// (7), and DrawTabs indexes this array and EnglishTabs with the same i, so both must keep the
    /// same length and order.
    /// </summary>
    static readonly string[] Tabs = new[] { "Visão geral", "Corredores", "Estantes", "Produtos", "Reorganização", "Configurações", "Mapa", "Sem exposição" };
    static readonly string[] EnglishTabs = new[] { "Overview", "Aisles", "Fixtures", "Products", "Reorganization", "Settings", "Map", "Off display" };
    /// <summary>
    /// Index is the `scope` value read by Simulate: 0 is the whole store, 1 is the aisle held in
    /// `sector`, 2 is the fixtures in `selected`.
    /// </summary>
    static readonly string[] EnglishScopes = new[] { "Entire store", "Aisle", "Selected" };
    static readonly string[] Scopes = new[] { "Loja inteira", "Corredor", "Selecionadas" };
    /// <summary>
    /// Aisle palette indexed by Sector.Color; the Corridors slider is limited to 0..Length-1 and
    /// DrawLabels clamps the index as well.
    /// </summary>
    static readonly Color[] Colors = new[] { new Color(.47f, .94f, .83f), new Color(.98f, .8f, .44f), new Color(.62f, .78f, 1), new Color(1, .62f, .76f) };
    /// <summary>
    /// Off-display tab state: stockProduct is the product id whose destinations are shown, -1 for
    /// none; stockQuery filters that list.
    /// </summary>
    int stockProduct = -1; string stockQuery = "";
    readonly StoreMapPanel mapPanel = new StoreMapPanel();
    const int MapTab = 6, UnexposedTab = 7;
    /// <summary>
    /// Fixture id expanded in the off-display destination list; 0 means none is expanded.
    /// </summary>
    uint stockFixture;
    /// <summary>
    /// Map data read by Refresh only while the map tab is active; nextMapRead makes Update re-read
    /// it about every 0.8 s while that tab stays open.
    /// </summary>
    MapSnapshot map = new MapSnapshot(); float nextMapRead;
    /// <summary>
    /// Map editor state: mapPickerSlot is the empty slot index whose product picker is open,
    /// mapProductChoice the picked product id (-1 while still browsing); both reset when
    /// mapEditorFixture changes.
    /// </summary>
    int mapPickerSlot = -1; int mapProductChoice = -1; string mapProductSearch = ""; uint mapEditorFixture;
    /// <summary>
    /// Pending map transfers keyed by the target slot id built in MakeSlot (ten-digit fixture id,
    /// "/", three-digit one-based slot). RunMoves subtracts delivered units and removes an entry
    /// once it reaches zero; BeginSession clears them all.
    /// </summary>
    readonly Dictionary<string, MapRequest> mapRequests = new Dictionary<string, MapRequest>(StringComparer.Ordinal);
    /// <summary>
    /// Source and Target are the containers seen when the request was made, SourceId is the origin
    /// slot id, and Quantity is the number of units still to deliver.
    /// </summary>
    sealed class MapRequest { internal Data_Container Source, Target; internal string SourceId; internal int Quantity; }
    /// <summary>
    /// designatingSlot stays true while a ShelfDesignation coroutine runs; it blocks new
    /// designations, map slot editing and the start of transfers.
    /// </summary>
    bool mapCategoriesOpen, designatingSlot; GUIStyle mapEditorLabel, mapProductLabel;
    /// <summary>
    /// Fixture ids picked by the user; used for scope 2 and for linking or unlinking fixtures to an
    /// aisle.
    /// </summary>
    readonly HashSet<uint> selected = new HashSet<uint>();
    /// <summary>
    /// Live fixture id to note. Refresh and ReviewLinks avoid linking one note to two fixtures, and
    /// notes left unlinked appear as pending in the Fixtures tab.
    /// </summary>
    readonly Dictionary<uint, FixtureNote> attached = new Dictionary<uint, FixtureNote>();
    Snapshot snapshot = new Snapshot();
    StoreNotes notes = new StoreNotes();
    NotesFile file;
    /// <summary>
    /// Time after which Update may autosave; Changed sets it 0.5 s ahead and a failed save pushes
    /// it 5 s ahead.
    /// </summary>
    float nextNotesSave;
    /// <summary>
    /// Drafts found by the last "Recover drafts" click; null hides the list.
    /// </summary>
    List<(NotesFile file, StoreNotes notes)> drafts;
    /// <summary>
    /// restoreLinks is a one-shot request for Refresh to re-link notes by locator; it stays set
    /// until a host Refresh sees at least one fixture.
    /// </summary>
    bool reviewLinks; bool restoreLinks;
    /// <summary>
    /// Keys the shortcut may not use, neither as main key nor as modifier; UsableShortcut rejects
    /// any combination that contains one.
    /// </summary>
    static readonly KeyCode[] Reserved = {
      KeyCode.G, KeyCode.H, KeyCode.F1, KeyCode.F7, KeyCode.F8, KeyCode.F9,
      KeyCode.F10, KeyCode.F11, KeyCode.F12, KeyCode.Return,
      KeyCode.KeypadEnter, KeyCode.Backspace, KeyCode.Delete, KeyCode.UpArrow, KeyCode.DownArrow,
      KeyCode.Escape, KeyCode.Tab
    };
    /// <summary>
    /// A shortcut is usable when its main key is set and none of its keys is reserved.
    /// </summary>
    static bool UsableShortcut(KeyboardShortcut value) { return value.MainKey != KeyCode.None && !value.Modifiers.Concat(new[] { value.MainKey }).Any(key => Array.IndexOf(Reserved, key) >= 0); }
    ConfigEntry<KeyboardShortcut> shortcut;
    ConfigEntry<bool> labels;
    ConfigEntry<string> language;
    static readonly string[] LanguageChoices = { "Português (Brasil)", "English" };
    ConfigEntry<int> labelSize;
    /// <summary>
    /// Default window rectangle; OnGUI clamps it to the screen on every GUI event before drawing.
    /// </summary>
    Rect bounds = new Rect(18, 48, 1140, 680);
    Vector2 scroll;
    /// <summary>
    /// open shows the window; resize is true while the corner handle is dragged; dirty marks
    /// unsaved notes; aiming samples the crosshair target; inspected is true once the snapshot has
    /// fixtures, and labels are drawn only then.
    /// </summary>
    bool open, resize, dirty, aiming, inspected;
    /// <summary>
    /// scene stores the active scene handle to detect scene changes; categoryFilter and
    /// equipmentFilter use -1 for "all".
    /// </summary>
    int scene, tab, scope, categoryFilter = -1, equipmentFilter = -1;
    /// <summary>
    /// Throttle timestamps: aim sampling every 0.1 s, shortcut validation every 1 s, label refresh
    /// every 2 s.
    /// </summary>
    float nextAim, nextShortcutCheck, nextLabelRead;
    bool shortcutAllowed;
    Vector2 resizeDelta;
    string message = "", newSector = "", search = "", shortcutText = "";
    /// <summary>
    /// Save name reported by GameReader; null when no local save is identified, which makes
    /// BeginSession start a draft.
    /// </summary>
    string save;
    /// <summary>
    /// manager and game are compared with the current singletons in Update; a new instance means a
    /// new session.
    /// </summary>
    NPC_Manager manager;
    GameData game;
    Data_Container aimed;
    /// <summary>
    /// highlight is the fixture drawn with a yellow label, editFixture the one whose details are
    /// expanded, pickerFixture/pickerSlot the slot whose product picker is open in the Fixtures
    /// tab; 0 or -1 means none.
    /// </summary>
    uint highlight, editFixture, pickerFixture; int pickerSlot = -1; string pickerSearch = "";
    /// <summary>
    /// sector is the aisle being edited and the one used by scope 1; filterSector restricts the
    /// Fixtures list.
    /// </summary>
    Sector sector, filterSector;
    /// <summary>
    /// Pending note chosen for manual linking in FixtureDetails.
    /// </summary>
    FixtureNote reattach;
    /// <summary>
    /// transferChoice is the preview row picked for a single run; requestedMove passes that row to
    /// Update, with -1 meaning the whole batch.
    /// </summary>
    int transferChoice = -1, requestedMove = -1;
    string batchStatus = "", localNoteName = "";
    /// <summary>
    /// requestedPlan carries a confirmation from OnGUI to Update, which clears it before acting so
    /// each click starts at most one run.
    /// </summary>
    Plan plan, requestedPlan;
    /// <summary>
    /// pilotLocked latches after an uncertain trip and blocks further runs until BeginSession
    /// resets it; stopBatch asks RunMoves to stop at the next safe point.
    /// </summary>
    bool pilotRunning, pilotLocked, stopBatch;
    /// <summary>
    /// Incremented by BeginSession; coroutines and designation callbacks capture it and give up
    /// once it differs.
    /// </summary>
    int batchGeneration;
    readonly GUIContent labelContent = new GUIContent();
    /// <summary>
    /// Input gate and player controller taken over by Open; Close uses the saved lock, visibility
    /// and input flag to give them back.
    /// </summary>
    FsmBool inputGate;
    StarterAssets.FirstPersonController controlledPlayer;
    CursorLockMode previousLock;
    bool previousVisibility, previousPlayerInput;
    Texture2D panelTexture;
    GUIStyle panelStyle, tabStyle, labelStyle;
    Texture2D tabNormal, tabSelected;

    /// <summary>
    /// Binds the config entries and applies the language before any UI is drawn; the Atalho
    /// shortcut defaults to empty, so the window opens only from the on-screen button until one is
    /// set.
    /// </summary>
    void Awake() {
      language = Config.Bind("Interface", "Language", InterfaceLanguage.Portuguese, new ConfigDescription("StoreOrganizer interface language", new AcceptableValueList<string>(InterfaceLanguage.Portuguese, InterfaceLanguage.English)));
      InterfaceLanguage.UseEnglish = language.Value == InterfaceLanguage.English;
      shortcut = Config.Bind("Interface", "Atalho", KeyboardShortcut.Empty, "Atalho opcional na loja. Nenhum por padrão.");
      labels = Config.Bind("Etiquetas", "Visiveis", true, "Mostrar etiquetas dos expositores vinculados.");
      labelSize = Config.Bind("Etiquetas", "Tamanho", 15, new ConfigDescription("Tamanho das etiquetas", new AcceptableValueRange<int>(10, 26)));
      // Prefills the Settings text field with the saved shortcut, or leaves it empty when none is
      // set.
      shortcutText = shortcut.Value.MainKey == KeyCode.None ? "" : shortcut.Value.ToString();
      // A failure to install EmployeeFence is only logged, so the plugin still loads and only the
      // fenced swap path can be affected.
      try {
        EmployeeFence.Install();
      } catch (Exception exception) {
        Logger.LogWarning(exception);
      }
      Logger.LogInfo("StoreOrganizer 0.7.0 · dalvivia");
    }
    /// <summary>
    /// Starts a clean session: pending notes of the previous session are saved first, while file
    /// and notes still point to them, and then every per-session field is reset. Update calls it
    /// with (-1, null) when the player leaves the store.
    /// </summary>
    void BeginSession(int activeScene, string saveName) {
      PersistNotes(false);
      Close();
      dirty = aiming = inspected = false;
      nextLabelRead = Time.realtimeSinceStartup + 1;
      aimed = null;
      highlight = editFixture = pickerFixture = 0;
      pickerSlot = -1;
      scene = activeScene; manager = NPC_Manager.Instance; game = GameData.Instance;
      save = saveName; snapshot = new Snapshot(); map = new MapSnapshot();
      mapPanel.Reset();
      stockProduct = -1; stockFixture = 0; stockQuery = "";
      // Map requests refer to containers of the old session, so they are dropped along with the
      // map editor state.
      mapEditorFixture = 0; mapPickerSlot = mapProductChoice = -1; designatingSlot = false; mapRequests.Clear(); mapCategoriesOpen = false; nextMapRead = 0;
      selected.Clear(); attached.Clear();
      sector = filterSector = null; reattach = null; plan = null; transferChoice = requestedMove = -1; requestedPlan = null;
      // Makes any RunMoves coroutine or designation callback from the previous session exit
      // without touching the new state.
      batchGeneration++;
      stopBatch = pilotRunning = pilotLocked = false;
      file = null; localNoteName = ""; drafts = null; reviewLinks = false;
      // restoreLinks lets the next Refresh that finds fixtures re-link the freshly loaded notes by
      // locator.
      restoreLinks = true; notes = new StoreNotes(); message = "";
      // Non-host sessions keep file null and empty notes, so PersistNotes returns false and no
      // edit is written.
      if (!CanEditNotes) return;
      if (save == null) file = NotesFile.NewDraft(NotesDirectory);
      else {
        try {
          // file is assigned only after Load succeeds, so a failing load leaves notes empty and
          // routes new edits to a draft instead of the unreadable file.
          var candidate = new NotesFile(NotesDirectory, save);
          notes = candidate.Load();
          file = candidate;
        } catch (Exception exception) {
          file = NotesFile.NewDraft(NotesDirectory);
          message = InterfaceLanguage.T("Não foi possível abrir o cadastro do save. As novas edições vão para um rascunho local.", "Could not open the save’s layout. New edits will go to a local draft.");
          Logger.LogWarning(exception);
        }
      }
    }
    /// <summary>
    /// Runs every frame. The order matters: session detection comes first so later steps see
    /// current state, then label refresh, autosave, pending transfers, map refresh, auto-close, aim
    /// sampling and finally the optional shortcut.
    /// </summary>
    void Update() {
      if (!GameReader.InStore) {
        // Outside the store the reset runs once: after it, inspected, open and manager are all
        // cleared, so the condition stays false.
        if (inspected || open || manager) BeginSession(-1, null);
        return;
      }
      int activeScene = SceneManager.GetActiveScene().handle;
      string saveName = GameReader.SaveName();
      if (scene != activeScene || manager != NPC_Manager.Instance || game != GameData.Instance || save != saveName)
        BeginSession(activeScene, saveName);
      // While closed and idle, re-reads the store every 2 s until a snapshot with fixtures
      // arrives, so labels for linked fixtures can appear without opening the window.
      if (!open && !pilotRunning && labels.Value && !inspected && notes.Fixtures.Count > 0 && Time.realtimeSinceStartup >= nextLabelRead) {
        nextLabelRead = Time.realtimeSinceStartup + 2;
        Refresh();
      }
      if (dirty && Time.realtimeSinceStartup >= nextNotesSave) PersistNotes(false);
      // Confirmations from the window are started here, outside OnGUI, so the re-simulation and
      // coroutine start happen once per frame instead of once per GUI event.
      if (requestedPlan != null) StartRequestedTransfer();
      if (open && tab == MapTab && !pilotRunning && Time.realtimeSinceStartup >= nextMapRead) Refresh();
      // Closes the window as soon as the game no longer allows a free cursor.
      if (open && !GameReader.CanUseCursor()) Close();
      // Aim is sampled only with the window closed and the cursor locked, that is while the player
      // looks around, at most every 0.1 s.
      if (!open && aiming && Cursor.lockState == CursorLockMode.Locked && Time.unscaledTime >= nextAim) {
        nextAim = Time.unscaledTime + .1f;
        aimed = GameReader.Aim();
      }
      if (shortcut.Value.MainKey == KeyCode.None) return;
      // Revalidating at most once a second keeps the Reserved check cheap while still catching a
      // shortcut changed in the config file.
      if (Time.unscaledTime >= nextShortcutCheck) {
        nextShortcutCheck = Time.unscaledTime + 1;
        shortcutAllowed = UsableShortcut(shortcut.Value);
      }
      if (!shortcutAllowed || !shortcut.Value.IsDown() || GameReader.IsTyping()) return;
      // Pressing the shortcut closes the window only when no text field has keyboard focus
      // (keyboardControl 0), so typing the key into a field does not close it.
      if (open) {
        if (GUIUtility.keyboardControl == 0) Close();
        return;
      }
      // When the game already offers a cursor, the window opens without touching input; otherwise
      // the PlayMaker gate is taken so Open can free the cursor.
      if (GameReader.CanUseCursor()) {
        Open();
        return;
      }
      var gate = GameReader.GameplayInputGate();
      if (gate != null) Open(gate);
    }
    /// <summary>
    /// Refreshes first so the window shows current data. With a gate, stores the cursor lock,
    /// visibility and player input flag, then sets the gate, disables player input and unlocks the
    /// cursor; Close reverses this.
    /// </summary>
    void Open(FsmBool gate = null) {
      Refresh();
      if (gate != null) {
        inputGate = gate;
        controlledPlayer = StarterAssets.FirstPersonController.Instance;
        previousLock = Cursor.lockState; previousVisibility = Cursor.visible;
        previousPlayerInput = controlledPlayer.allowPlayerInput;
        inputGate.Value = true; controlledPlayer.allowPlayerInput = false;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
      }
      open = true;
    }
    /// <summary>
    /// Does nothing when already closed. A running batch is told to stop at its next safe point,
    /// and focus is dropped so no text field keeps the keyboard.
    /// </summary>
    void Close() {
      if (!open) return;
      open = resize = false;
      if (pilotRunning) stopBatch = true;
      GUIUtility.keyboardControl = 0;
      if (inputGate == null) return;
      // If something else has already cleared the gate, or the player is typing, the player and
      // cursor are left alone so that state is not overridden.
      bool released = inputGate.Value;
      if (released) inputGate.Value = false;
      inputGate = null;
      if (!released || GameReader.IsTyping()) return;
      if (controlledPlayer) controlledPlayer.allowPlayerInput = previousPlayerInput;
      // The cursor is restored only while it is still unlocked and visible, that is, still in the
      // state Open left it in.
      if (Cursor.lockState == CursorLockMode.None && Cursor.visible) {
        Cursor.lockState = previousLock;
        Cursor.visible = previousVisibility;
      }
    }
    void OnDestroy() {
      EmployeeFence.Uninstall();
    }
    /// <summary>
    /// Saves and closes, then releases any employee fence still held. Styles are nulled together
    /// with their textures, so OpaquePanel and DrawTabs rebuild both on the next draw.
    /// </summary>
    void OnDisable() {
      PersistNotes(false);
      Close();
      EmployeeFence.Release();
      if (panelTexture) Destroy(panelTexture);
      if (tabNormal) Destroy(tabNormal);
      if (tabSelected) Destroy(tabSelected);
      tabStyle = null; panelTexture = null; panelStyle = null;
    }
    /// <summary>
    /// Builds the window style once: a 1x1 dark texture stretched over the panel, no border
    /// slicing, and the same background and white text in every state, so the window never changes
    /// look on hover or focus.
    /// </summary>
    GUIStyle OpaquePanel() {
      if (panelStyle != null) return panelStyle;
      panelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
      panelTexture.SetPixel(0, 0, new Color32(24, 32, 43, 255));
      panelTexture.Apply(false, true);
      panelStyle = new GUIStyle(GUI.skin.window) {
        border = new RectOffset(),
        fontSize = 15,
        padding = new RectOffset(14, 14, 20, 16)
      };
      foreach (var state in new[] { panelStyle.normal, panelStyle.active, panelStyle.focused, panelStyle.hover, panelStyle.onNormal, panelStyle.onActive, panelStyle.onFocused, panelStyle.onHover }) {
        state.background = panelTexture;
        state.textColor = Color.white;
      }
      return panelStyle;
    }
    /// <summary>
    /// A snapshot fixture counts as live only while its container exists, still has the recorded
    /// netId, and is still a child of the manager's storage root (depot) or shelves root. Every
    /// action checks this before touching a container.
    /// </summary>
    bool Live(Fixture fixture) {
      if (!fixture.Container || fixture.Container.netId != fixture.Id || !manager) return false;
      var parent = fixture.IsDepot ? manager.storageOBJ : manager.shelvesOBJ;
      return parent && fixture.Container.transform.parent == parent.transform;
    }
    /// <summary>
    /// Replaces the snapshot with a fresh read. A fixture that vanished, or whose id now belongs to
    /// another container, loses its link, selection, highlight and expanded details; its note stays
    /// in notes and shows up as pending.
    /// </summary>
    void Refresh() {
      var current = GameReader.Read();
      var before = current.Fixtures.ToDictionary(f => f.Id);
      foreach (var fixture in snapshot.Fixtures) {
        Fixture replacement;
        if (!before.TryGetValue(fixture.Id, out replacement) || fixture.Container != replacement.Container) {
          attached.Remove(fixture.Id);
          selected.Remove(fixture.Id);
          if (highlight == fixture.Id) highlight = 0;
          if (editFixture == fixture.Id) editFixture = 0;
        }
      }
      snapshot = current;
      // One-shot automatic re-linking: FixtureLinks.Restorable gives the note to restore for each
      // locator, and a note is linked only when neither the fixture nor the note is already
      // linked. The flag clears only once fixtures are seen, so an empty first read retries.
      if (restoreLinks && CanEditNotes && snapshot.Fixtures.Count > 0) {
        restoreLinks = false;
        var restorable = FixtureLinks.Restorable(notes.Fixtures, snapshot.Fixtures.Select(f => f.Locator));
        foreach (var fixture in snapshot.Fixtures) {
          FixtureNote note;
          if (!attached.ContainsKey(fixture.Id) && restorable.TryGetValue(fixture.Locator, out note) && !attached.ContainsValue(note))
            attached.Add(fixture.Id, note);
        }
      }
      inspected = snapshot.Fixtures.Count > 0;
      // Map data is read only when the map tab is active; the timestamp spaces automatic re-reads
      // by 0.8 s.
      if (tab == MapTab) {
        map = StoreMapReader.Read(current);
        nextMapRead = Time.realtimeSinceStartup + .8f;
      }
    }
    /// <summary>
    /// With the window closed it draws only labels (on Repaint) and a top-right open button when
    /// the cursor is free. Open, it clamps the window to the screen, draws it as a modal window
    /// with colours forced to white, and restores the GUI colours and depth in finally.
    /// </summary>
    void OnGUI() {
      if (!GameReader.InStore) return;
      if (!open) {
        if (Event.current.type == EventType.Repaint) DrawLabels();
        if (GameReader.CanUseCursor() && GUI.Button(new Rect(Mathf.Max(5, Screen.width - 186), 12, 174, 29), "StoreOrganizer")) Open();
        return;
      }
      if (!GameReader.CanUseCursor()) return;
      // Example: on a 1280x720 screen the limits are 1268x708, the default 1140x680 fits, and x is
      // clamped to 0..140. On tiny screens the minimum falls back to the maximum, so the clamps
      // keep a valid range.
      float maxWidth = Mathf.Max(300, Screen.width - 12), maxHeight = Mathf.Max(230, Screen.height - 12);
      bounds.width = Mathf.Clamp(bounds.width, Mathf.Min(540, maxWidth), maxWidth);
      bounds.height = Mathf.Clamp(bounds.height, Mathf.Min(300, maxHeight), maxHeight);
      bounds.x = Mathf.Clamp(bounds.x, 0, Mathf.Max(0, Screen.width - bounds.width));
      bounds.y = Mathf.Clamp(bounds.y, 0, Mathf.Max(0, Screen.height - bounds.height));
      // The resize delta is recorded by DrawWindow during a drag and applied after ModalWindow
      // returns, so a drag grows the window by the mouse movement of that event.
      resizeDelta = Vector2.zero;
      var color = GUI.color; var background = GUI.backgroundColor; var content = GUI.contentColor; var depth = GUI.depth;
      try {
        GUI.contentColor = Color.white; GUI.backgroundColor = Color.white; GUI.color = Color.white;
        GUI.depth = -100;
        bounds = GUI.ModalWindow(14650938, bounds, DrawWindow, "StoreOrganizer", OpaquePanel());
      } finally {
        GUI.color = color; GUI.backgroundColor = background; GUI.contentColor = content; GUI.depth = depth;
      }
      bounds.size += resizeDelta;
    }
    /// <summary>
    /// Draws the panel background below the 19-pixel title strip on Repaint, the toolbar, the tabs,
    /// the message and the active tab inside a scroll view, then handles the corner resize handle
    /// and the title-bar drag.
    /// </summary>
    void DrawWindow(int windowId) {
      if (Event.current.type == EventType.Repaint)
        GUI.DrawTexture(new Rect(1, 19, bounds.width - 2, bounds.height - 20), panelTexture, ScaleMode.StretchToFill, false);
      GUILayout.Space(10);
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(InterfaceLanguage.T("Atualizar inventário", "Refresh inventory"))) Refresh();
      // The save button appears only when a file exists, and a click writes only when there are
      // unsaved edits; otherwise it just reads "saved".
      if (file != null && GUILayout.Button(dirty ? InterfaceLanguage.T("Salvar cadastro", "Save layout") : InterfaceLanguage.T("Cadastro salvo", "Layout saved")) && dirty) PersistNotes(true);
      GUILayout.FlexibleSpace();
      if (GUILayout.Button(InterfaceLanguage.T("Fechar", "Close"), GUILayout.Width(70))) Close();
      GUILayout.EndHorizontal();
      DrawTabs();
      if (!string.IsNullOrEmpty(message)) GUILayout.Label(message);
      scroll = GUILayout.BeginScrollView(scroll);
      switch (tab) {
        case 0: Overview(); break;
        case 1: Corridors(); break;
        case 2: Fixtures(); break;
        case 3: Products(); break;
        case 4: Reorganize(); break;
        case 5: Settings(); break;
        case UnexposedTab: DrawUnexposedStock(); break;
        // The map panel gets the edit callbacks only for the host, so other players see a
        // read-only map; 42 pixels of width are left for the scroll view margins.
        case MapTab: mapPanel.Draw(map, snapshot, attached, notes.Sectors, CategoryName, CanEditNotes ? new Action<Fixture, float>(DrawMapEditor) : null, CanEditNotes ? new Action<Fixture, int, float>(DrawMapEmptySlot) : null, bounds.width - 42, bounds.height); break;
      }
      GUILayout.EndScrollView();
      var resizeHandle = new Rect(bounds.width - 24, bounds.height - 23, 22, 22);
      GUI.Label(resizeHandle, "◢");
      var currentEvent = Event.current;
      // A left press inside the 22x22 corner starts resizing; drag deltas are passed out through
      // resizeDelta, and the raw MouseUp ends the resize even if the release happens outside the
      // window.
      if (currentEvent.type == EventType.MouseDown && currentEvent.button == 0 && resizeHandle.Contains(currentEvent.mousePosition)) {
        resize = true; currentEvent.Use();
      }
      if (resize && currentEvent.type == EventType.MouseDrag) {
        resizeDelta = currentEvent.delta; currentEvent.Use();
      }
      if (currentEvent.rawType == EventType.MouseUp) resize = false;
      // The drag strip leaves out the right 26 pixels of the title bar.
      GUI.DragWindow(new Rect(0, 0, bounds.width - 26, 19));
    }
    /// <summary>
    /// Map callback for a selected fixture: edits its custom name and categories. Only the host can
    /// edit, and only for a live fixture; switching to another fixture closes the category list and
    /// any open picker.
    /// </summary>
    void DrawMapEditor(Fixture fixture, float width) {
      if (!CanEditNotes || !Live(fixture)) return;
      if (mapEditorFixture != fixture.Id) { mapEditorFixture = fixture.Id; mapCategoriesOpen = false; mapPickerSlot = mapProductChoice = -1; }
      FixtureNote note; attached.TryGetValue(fixture.Id, out note);
      // An unlinked fixture whose position already has an active note must be confirmed in the
      // Fixtures tab first; editing here would create a second note at the same locator through
      // NoteFor.
      if (note == null && notes.Fixtures.Any(candidate => !candidate.Archived && candidate.Locator == fixture.Locator)) {
        GUILayout.Label(InterfaceLanguage.T("Confirme o cadastro pendente desta estante na aba Estantes.", "Confirm this shelf’s pending layout in the Fixtures tab."));
        return;
      }
      GUILayout.Space(6);
      GUILayout.Label(InterfaceLanguage.T("Nome personalizado", "Custom name"));
      var oldName = note?.Name ?? "";
      var newName = Text("mapNome" + fixture.Id, oldName);
      // The note is created only when the name really changes, so just viewing a fixture never
      // adds an entry.
      if (newName != oldName) { note = NoteFor(fixture); note.Name = newName; Changed(); }
      var assignedSector = notes.Sectors.Find(sectorName => sectorName.Name == note?.Sector);
      // Categories shown come from StoreMapOrder.AssignedCategories, combining the fixture's own
      // categories with those of its aisle; the text is tinted with the category colour only when
      // exactly one category applies.
      var assigned = StoreMapOrder.AssignedCategories(note?.Categories, assignedSector?.Categories);
      string assignedText = assigned.Length == 0 ? InterfaceLanguage.T("Sem categoria", "No category") : string.Join(", ", assigned.Select(CategoryName));
      if (mapEditorLabel == null) mapEditorLabel = new GUIStyle(GUI.skin.label) { wordWrap = true };
      var labelColor = GUI.skin.label.normal.textColor;
      mapEditorLabel.normal.textColor = assigned.Length == 1 ? StoreMapPanel.CategoryColor(assigned[0]) : labelColor;
      GUILayout.Label(assignedText, mapEditorLabel, GUILayout.Width(width - 12));
      // Shown when the categories come only from the aisle, because the fixture's own list is
      // empty.
      if (assigned.Length != 0 && (note?.Categories.Count ?? 0) == 0) GUILayout.Label(InterfaceLanguage.T("Categorias herdadas do corredor", "Categories inherited from the aisle"));
      if (GUILayout.Button(mapCategoriesOpen ? InterfaceLanguage.T("Fechar categorias", "Close categories") : InterfaceLanguage.T("Definir categorias", "Set categories"))) mapCategoriesOpen = !mapCategoriesOpen;
      if (!mapCategoriesOpen) return;
      // Each category is drawn as a toggle in its own colour; a change creates the note if needed
      // and adds or removes the id in place.
      foreach (var category in snapshot.Categories) {
        bool assignedCategory = note?.Categories.Contains(category.Key) ?? false;
        var categoryColor = StoreMapPanel.CategoryColor(category.Key);
        mapEditorLabel.normal.textColor = mapEditorLabel.onNormal.textColor = categoryColor;
        mapEditorLabel.hover.textColor = mapEditorLabel.onHover.textColor = categoryColor;
        mapEditorLabel.active.textColor = mapEditorLabel.onActive.textColor = categoryColor;
        var text = (assignedCategory ? "✓ " : "○ ") + category.Value;
        GUILayout.BeginHorizontal();
        var value = GUILayout.Toggle(assignedCategory, text, mapEditorLabel, GUILayout.Width(width - 16));
        GUILayout.EndHorizontal();
        if (value == assignedCategory) continue;
        note = NoteFor(fixture);
        if (value) note.Categories.Add(category.Key); else note.Categories.Remove(category.Key);
        Changed();
      }
      mapEditorLabel.normal.textColor = labelColor;
    }
    /// <summary>
    /// Map callback for one empty slot: shows the product the game reserved and the one chosen
    /// here, a pending map transfer if any, and otherwise a picker that can add a transfer from a
    /// displayed source or designate the slot for restocking.
    /// </summary>
    void DrawMapEmptySlot(Fixture fixture, int index, float width) {
      if (!Live(fixture) || pilotRunning || pilotLocked) return;
      // While a designation is pending, only the slot being designated shows a waiting message and
      // every other slot hides its controls.
      if (designatingSlot) {
        if (mapPickerSlot == index) GUILayout.Label(InterfaceLanguage.T("Aguardando confirmação do jogo.", "Waiting for confirmation from the game."));
        return;
      }
      if (mapProductLabel == null) mapProductLabel = new GUIStyle(GUI.skin.label) { wordWrap = true };
      FixtureNote note; attached.TryGetValue(fixture.Id, out note);
      if (note == null && notes.Fixtures.Any(candidate => !candidate.Archived && candidate.Locator == fixture.Locator)) return;
      var slot = MakeSlot(fixture, index);
      // Locked or excluded slots, and slots with no category from the fixture or its aisle, offer
      // nothing, since no product could match them.
      if (slot.Locked || slot.Categories.Length == 0) return;
      Product assigned; if (slot.ProductId >= 0 && snapshot.Products.TryGetValue(slot.ProductId, out assigned)) GUILayout.Label(InterfaceLanguage.T("Reservado no jogo · ", "Assigned in game · ") + assigned.Name, mapProductLabel, GUILayout.Width(width));
      Product desired; if (slot.DesiredProduct >= 0 && slot.DesiredProduct != slot.ProductId && snapshot.Products.TryGetValue(slot.DesiredProduct, out desired)) GUILayout.Label(InterfaceLanguage.T("Escolhido · ", "Selected · ") + desired.Name, mapProductLabel, GUILayout.Width(width));
      MapRequest request;
      if (mapRequests.TryGetValue(slot.Id, out request)) {
        GUILayout.Label(InterfaceLanguage.T($"{request.Quantity} un. na lista de transferências", $"{request.Quantity} units in the transfer list"), GUILayout.Width(width));
        // Removing the request also drops the preview, because the plan may contain a move built
        // from it.
        if (GUILayout.Button(InterfaceLanguage.T("Retirar da lista", "Remove from list"), GUILayout.Width(width))) { mapRequests.Remove(slot.Id); plan = null; }
        return;
      }
      if (GUILayout.Button(mapPickerSlot == index ? InterfaceLanguage.T("Fechar seleção", "Close selection") : InterfaceLanguage.T("Escolher produto", "Choose product"), GUILayout.Width(width))) { mapPickerSlot = mapPickerSlot == index ? -1 : index; mapProductChoice = -1; mapProductSearch = ""; }
      if (mapPickerSlot != index) return;
      if (mapProductChoice < 0) {
        mapProductSearch = Text("mapProduto" + fixture.Id + "/" + index, mapProductSearch);
        // Candidates must be unlocked, match the slot's categories and fit with capacity above
        // zero; they are sorted by name, brand, then id so the order is stable.
        foreach (var product in snapshot.Products.Values.Where(item => item.Available && slot.MatchesCategory(item) && slot.Capacity(item) > 0 && (string.IsNullOrWhiteSpace(mapProductSearch) || ProductMatches(item, mapProductSearch))).OrderBy(item => item.Name).ThenBy(item => item.Brand).ThenBy(item => item.Id)) {
          if (GUILayout.Button(product.Name + " · " + product.Brand, GUILayout.Width(width))) mapProductChoice = product.Id;
        }
        return;
      }
      Product selectedProduct;
      // The stored choice is checked again every frame, and the picker returns to the list if the
      // product no longer fits or was locked.
      if (!snapshot.Products.TryGetValue(mapProductChoice, out selectedProduct) || !selectedProduct.Available || !slot.MatchesCategory(selectedProduct) || slot.Capacity(selectedProduct) <= 0) { mapProductChoice = -1; return; }
      GUILayout.Label(selectedProduct.Name, GUILayout.Width(width));
      bool exposed = false;
      // Every live slot holding the product with a positive quantity is offered as a source. The
      // amount is capped by the target capacity: a source with 30 units and a target capacity of
      // 24 offers 24.
      foreach (var origin in snapshot.Fixtures.Where(Live)) {
        for (int originIndex = 0; originIndex < origin.Stock.Length / 2; originIndex++) {
          int quantity = origin.Stock[originIndex * 2 + 1];
          if (origin.Stock[originIndex * 2] != selectedProduct.Id || quantity <= 0) continue;
          exposed = true;
          var source = MakeSlot(origin, originIndex);
          int move = Math.Min(quantity, slot.Capacity(selectedProduct));
          FixtureNote sourceNote; attached.TryGetValue(origin.Id, out sourceNote);
          GUILayout.Label(InterfaceLanguage.T($"Em exposição · {(string.IsNullOrWhiteSpace(sourceNote?.Name) ? origin.Description : sourceNote.Name)} [{originIndex + 1}] · {quantity} un.", $"On display · {(string.IsNullOrWhiteSpace(sourceNote?.Name) ? origin.Description : sourceNote.Name)} [{originIndex + 1}] · {quantity} units"), mapProductLabel, GUILayout.Width(width));
          if (source.Locked) GUILayout.Label(InterfaceLanguage.T("Origem fixada ou excluída.", "Source locked or excluded."), GUILayout.Width(width));
          else if (GUILayout.Button(InterfaceLanguage.T($"Adicionar transferência · {move} un.", $"Add transfer · {move} units"), GUILayout.Width(width))) {
            // The slot preference is saved first, and the request is added only if that succeeds,
            // which also means the game slot is still empty. The preview is then rebuilt, and the
            // message tells whether the planner turned the request into a move to this slot.
            if (SaveMapProduct(fixture, index, selectedProduct)) {
              mapRequests[slot.Id] = new MapRequest { Source = origin.Container, Target = fixture.Container, SourceId = source.Id, Quantity = move };
              plan = Simulate(); transferChoice = -1;
              message = plan.Moves.Any(candidate => candidate.MapRequest && candidate.To.Id == slot.Id) ? InterfaceLanguage.T("Transferência adicionada à prévia em Reorganização.", "Transfer added to the Reorganization preview.") : InterfaceLanguage.T("Pedido pendente. Confira a origem e o destino em Reorganização.", "Request pending. Check the source and destination in Reorganization.");
            }
            // Returns right after the click, because the saved choice has reset the picker state
            // this loop was drawing from.
            return;
          }
        }
      }
      // If no shelf shows the product, the slot can be designated through the game instead;
      // otherwise the choice can be saved without a transfer.
      if (!exposed) {
        GUILayout.Label(InterfaceLanguage.T("Produto ainda sem exposição na loja.", "Product is currently off display."), GUILayout.Width(width));
        if (GUILayout.Button(InterfaceLanguage.T("Designar para reposição", "Assign for restocking"), GUILayout.Width(width))) DesignateEmptySlot(fixture, index, selectedProduct);
      } else if (GUILayout.Button(InterfaceLanguage.T("Manter escolha sem transferir", "Keep selection without transferring"), GUILayout.Width(width))) SaveMapProduct(fixture, index, selectedProduct);
      if (GUILayout.Button(InterfaceLanguage.T("Voltar aos produtos", "Back to products"), GUILayout.Width(width))) mapProductChoice = -1;
    }
    /// <summary>
    /// Asks the game, through the ShelfDesignation coroutine, to assign the product to an empty,
    /// unlocked, compatible slot. requireDepotStock is passed through; the off-display tab sets it
    /// to true.
    /// </summary>
    void DesignateEmptySlot(Fixture fixture, int index, Product product, bool requireDepotStock = false) {
      if (designatingSlot || pilotRunning || pilotLocked || !CanEditNotes || !Live(fixture)) return;
      var slot = MakeSlot(fixture, index);
      if (slot.Locked || slot.Quantity != 0 || !product.Available || !slot.MatchesCategory(product) || slot.Capacity(product) <= 0) return;
      designatingSlot = true;
      // The callback does nothing once the session changes, so a late reply cannot write into the
      // new session's notes.
      var generation = batchGeneration;
      StartCoroutine(ShelfDesignation.Apply(fixture, index, product.Id, (success, detail) => {
        if (generation != batchGeneration) return;
        designatingSlot = false;
        // The preference is saved only on success, but the map is refreshed and the detail shown
        // in both cases.
        if (success) SaveMapProduct(fixture, index, product);
        Refresh();
        message = detail;
      }, error => Logger.LogWarning(error), requireDepotStock));
    }
    /// <summary>
    /// Records a map-only preference for an empty slot. The live container's productInfoArray (id,
    /// quantity pairs) is checked first because the snapshot may be stale: if the quantity at
    /// index*2+1 is no longer 0, nothing is saved.
    /// </summary>
    bool SaveMapProduct(Fixture fixture, int index, Product product) {
      if (!CanEditNotes || !Live(fixture) || fixture.Container.productInfoArray == null || index * 2 + 1 >= fixture.Container.productInfoArray.Length || fixture.Container.productInfoArray[index * 2 + 1] != 0) {
        message = InterfaceLanguage.T("A posição deixou de estar vazia. Atualize o mapa.", "The slot is no longer empty. Refresh the map.");
        return false;
      }
      var slot = MakeSlot(fixture, index);
      if (slot.Locked || !product.Available || !slot.MatchesCategory(product) || slot.Capacity(product) == 0) return false;
      var note = NoteFor(fixture);
      // At most one preference per slot index: the old one is removed before the map-only choice
      // is added.
      note.SlotPreferences.RemoveAll(preference => preference.Slot == index);
      note.SlotPreferences.Add(new SlotPreference { Slot = index, ProductId = product.Id, MapOnly = true });
      mapProductChoice = mapPickerSlot = -1;
      Changed();
      return true;
    }
    /// <summary>
    /// Lists products that have stock in storage but none on display, as computed by
    /// UnexposedStock.Find from shelf and depot stock, with a destination column beside the list
    /// when the window is at least 805 pixels wide.
    /// </summary>
    void DrawUnexposedStock() {
      GUILayout.BeginHorizontal();
      GUILayout.Label(InterfaceLanguage.T("Produtos no depósito sem exposição", "Products in storage and off display"));
      GUILayout.FlexibleSpace();
      if (GUILayout.Button(InterfaceLanguage.T("Atualizar lista", "Refresh list"), GUILayout.Width(120))) Refresh();
      GUILayout.EndHorizontal();
      var hidden = UnexposedStock.Find(snapshot.Fixtures.Select(fixture => fixture.Stock), snapshot.Depot.Select(fixture => fixture.Stock));
      GUILayout.Label(InterfaceLanguage.T($"{hidden.Count} produto(s) · {hidden.Values.Sum()} un. no depósito", $"{hidden.Count} product(s) · {hidden.Values.Sum()} units in storage"));
      GUILayout.Label(InterfaceLanguage.T("Buscar produto", "Search products"));
      stockQuery = Text("estoqueSemExposicaoBusca", stockQuery);
      if (hidden.Count == 0) {
        GUILayout.Label(InterfaceLanguage.T("Nenhum produto armazenado sem exposição na área de vendas.", "All products in storage are already on display."));
        return;
      }
      bool wide = bounds.width >= 805;
      if (wide) GUILayout.BeginHorizontal();
      GUILayout.BeginVertical(wide ? GUILayout.Width(bounds.width * .43f) : GUILayout.ExpandWidth(true));
      if (mapProductLabel == null) mapProductLabel = new GUIStyle(GUI.skin.label) { wordWrap = true };
      // Products missing from the catalog are still listed by id, matched by plain substring on
      // the id, but cannot be selected.
      foreach (var item in hidden.OrderBy(pair => snapshot.Products.TryGetValue(pair.Key, out var product) ? product.Name : "").ThenBy(pair => pair.Key)) {
        Product product;
        if (!snapshot.Products.TryGetValue(item.Key, out product)) { if (string.IsNullOrWhiteSpace(stockQuery) || item.Key.ToString().Contains(stockQuery)) GUILayout.Label(InterfaceLanguage.T($"Produto #{item.Key} · {item.Value} un.", $"Product #{item.Key} · {item.Value} units")); continue; }
        if (!string.IsNullOrWhiteSpace(stockQuery) && !ProductMatches(product, stockQuery)) continue;
        // Selecting another product resets the expanded destination fixture.
        if (GUILayout.Toggle(stockProduct == item.Key, InterfaceLanguage.T($"{product.Name} · {product.Brand} · {item.Value} un.", $"{product.Name} · {product.Brand} · {item.Value} units"), GUI.skin.button) && stockProduct != item.Key) { stockProduct = item.Key; stockFixture = 0; }
      }
      GUILayout.EndVertical();
      if (wide) GUILayout.Space(12);
      GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
      Product selectedProduct;
      // The destination panel is shown only while the selected product still has hidden stock and
      // is in the catalog.
      if (hidden.ContainsKey(stockProduct) && snapshot.Products.TryGetValue(stockProduct, out selectedProduct)) DrawUnexposedDestination(selectedProduct);
      else GUILayout.Label(InterfaceLanguage.T("Selecione um produto para definir onde ele será exposto.", "Select a product and choose where to display it."));
      GUILayout.EndVertical();
      if (wide) GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Offers live fixtures that have empty, unlocked slots compatible with the product and not
    /// already targeted by a map request, and designates a chosen slot with depot stock required.
    /// </summary>
    void DrawUnexposedDestination(Product product) {
      GUILayout.Label(product.Name + " · " + CategoryName(product.Category));
      if (!CanEditNotes || !product.Available) { GUILayout.Label(InterfaceLanguage.T("A designação exige o anfitrião e um produto desbloqueado.", "Only the host can assign unlocked products.")); return; }
      if (pilotRunning || pilotLocked || designatingSlot) { GUILayout.Label(InterfaceLanguage.T("Aguarde a operação em andamento ou confira o resultado em Reorganização.", "Wait for the current operation or check the result in Reorganization.")); return; }
      var targets = snapshot.Fixtures.Where(Live).Select(fixture => {
        FixtureNote note; attached.TryGetValue(fixture.Id, out note);
        // A fixture whose position has an unconfirmed note gets no eligible slots, for the same
        // reason as in the map editor.
        var eligible = note == null && notes.Fixtures.Any(candidate => !candidate.Archived && candidate.Locator == fixture.Locator) ? new int[0] : Enumerable.Range(0, fixture.Stock.Length / 2).Where(i => fixture.Stock[i * 2 + 1] == 0).Where(i => { var slot = MakeSlot(fixture, i); return !slot.Locked && !mapRequests.ContainsKey(slot.Id) && slot.MatchesCategory(product) && slot.Capacity(product) > 0; }).ToArray();
        return (fixture, note, eligible);
      }).Where(entry => entry.eligible.Length > 0).ToArray();
      if (targets.Length == 0) { GUILayout.Label(InterfaceLanguage.T("Nenhum expositor compatível com a categoria possui posição vazia.", "No fixture in a compatible category has an empty slot."), mapProductLabel); return; }
      GUILayout.Label(InterfaceLanguage.T("Expositor e posição", "Fixture and slot"));
      foreach (var target in targets) {
        var fixture = target.fixture;
        string name = string.IsNullOrWhiteSpace(target.note?.Name) ? fixture.Description : target.note.Name;
        if (GUILayout.Toggle(stockFixture == fixture.Id, InterfaceLanguage.T($"{name} · {target.eligible.Length} posição(ões)", $"{name} · {target.eligible.Length} slot(s)"), GUI.skin.button)) stockFixture = fixture.Id;
        if (stockFixture != fixture.Id) continue;
        foreach (int index in target.eligible) {
          int actual = fixture.Stock[index * 2];
          // An empty slot may still carry a product id, a label the game keeps; its name is shown
          // so the user knows what the slot was tagged with.
          string label = actual >= 0 && snapshot.Products.TryGetValue(actual, out var assigned) ? InterfaceLanguage.T(" · etiqueta ", " · label ") + assigned.Name : "";
          if (GUILayout.Button(InterfaceLanguage.T($"Designar posição {index + 1}{label}", $"Assign slot {index + 1}{label}"))) DesignateEmptySlot(fixture, index, product, true);
        }
      }
    }
    /// <summary>
    /// Builds the tab style and its two textures once, then lays out all eight tabs in one row when
    /// the window is at least 955 pixels wide, or four per row otherwise.
    /// </summary>
    void DrawTabs() {
      if (tabStyle == null) {
        tabNormal = TabTexture(new Color32(35, 47, 62, 255));
        tabSelected = TabTexture(new Color32(47, 86, 121, 255));
        tabStyle = new GUIStyle(GUIStyle.none) {
          alignment = TextAnchor.MiddleCenter,
          padding = new RectOffset(8, 8, 5, 5),
          fontSize = 13,
          fixedHeight = 29,
          stretchWidth = true
        };
        foreach (var state in new[] { tabStyle.normal, tabStyle.hover, tabStyle.active, tabStyle.focused }) {
          state.background = tabNormal;
          state.textColor = new Color32(201, 215, 230, 255);
        }
        foreach (var state in new[] { tabStyle.onNormal, tabStyle.onHover, tabStyle.onActive, tabStyle.onFocused }) {
          state.background = tabSelected;
          state.textColor = Color.white;
        }
      }
      var visibleTabs = bounds.width >= 955 ? Tabs.Length : 4;
      for (int first = 0; first < Tabs.Length; first += visibleTabs) {
        GUILayout.BeginHorizontal();
        for (int i = first; i < Math.Min(first + visibleTabs, Tabs.Length); i++)
          if (GUILayout.Toggle(i == tab, (InterfaceLanguage.UseEnglish ? EnglishTabs : Tabs)[i], tabStyle) && i != tab) {
            tab = i;
            scroll = Vector2.zero;
            GUI.FocusControl(null);
            if (tab == MapTab || tab == UnexposedTab) Refresh();
          }
        GUILayout.EndHorizontal();
      }
      GUILayout.Space(5);
    }
    /// <summary>
    /// 1x1 texture hidden from the scene and not saved; OnDisable destroys the ones it creates.
    /// </summary>
    static Texture2D TabTexture(Color color) {
      var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
      texture.SetPixel(0, 0, color);
      texture.Apply(false, true);
      return texture;
    }
    void Overview() {
      GUILayout.Label(save == null ? InterfaceLanguage.T("Sessão sem save local identificado.", "No local save identified for this session.") : InterfaceLanguage.T("Save local · ", "Local save · ") + save);
      GUILayout.Label(InterfaceLanguage.T($"{snapshot.Fixtures.Count} expositores · {snapshot.Products.Values.Count(p => p.Available)} produtos desbloqueados · {notes.Sectors.Count} corredores", $"{snapshot.Fixtures.Count} fixtures · {snapshot.Products.Values.Count(p => p.Available)} unlocked products · {notes.Sectors.Count} aisles"));
      GUILayout.Label(InterfaceLanguage.T("Cadastre corredores e categorias, vincule as estantes e simule na aba Reorganização.", "Create aisles, assign categories, link fixtures and generate a preview in Reorganization."));
      GUILayout.Label(InterfaceLanguage.T("A prévia permite executar movimentos individuais ou o lote completo.", "Run individual moves or the full batch from the preview."));
      foreach (var issue in snapshot.Issues) GUILayout.Label(issue);
    }
    /// <summary>
    /// Names the control so focus checks work on it, and limits the text to max characters (80 by
    /// default).
    /// </summary>
    string Text(string control, string value, int max = 80) {
      GUI.SetNextControlName(control);
      return GUILayout.TextField(value, max);
    }
    /// <summary>
    /// The host can create, rename and delete aisles, set priority, colour and categories, and link
    /// selected fixtures; everyone can browse the aisle list.
    /// </summary>
    void Corridors() {
      if (CanEditNotes) {
        if (file?.IsDraft ?? false) GUILayout.Label(InterfaceLanguage.T("As edições são salvas automaticamente como rascunho. Use Recuperar rascunhos para reabrir um cadastro.", "Edits are saved automatically as a draft. Use Recover drafts to reopen a layout."));
        GUILayout.Label(InterfaceLanguage.T("Nome do novo corredor", "New aisle name"));
      GUILayout.BeginHorizontal();
        newSector = Text("corredor", newSector);
        if (GUILayout.Button(InterfaceLanguage.T("Criar corredor", "Create aisle"), GUILayout.MinWidth(130))) {
          // ValidName rejects blank names and names equal to an existing aisle, ignoring case.
          if (!ValidName(newSector)) message = InterfaceLanguage.T("Digite um nome de corredor novo.", "Enter a new aisle name.");
          else { sector = new Sector { Name = newSector.Trim() }; notes.Sectors.Add(sector); newSector = ""; Changed(); message = InterfaceLanguage.T("Corredor criado.", "Aisle created."); }
        }
      GUILayout.EndHorizontal();
        LocalNotes();
        Drafts();
      } else GUILayout.Label(InterfaceLanguage.T("Somente o anfitrião pode criar e editar corredores.", "Only the host can create and edit aisles."));
      foreach (var candidate in notes.Sectors)
        if (GUILayout.Toggle(sector == candidate, candidate.Name, GUI.skin.button)) sector = candidate;
      if (!CanEditNotes) return;
      if (sector == null) return;
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(InterfaceLanguage.T("Renomear com o texto acima", "Rename using the text above")) && ValidName(newSector)) {
        // Notes refer to their aisle by name, so a rename rewrites the Sector text of every note
        // in that aisle before the aisle itself is renamed.
        foreach (var related in notes.Fixtures.Where(f => f.Sector == sector.Name)) related.Sector = newSector.Trim();
        sector.Name = newSector.Trim(); newSector = ""; Changed();
      }
      if (GUILayout.Button(InterfaceLanguage.T("Excluir corredor", "Delete aisle"))) {
        // Deleting an aisle leaves its fixtures without an aisle instead of removing their notes.
        foreach (var related in notes.Fixtures.Where(f => f.Sector == sector.Name)) related.Sector = "";
        notes.Sectors.Remove(sector);
        if (filterSector == sector) filterSector = null;
        sector = null; Changed();
      }
      GUILayout.EndHorizontal();
      if (sector == null) return;
      int priority = Slider(InterfaceLanguage.T("Prioridade", "Priority"), sector.Priority, 0, 10);
      int color = Slider(InterfaceLanguage.T("Cor", "Color"), sector.Color, 0, Colors.Length - 1);
      if (priority != sector.Priority || color != sector.Color) { sector.Priority = priority; sector.Color = color; Changed(); }
      Categories(sector.Categories);
      GUILayout.Label(InterfaceLanguage.T($"{selected.Count} expositores selecionados", $"{selected.Count} fixtures selected"));
      GUILayout.BeginHorizontal();
      // Only live selected fixtures are linked, with a note created when a fixture has none;
      // unlinking touches only fixtures that already have a note.
      if (GUILayout.Button(InterfaceLanguage.T("Vincular selecionados", "Link selected fixtures"))) foreach (var fixture in snapshot.Fixtures.Where(f => selected.Contains(f.Id) && Live(f))) { NoteFor(fixture).Sector = sector.Name; Changed(); }
      if (GUILayout.Button(InterfaceLanguage.T("Desagrupar selecionados", "Unlink selected fixtures"))) foreach (var id in selected) { FixtureNote note; if (attached.TryGetValue(id, out note)) { note.Sector = ""; Changed(); } }
      GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Shown only when no save is identified and the current file is a draft (or missing). It lets
    /// the draft be stored, or an existing local layout opened, under "local/" plus the typed name.
    /// </summary>
    void LocalNotes() {
      if (save != null || file != null && !file.IsDraft) return;
      GUILayout.Label(InterfaceLanguage.T("Nome do cadastro local", "Local layout name"));
      GUILayout.BeginHorizontal();
      localNoteName = Text("cadastroLocal", localNoteName);
      if (GUILayout.Button(InterfaceLanguage.T("Salvar ou abrir cadastro local", "Save or open local layout"), GUILayout.MinWidth(175))) {
        try {
          var name = localNoteName.Trim();
          if (name.Length == 0) message = InterfaceLanguage.T("Digite um nome para o cadastro local.", "Enter a name for the local layout.");
          else {
            var candidate = new NotesFile(NotesDirectory, "local/" + name);
            var existing = candidate.Load();
            var current = notes.Sectors.Count > 0 || notes.Fixtures.Count > 0;
            // Refuses when both the current notes and the stored layout have content, so neither
            // is overwritten or merged.
            if (current && (existing.Sectors.Count > 0 || existing.Fixtures.Count > 0)) {
              message = InterfaceLanguage.T("Esse cadastro já existe. Use outro nome para manter o rascunho atual.", "This layout already exists. Use another name to keep the current draft.");
            } else {
              // Current content is written to the named file; when the current notes are empty,
              // the stored layout is loaded instead, links are cleared and re-linked by locator on
              // Refresh.
              if (current) candidate.Save(notes);
              else {
                notes = existing;
                attached.Clear(); restoreLinks = true;
                sector = filterSector = null; reattach = null; plan = null;
                Refresh();
              }
              // dirty is cleared because the file now matches memory: it was just written, or
              // loaded as is.
              file = candidate; dirty = false;
              message = InterfaceLanguage.T("Cadastro local em uso · ", "Local layout in use · ") + name;
            }
          }
        } catch (Exception exception) {
          message = InterfaceLanguage.T("Falha ao abrir ou salvar o cadastro local. O rascunho foi mantido.", "Could not open or save the local layout. The draft was kept."); Logger.LogWarning(exception);
        }
      }
      GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Lists drafts in the notes folder other than the current one; a draft that fails to load is
    /// logged and skipped, so one bad file does not hide the others.
    /// </summary>
    void Drafts() {
      if (GUILayout.Button(InterfaceLanguage.T("Recuperar rascunhos", "Recover drafts"))) {
        drafts = new List<(NotesFile, StoreNotes)>();
        try {
          foreach (var candidate in NotesFile.FindDrafts(NotesDirectory)) {
            if (candidate.DraftId == file?.DraftId) continue;
            try { drafts.Add((candidate, candidate.Load())); } catch (Exception exception) { Logger.LogWarning(exception); }
          }
          if (drafts.Count == 0) message = InterfaceLanguage.T("Nenhum outro rascunho encontrado neste perfil.", "No other drafts found in this profile.");
        } catch (Exception exception) {
          Logger.LogWarning(exception); message = InterfaceLanguage.T("Falha ao listar os rascunhos.", "Could not list drafts.");
        }
      }
      if (drafts == null) return;
      foreach (var draft in drafts) {
        var names = string.Join(", ", draft.notes.Sectors.Take(4).Select(s => s.Name));
        // The label shows up to four aisle names, the fixture count and a six-character piece of
        // the draft id to tell drafts apart.
        if (GUILayout.Button(InterfaceLanguage.T($"Abrir rascunho · {names} · {draft.notes.Fixtures.Count} expositores · {draft.file.DraftId.Substring(9, 6)}", $"Open draft · {names} · {draft.notes.Fixtures.Count} fixtures · {draft.file.DraftId.Substring(9, 6)}"))) {
          // The current notes are saved before switching, and nothing is opened if that save
          // fails, so unsaved edits are never dropped.
          if (!PersistNotes(false)) break;
          notes = draft.notes; file = draft.file;
          attached.Clear(); sector = filterSector = null; reattach = null; plan = null; drafts = null;
          restoreLinks = true;
          Refresh();
          message = InterfaceLanguage.T("Rascunho aberto. Confira os vínculos na aba Estantes.", "Draft opened. Check links in the Fixtures tab.");
          // Stops after opening one draft, since the list was just reset.
          break;
        }
      }
    }
    bool ValidName(string name) { return !string.IsNullOrWhiteSpace(name) && !notes.Sectors.Any(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Marks the notes dirty and delays the autosave by 0.5 s, so bursts of edits such as slider
    /// drags end in one write; any open preview is dropped because it was built from the old notes.
    /// </summary>
    void Changed() {
      dirty = true;
      nextNotesSave = Time.realtimeSinceStartup + .5f;
      if (plan != null) { plan = null; message = InterfaceLanguage.T("O cadastro mudou. Gere uma nova prévia.", "The layout changed. Generate a new preview."); }
    }
    /// <summary>
    /// Returns true when nothing is pending and false when there is no file. Before writing, each
    /// linked live fixture's note gets the container's current locator, so a later session can
    /// re-link it by position.
    /// </summary>
    bool PersistNotes(bool announce) {
      if (!dirty) return true;
      if (file == null) return false;
      try {
        foreach (var fixture in snapshot.Fixtures.Where(Live))
          if (attached.ContainsKey(fixture.Id)) attached[fixture.Id].Locator = GameReader.Locator(fixture.Container);
        file.Save(notes);
        dirty = false;
        if (announce) message = InterfaceLanguage.T("Cadastro salvo.", "Layout saved.");
        return true;
      } catch (Exception exception) {
        // On failure the edits stay dirty and the next attempt waits 5 s instead of retrying every
        // frame.
        nextNotesSave = Time.realtimeSinceStartup + 5;
        message = InterfaceLanguage.T("Falha ao salvar o cadastro. As alterações continuam abertas.", "Could not save the layout. Your changes are still open.");
        Logger.LogWarning(exception);
        return false;
      }
    }
    /// <summary>
    /// Draws one toggle per known category and edits the given list in place, marking the notes
    /// changed on each flip.
    /// </summary>
    void Categories(List<int> categories) {
      foreach (var category in snapshot.Categories) {
        bool value = categories.Contains(category.Key), draw = GUILayout.Toggle(value, category.Value);
        if (draw == value) continue;
        if (value) categories.Remove(category.Key); else categories.Add(category.Key);
        Changed();
      }
    }
    /// <summary>
    /// Returns the linked note, or creates one with the fixture's locator and registers it both as
    /// a link and in the saved notes.
    /// </summary>
    FixtureNote NoteFor(Fixture fixture) {
      FixtureNote note;
      if (attached.TryGetValue(fixture.Id, out note)) return note;
      note = new FixtureNote { Locator = fixture.Locator };
      attached.Add(fixture.Id, note);
      notes.Fixtures.Add(note);
      return note;
    }
    /// <summary>
    /// Draws the search field and cycle buttons shared by the Fixtures and Products tabs.
    /// </summary>
    void Filters(bool equipment, bool corridor) {
      GUILayout.Label(InterfaceLanguage.T("Pesquisar", "Search"));
      search = Text("pesquisa", search);
      Cycle(InterfaceLanguage.T("Categoria", "Category"), snapshot.Categories.Keys, ref categoryFilter, CategoryName);
      if (equipment) Cycle(InterfaceLanguage.T("Equipamento", "Equipment"), snapshot.Fixtures.Where(Live).Select(f => f.Container.containerClass).Distinct().OrderBy(i => i), ref equipmentFilter, i => InterfaceLanguage.T("Tipo ", "Type ") + i);
      if (corridor && GUILayout.Button(InterfaceLanguage.T("Corredor · ", "Aisle · ") + (filterSector != null ? filterSector.Name : InterfaceLanguage.T("Todos", "All")))) {
        // IndexOf returns -1 for "All" (null), so the first click picks the first aisle and a
        // click past the last returns to "All".
        var index = notes.Sectors.IndexOf(filterSector);
        filterSector = index + 1 < notes.Sectors.Count ? notes.Sectors[index + 1] : null;
      }
    }
    /// <summary>
    /// Steps to the next choice on each click. Example: choices [3, 5, 9]; from -1 the next is 3;
    /// from 9 it wraps back to -1 ("All"). A value no longer in the list restarts at the first
    /// choice.
    /// </summary>
    static void Cycle(string label, IEnumerable<int> choices, ref int current, Func<int, string> display) {
      if (!GUILayout.Button(label + " · " + (current < 0 ? InterfaceLanguage.T("Todos", "All") : display(current)))) return;
      var values = choices.ToList();
      int next = values.IndexOf(current) + 1;
      current = next < values.Count ? values[next] : -1;
    }
    string CategoryName(int id) { string result; return snapshot.Categories.TryGetValue(id, out result) ? result : InterfaceLanguage.T("Sem categoria", "No category"); }
    /// <summary>
    /// An empty search matches everything; otherwise the value must contain the search text under
    /// the current culture, ignoring case and accent marks.
    /// </summary>
    bool Matches(string value) { return string.IsNullOrEmpty(search) || (!string.IsNullOrEmpty(value) && CultureInfo.CurrentCulture.CompareInfo.IndexOf(value, search, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0); }
    /// <summary>
    /// Lists live fixtures with filters, selection, locating and expandable details. For the host
    /// it also lists notes that are not linked to any fixture, so they can be reviewed, linked
    /// manually or removed.
    /// </summary>
    void Fixtures() {
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(aiming ? InterfaceLanguage.T("Cancelar mira", "Cancel aiming") : InterfaceLanguage.T("Selecionar pela mira", "Select by aiming"))) {
        aiming = !aiming; aimed = null;
        // Aiming requires the game view, so the window closes; the aimed container is then sampled
        // in Update until the panel is reopened.
        message = aiming ? InterfaceLanguage.T("Feche o menu do jogo, mire no expositor e reabra o painel para selecionar.", "Close the game menu, aim at a fixture, then reopen the panel to select it.") : "";
        if (aiming) Close();
      }
      if (aiming && aimed && GUILayout.Button(InterfaceLanguage.T("Selecionar expositor mirado", "Select targeted fixture"))) {
        // The aimed container must match a live snapshot fixture; it is then selected, highlighted
        // and expanded.
        var fixture = snapshot.Fixtures.Find(f => f.Container == aimed && Live(f));
        if (fixture != null) { selected.Add(fixture.Id); highlight = editFixture = fixture.Id; message = ""; }
        else message = InterfaceLanguage.T("O objeto mirado está fora do inventário da área de vendas.", "The targeted object is outside the sales floor inventory.");
        aiming = false;
      }
      if (GUILayout.Button(InterfaceLanguage.T("Limpar seleção", "Clear selection"))) selected.Clear();
      GUILayout.EndHorizontal();
      Filters(true, true);
      foreach (var fixture in snapshot.Fixtures.Where(Live)) {
        FixtureNote note; attached.TryGetValue(fixture.Id, out note);
        if (equipmentFilter >= 0 && fixture.Container.containerClass != equipmentFilter) continue;
        if (filterSector != null && note?.Sector != filterSector.Name) continue;
        // The category filter accepts the fixture's own categories, its aisle's categories, or any
        // product id found in its slots.
        if (categoryFilter >= 0 && !((note?.Categories.Contains(categoryFilter) ?? false) || (notes.Sectors.Find(s => s.Name == note?.Sector)?.Categories.Contains(categoryFilter) ?? false) || HasStockCategory(fixture, categoryFilter))) continue;
        if (!Matches(fixture.Description) && !Matches(note?.Name)) continue;
        GUILayout.BeginHorizontal();
        bool include = selected.Contains(fixture.Id);
        if (GUILayout.Toggle(include, string.IsNullOrWhiteSpace(note?.Name) ? fixture.Description : $"{fixture.Number:00} · {note.Name}") != include) { if (include) selected.Remove(fixture.Id); else selected.Add(fixture.Id); }
        // Closing after Locate lets DrawLabels show the fixture's label in yellow in the game
        // view.
        if (GUILayout.Button(InterfaceLanguage.T("Localizar", "Locate"), GUILayout.Width(78))) { highlight = fixture.Id; Close(); }
        if (GUILayout.Button(editFixture == fixture.Id ? InterfaceLanguage.T("Recolher", "Collapse") : InterfaceLanguage.T("Detalhes", "Details"), GUILayout.Width(78))) editFixture = editFixture == fixture.Id ? 0 : fixture.Id;
        GUILayout.EndHorizontal();
        if (editFixture == fixture.Id) FixtureDetails(fixture, note);
      }
      if (!CanEditNotes) return;
      // Archived notes are never offered; every other note without a link is listed as pending.
      var detached = notes.Fixtures.Where(note => !note.Archived && !attached.ContainsValue(note)).ToArray();
      if (detached.Length == 0) return;
      GUILayout.Label(InterfaceLanguage.T("Cadastros aguardando vínculo manual. Se houver dois nomes na mesma posição, selecione o que deseja manter e abra os detalhes da estante.", "Layouts awaiting manual linking. If two names share a position, select the one to keep and open the fixture details."));
      ReviewLinks(detached);
      foreach (var note in detached) {
        GUILayout.BeginHorizontal();
        if (GUILayout.Toggle(reattach == note, note.Name + " · " + note.Locator, GUI.skin.button)) reattach = note;
        if (GUILayout.Button(InterfaceLanguage.T("Remover cadastro", "Remove layout entry"), GUILayout.Width(130))) { notes.Fixtures.Remove(note); if (reattach == note) reattach = null; Changed(); }
        GUILayout.EndHorizontal();
      }
    }
    /// <summary>
    /// Suggests links for pending notes that can be matched by position alone: the note's locator
    /// must be unique among pending notes, and exactly one unlinked live fixture must have that
    /// locator both in the snapshot and when read again from its container.
    /// </summary>
    void ReviewLinks(FixtureNote[] detached) {
      if (GUILayout.Button(reviewLinks ? InterfaceLanguage.T("Ocultar revisão", "Hide review") : InterfaceLanguage.T("Revisar vínculos por posição", "Review links by position"))) {
        reviewLinks = !reviewLinks;
        if (reviewLinks) Refresh();
      }
      if (!reviewLinks) return;
      var pairs = detached.Where(note => !string.IsNullOrEmpty(note.Locator) && detached.Count(n => n.Locator == note.Locator) == 1).Select(note => (note, matches: snapshot.Fixtures.Where(f => Live(f) && f.Locator == note.Locator && GameReader.Locator(f.Container) == note.Locator).ToArray())).Where(a => a.matches.Length == 1 && !attached.ContainsKey(a.matches[0].Id)).Select(a => (note: a.note, fixture: a.matches[0])).ToArray();
      foreach (var pair in pairs) GUILayout.Label(pair.note.Name + " → " + pair.fixture.Description + " · " + pair.note.Locator);
      GUILayout.Label(InterfaceLanguage.T($"{pairs.Length} correspondências únicas. Confira se os expositores são os mesmos antes de confirmar.", $"{pairs.Length} unique matches. Verify the fixtures before confirming."));
      if (pairs.Length > 0 && GUILayout.Button(InterfaceLanguage.T("Confirmar os vínculos exibidos", "Confirm displayed links"))) {
        // Before confirming, the store is read again; if any locator no longer maps to exactly one
        // fixture with the same container, the whole batch is cancelled and the review closed.
        var current = GameReader.Read();
        foreach (var pair in pairs) {
          var matches = current.Fixtures.Where(f => f.Locator == pair.note.Locator).ToArray();
          if (matches.Length != 1 || matches[0].Container != pair.fixture.Container) {
            message = InterfaceLanguage.T("Um expositor mudou durante a revisão. Confira novamente.", "A fixture changed during review. Check again.");
            reviewLinks = false; return;
          }
        }
        foreach (var pair in pairs) { attached.Add(pair.fixture.Id, pair.note); if (reattach == pair.note) reattach = null; }
        reviewLinks = false;
        Changed();
        message = InterfaceLanguage.T($"{pairs.Length} vínculos confirmados.", $"{pairs.Length} links confirmed.");
      }
    }
    /// <summary>
    /// Looks only at the id half of each stock pair, so a slot that is empty but still labelled
    /// with a product also counts for the filter.
    /// </summary>
    bool HasStockCategory(Fixture fixture, int category) {
      for (int i = 0; i < fixture.Stock.Length; i += 2) {
        Product product;
        if (snapshot.Products.TryGetValue(fixture.Stock[i], out product) && product.Category == category) return true;
      }
      return false;
    }
    /// <summary>
    /// Shows a fixture's locator, the host controls for linking or editing its note, and one row
    /// per slot with product, quantity, capacity, lock and product picker.
    /// </summary>
    void FixtureDetails(Fixture fixture, FixtureNote note) {
      GUILayout.Label(fixture.Locator);
      if (CanEditNotes) {
      if (note == null) {
        if (reattach != null && GUILayout.Button(InterfaceLanguage.T("Vincular manualmente “" + reattach.Name + "” a " + fixture.Description, "Manually link “" + reattach.Name + "” to " + fixture.Description))) {
          // Locks and preferences for slot indexes this fixture does not have (it has
          // Stock.Length/2 slots) are dropped before linking, then FixtureLinks.Confirm records
          // the note at the fixture's current locator.
          reattach.LockedSlots.RemoveAll(slot => slot < 0 || slot >= fixture.Stock.Length / 2);
          reattach.SlotPreferences.RemoveAll(choice => choice.Slot < 0 || choice.Slot >= fixture.Stock.Length / 2);
          FixtureLinks.Confirm(notes.Fixtures, reattach, GameReader.Locator(fixture.Container));
          attached.Add(fixture.Id, reattach); reattach = null; Changed();
          message = InterfaceLanguage.T("Vínculo salvo para as próximas aberturas.", "Link saved for future sessions.");
        }
        else if (notes.Fixtures.Any(n => !n.Archived && n.Locator == fixture.Locator)) GUILayout.Label(InterfaceLanguage.T("Já existe um cadastro nesta posição. Selecione um nome da lista de vínculos pendentes abaixo.", "There is already a layout entry at this position. Select a name from the pending links below."));
        else if (GUILayout.Button(InterfaceLanguage.T("Cadastrar expositor", "Register fixture"))) { NoteFor(fixture); Changed(); }
      } else {
        GUILayout.Label(InterfaceLanguage.T("Nome personalizado", "Custom name"));
        string name = Text("nome" + fixture.Id, note.Name);
        bool excluded = GUILayout.Toggle(note.Excluded, InterfaceLanguage.T("Excluir da simulação", "Exclude from preview")), hideLabel = GUILayout.Toggle(note.HideLabel, InterfaceLanguage.T("Ocultar etiqueta", "Hide label"));
        // Name, exclusion and label visibility are written together, so any one change marks the
        // notes changed once.
        if (name != note.Name || excluded != note.Excluded || hideLabel != note.HideLabel) { note.Name = name; note.Excluded = excluded; note.HideLabel = hideLabel; Changed(); }
        GUILayout.Label(InterfaceLanguage.T("Categorias do expositor", "Fixture categories"));
        Categories(note.Categories);
      }
      }
      // Stock holds id and quantity pairs: slot 4 reads entries 8 and 9 and is shown as "05".
      // Capacity is 0 when the id is not in the catalog.
      for (int index = 0; index < fixture.Stock.Length; index += 2) {
        int slot = index / 2, id = fixture.Stock[index], quantity = fixture.Stock[index + 1];
        Product product; snapshot.Products.TryGetValue(id, out product);
        var s = MakeSlot(fixture, slot);
        int capacity = product == null ? 0 : s.Capacity(product);
        string text = product != null ? $"{product.Name} · {quantity}/{capacity}" : id < 0 ? InterfaceLanguage.T("Vazio", "Empty") : InterfaceLanguage.T($"ID {id} · {quantity} un.", $"ID {id} · {quantity} units");
        GUILayout.BeginHorizontal();
        GUILayout.Label($"{slot + 1:00} · {text}");
        if (CanEditNotes && note != null) {
          bool locked = note.LockedSlots.Contains(slot);
          if (GUILayout.Toggle(locked, InterfaceLanguage.T("Fixar slot", "Lock slot"), GUILayout.Width(90)) != locked) { if (locked) note.LockedSlots.Remove(slot); else note.LockedSlots.Add(slot); Changed(); }
          if (GUILayout.Button(InterfaceLanguage.T("Escolher produto", "Choose product"), GUILayout.Width(128))) {
            // Clicking the button on the open slot closes the picker; clicking it on any other
            // slot moves the picker there.
            bool pickerOpen = pickerFixture == fixture.Id && pickerSlot == slot;
            pickerFixture = pickerOpen ? 0 : fixture.Id;
            pickerSlot = pickerOpen ? -1 : slot;
            pickerSearch = "";
          }
        }
        GUILayout.EndHorizontal();
        if (s.DesiredProduct >= 0) GUILayout.Label(InterfaceLanguage.T("    Produto escolhido · ", "    Selected product · ") + (snapshot.Products.TryGetValue(s.DesiredProduct, out var desired) ? desired.Name : "#" + s.DesiredProduct));
        if (CanEditNotes && note != null && pickerFixture == fixture.Id && pickerSlot == slot) ChooseProduct(note, s);
      }
    }
    /// <summary>
    /// Product picker for one slot. A locked or excluded slot shows guidance only; otherwise it can
    /// clear the chosen product or pick an unlocked product that matches the slot's categories and
    /// has capacity.
    /// </summary>
    void ChooseProduct(FixtureNote note, Slot slot) {
      if (slot.Locked) {
        GUILayout.Label(InterfaceLanguage.T("Desmarque Fixar slot e confira se o expositor participa da simulação.", "Unlock the slot and make sure the fixture is included in the preview."));
        return;
      }
      if (slot.DesiredProduct >= 0 && GUILayout.Button(InterfaceLanguage.T("Remover produto escolhido", "Remove selected product"))) {
        // Removing the choice also drops any map transfer for the slot, since that request
        // depended on the earlier map-only choice.
        mapRequests.Remove(slot.Id);
        note.SlotPreferences.RemoveAll(choice => choice.Slot == slot.Index);
        Changed(); pickerSlot = -1;
        return;
      }
      if (slot.Categories.Length == 0) {
        GUILayout.Label(InterfaceLanguage.T("Cadastre uma categoria para a estante ou para o corredor para ver os produtos.", "Assign a category to the fixture or its aisle to see products."));
        return;
      }
      GUILayout.Label(InterfaceLanguage.T("Produtos desbloqueados e compatíveis · ", "Unlocked compatible products · ") + string.Join(", ", slot.Categories.Select(CategoryName)));
      pickerSearch = Text("buscarProdutoSlot", pickerSearch);
      var options = snapshot.Products.Values.Where(product => product.Available && slot.MatchesCategory(product) && slot.Capacity(product) > 0 && (string.IsNullOrWhiteSpace(pickerSearch) || ProductMatches(product, pickerSearch))).OrderBy(product => product.Name).ThenBy(product => product.Brand).ThenBy(product => product.Id).ToArray();
      if (options.Length == 0) GUILayout.Label(InterfaceLanguage.T("Nenhum produto disponível para esta seleção.", "No products available for this selection."));
      // A product chosen here replaces the slot's preference with one that is not map-only and
      // drops any map request for the slot; it only enters the batch once a new preview is
      // generated.
      foreach (var product in options) if (GUILayout.Button($"#{product.Id} · {product.Name} · {product.Brand}")) {
        mapRequests.Remove(slot.Id);
        note.SlotPreferences.RemoveAll(choice => choice.Slot == slot.Index);
        note.SlotPreferences.Add(new SlotPreference { Slot = slot.Index, ProductId = product.Id });
        Changed();
        message = InterfaceLanguage.T($"{product.Name} escolhido para a posição {slot.Index + 1}. Gere a prévia para incluir a troca no lote.", $"{product.Name} selected for slot {slot.Index + 1}. Generate a preview to include the swap in the batch.");
        pickerSlot = -1;
        return;
      }
    }
    /// <summary>
    /// Name and brand are compared under the current culture, ignoring case and accent marks, with
    /// null treated as empty; the id matches by plain substring, so "12" also finds 112.
    /// </summary>
    static bool ProductMatches(Product product, string query) {
      var compare = CultureInfo.CurrentCulture.CompareInfo;
      return compare.IndexOf(product.Name ?? "", query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 || compare.IndexOf(product.Brand ?? "", query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 || product.Id.ToString().Contains(query);
    }
    /// <summary>
    /// Lists catalog products with the units on display summed over all snapshot fixtures; locked
    /// products are shown only while some of them are still on display.
    /// </summary>
    void Products() {
      Filters(true, false);
      var exposed = new Dictionary<int, long>();
      foreach (var fixture in snapshot.Fixtures)
        for (int i = 0; i < fixture.Stock.Length; i += 2)
          if (fixture.Stock[i] >= 0 && fixture.Stock[i + 1] > 0) { long quantity; exposed.TryGetValue(fixture.Stock[i], out quantity); exposed[fixture.Stock[i]] = quantity + fixture.Stock[i + 1]; }
      foreach (var product in snapshot.Products.Values.OrderBy(p => p.Name).ThenBy(p => p.Id)) {
        long available; exposed.TryGetValue(product.Id, out available);
        if (!product.Available && available == 0) continue;
        if (categoryFilter >= 0 && product.Category != categoryFilter) continue;
        if (equipmentFilter >= 0 && product.Equipment != equipmentFilter) continue;
        if (!Matches(product.Name) && !Matches(product.Brand) && !Matches(product.Id.ToString())) continue;
        string stock = available == 0 ? InterfaceLanguage.T("sem exposição", "off display") : available + InterfaceLanguage.T(" em exposição", " on display");
        // A product without a price shows "unavailable"; otherwise the price uses two decimals in
        // the current culture.
        string price = product.Price != null ? product.Price.Value.ToString("N2") : InterfaceLanguage.T("indisponível", "unavailable");
        GUILayout.Label(InterfaceLanguage.T($"#{product.Id} · {product.Name} · {product.Brand}\n{CategoryName(product.Category)} · Tipo {product.Equipment} · {stock} · Preço {price}", $"#{product.Id} · {product.Name} · {product.Brand}\n{CategoryName(product.Category)} · Type {product.Equipment} · {stock} · Price {price}"));
      }
    }
    /// <summary>
    /// Builds the planner's view of one shelf slot from the snapshot and the fixture's note. The id
    /// is the fixture id padded to ten digits, "/", and the one-based index padded to three:
    /// fixture 42, index 0 gives "0000000042/001", the same key used by mapRequests and parsed by
    /// RunMoves.
    /// </summary>
    Slot MakeSlot(Fixture f, int index) {
      FixtureNote note; attached.TryGetValue(f.Id, out note);
      var area = notes.Sectors.Find(s => s.Name == note?.Sector);
      var container = f.Container;
      var slotId = $"{f.Id:D10}/{index + 1:D3}";
      var choice = note?.SlotPreferences.Find(preference => preference.Slot == index);
      MapRequest request;
      // MapQuantity counts only when the request targets this very container and the slot's
      // preference is map-only; MapSource is kept only while a snapshot fixture with the request's
      // source container still owns the SourceId prefix.
      mapRequests.TryGetValue(slotId, out request);
      return new Slot {
        Id = slotId,
        Fixture = string.IsNullOrWhiteSpace(note?.Name) ? f.Description : note.Name, Sector = area?.Name ?? InterfaceLanguage.T("Sem corredor", "No aisle"), Index = index,
        ProductId = f.Stock[2 * index], Quantity = f.Stock[2 * index + 1],
        DesiredProduct = choice?.ProductId ?? -1, MapOnly = choice?.MapOnly ?? false, MapQuantity = request != null && request.Target == container && choice != null && choice.MapOnly ? request.Quantity : 0, MapSource = request != null && snapshot.Fixtures.Any(origin => origin.Container == request.Source && request.SourceId.StartsWith(origin.Id.ToString("D10") + "/", StringComparison.Ordinal)) ? request.SourceId : null,
        Equipment = container.containerClass, Length = container.shelfLength, Width = container.shelfWidth, Height = container.shelfHeight,
        MinimumVolume = container.isVolumeRestricted ? container.productVolumeLimit : 0, Priority = area?.Priority ?? 0,
        Categories = (note?.Categories.Count ?? 0) > 0 ? note.Categories.Distinct().OrderBy(i => i).ToArray() : (area?.Categories ?? Enumerable.Empty<int>()).Distinct().OrderBy(i => i).ToArray(), Locked = note?.Excluded == true || (note?.LockedSlots.Contains(index) == true)
      };
    }
    /// <summary>
    /// Refreshes, then hands every live shelf slot to the planner with InScope set by the current
    /// scope, plus depot slots as possible sources. Out-of-scope slots are still passed, so the
    /// planner sees the whole store.
    /// </summary>
    Plan Simulate() {
      Refresh();
      var slots = new List<Slot>();
      foreach (var fixture in snapshot.Fixtures.Where(Live)) {
        FixtureNote note; attached.TryGetValue(fixture.Id, out note);
        // Scope 1 needs an active aisle and a note on that aisle; a fixture without a note is
        // never in that scope.
        bool inScope = scope == 0 || (scope == 1 && note != null && sector != null && note.Sector == sector.Name) || (scope == 2 && selected.Contains(fixture.Id));
        for (int i = 0; i < fixture.Stock.Length / 2; i++) {
          Slot slot = MakeSlot(fixture, i);
          slot.InScope = inScope;
          slots.Add(slot);
        }
      }
      foreach (var fixture in snapshot.Depot.Where(Live))
        for (int position = 0; position < fixture.Stock.Length / 2; position++) {
          int id = fixture.Stock[position * 2], quantity = fixture.Stock[position * 2 + 1];
          var products = ProductListing.Instance.productsData;
          // A depot position counts only with a valid catalog id, a positive quantity and an
          // actual storage box there; depot slots are never in scope and take their box capacity
          // from the product data.
          if (id < 0 || id >= products.Length || products[id] == null || quantity <= 0 || !GameReader.HasStorageBox(fixture.Container, position)) continue;
          slots.Add(new Slot {
            Id = $"{fixture.Id:D10}/{position + 1:D3}", Fixture = fixture.Description, Sector = InterfaceLanguage.T("Depósito", "Storage"), Index = position, InScope = false,
            IsDepot = true, ProductId = id, Quantity = quantity, BoxCapacity = products[id].maxItemsPerBox
          });
        }
      var result = Planner.Create(slots, snapshot.Products);
      // Reports an empty scope only when it also produced no moves.
      if (!slots.Any(slot => slot.InScope) && result.Moves.Count == 0) result.Issues.Add(InterfaceLanguage.T("Nenhum slot no escopo selecionado.", "No slots in the selected scope."));
      result.Issues.AddRange(snapshot.Issues);
      return result;
    }
    /// <summary>
    /// Shows scope selection, preview generation and revalidation, the batch button, and the
    /// numbered move list, where one row or full swap can be picked and confirmed.
    /// </summary>
    void Reorganize() {
      GUILayout.Label(InterfaceLanguage.T("Transfira um movimento completo ou execute todos os movimentos da prévia.", "Run one complete move or all moves in the preview."));
      if (mapRequests.Count > 0 && !pilotRunning) {
        GUILayout.BeginHorizontal();
        GUILayout.Label(InterfaceLanguage.T($"{mapRequests.Count} pedido(s) do mapa nesta sessão", $"{mapRequests.Count} map request(s) this session"));
        if (GUILayout.Button(InterfaceLanguage.T("Remover pedidos da lista", "Clear map requests"))) { mapRequests.Clear(); plan = null; transferChoice = -1; }
        GUILayout.EndHorizontal();
      }
      var newScope = GUILayout.SelectionGrid(scope, InterfaceLanguage.UseEnglish ? EnglishScopes : Scopes, 3);
      // Any change of scope drops the preview, because it was computed for the old scope.
      if (newScope != scope) { scope = newScope; plan = null; transferChoice = -1; }
      if (scope == 1) GUILayout.Label(InterfaceLanguage.T("Corredor ativo · ", "Active aisle · ") + (sector?.Name ?? InterfaceLanguage.T("selecione na aba Corredores", "select one in the Aisles tab")));
      if (scope == 2) GUILayout.Label(InterfaceLanguage.T($"{selected.Count} expositores selecionados", $"{selected.Count} fixtures selected"));
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(InterfaceLanguage.T("Gerar prévia", "Generate preview"))) { plan = Simulate(); transferChoice = -1; message = ""; }
      if (plan != null && GUILayout.Button(InterfaceLanguage.T("Revalidar", "Revalidate"))) {
        // Revalidation rebuilds the plan and compares fingerprints only; a match keeps the
        // existing preview.
        if (plan.Fingerprint != Simulate().Fingerprint) { plan = null; message = InterfaceLanguage.T("O estado mudou. Gere uma nova prévia.", "The store state changed. Generate a new preview."); }
        else message = InterfaceLanguage.T("Os slots e o catálogo continuam iguais aos da prévia.", "The slots and catalog still match the preview.");
      }
      if (plan != null && GUILayout.Button(InterfaceLanguage.T("Cancelar", "Cancel"))) { plan = null; transferChoice = -1; message = ""; }
      GUILayout.EndHorizontal();
      // The blocking reason is asked only when there is something to run and no run is active.
      string blocked = pilotRunning || pilotLocked || plan == null || plan.Moves.Count == 0 ? null : TransferPilot.BlockReason(out _, false);
      TransferControls(blocked);
      if (plan == null) return;
      GUILayout.Label(InterfaceLanguage.T($"{plan.Moves.Count} movimentos sugeridos · {plan.Moves.Sum(m => m.Quantity)} unidades", $"{plan.Moves.Count} suggested moves · {plan.Moves.Sum(m => m.Quantity)} units"));
      foreach (var destination in plan.Moves.GroupBy(m => m.To.Sector).OrderBy(g => g.Key))
        GUILayout.Label(InterfaceLanguage.T($"{destination.Key} · {destination.Sum(m => m.Quantity)} unidades", $"{destination.Key} · {destination.Sum(m => m.Quantity)} units"));
      for (int i = 0; i < plan.Moves.Count; i++) {
        var move = plan.Moves[i];
        var status = move.MapRequest ? InterfaceLanguage.T(" · pedido do mapa", " · map request") : move.Purpose == MovePurpose.SwapBuffer ? InterfaceLanguage.T(" · apoio temporário", " · temporary holding") : move.Purpose == MovePurpose.SwapReturn ? InterfaceLanguage.T(" · devolver à posição liberada", " · return to cleared slot") : move.Purpose == MovePurpose.Depot ? InterfaceLanguage.T(" · guardar excedente em caixa do depósito", " · store overflow in a box") : "";
        GUILayout.Label($"{i + 1}{status}. {move.Quantity} × {move.Product.Name} #{move.Product.Id}\n{move.From.Fixture} [{move.From.Index + 1}] → {move.To.Fixture} [{move.To.Index + 1}]");
        if (!pilotRunning && !pilotLocked) {
          string actionLabel = move.Purpose == MovePurpose.Standard
            ? InterfaceLanguage.T("Selecionar movimento", "Select move")
            : InterfaceLanguage.T("Selecionar troca completa", "Select full swap");
          bool selectedMove = GUILayout.Toggle(i == transferChoice, actionLabel, GUI.skin.button);
          if (selectedMove && i != transferChoice) transferChoice = i;
          if (i == transferChoice) ConfirmSelectedMove(i, move, blocked);
        }
      }
      foreach (var issue in plan.Issues) GUILayout.Label(issue);
    }
    /// <summary>
    /// Shows the inconclusive-result lock, the live status with a stop button while running, or the
    /// batch confirmation, disabled while a blocking reason exists.
    /// </summary>
    void TransferControls(string blocked) {
      if (pilotLocked) {
        GUILayout.Label(InterfaceLanguage.T("Execução bloqueada após resultado inconclusivo. Confira a caixa, as estantes e o depósito.", "Execution paused after an inconclusive result. Check the box, fixtures and storage."));
        return;
      }
      if (pilotRunning) {
        GUILayout.Label(batchStatus);
        if (GUILayout.Button(InterfaceLanguage.T("Parar após a viagem ou troca atual", "Stop after the current trip or swap"))) stopBatch = true;
        return;
      }
      if (plan == null || plan.Moves.Count == 0) return;
      if (blocked != null) GUILayout.Label(blocked);
      bool previous = GUI.enabled;
      try {
        GUI.enabled = previous && blocked == null;
        int batchUnits = plan.Moves.Sum(move => move.Quantity);
        // The click only records the request; Update validates it and starts the run.
        if (GUILayout.Button(InterfaceLanguage.T($"Confirmar lote de {batchUnits} unidades da prévia", $"Confirm batch of {batchUnits} units from the preview"))) { requestedPlan = plan; requestedMove = -1; }
      } finally { GUI.enabled = previous; }
    }
    /// <summary>
    /// TransferSelection.ForRow gives the moves a row needs (for swaps, the whole group); an empty
    /// result means the row depends on earlier steps and cannot run alone.
    /// </summary>
    void ConfirmSelectedMove(int index, Move move, string blocked) {
      var moves = TransferSelection.ForRow(plan.Moves, index);
      if (moves.Count == 0) {
        GUILayout.Label(InterfaceLanguage.T("Este movimento depende de outras etapas da prévia. Execute o lote ou faça as etapas anteriores e gere uma nova prévia.", "This move depends on other steps. Run the batch or complete the earlier steps and generate a new preview."));
        return;
      }
      if (move.Purpose != MovePurpose.Standard) GUILayout.Label(InterfaceLanguage.T("A troca inclui o apoio, a devolução e o depósito previstos.", "The swap includes the planned holding, return and storage steps."));
      string actionButton = move.Purpose == MovePurpose.Standard
        ? InterfaceLanguage.T($"Confirmar transferência de {move.Quantity} un.", $"Confirm transfer of {move.Quantity} units")
        : InterfaceLanguage.T($"Confirmar troca completa · {moves.Count} movimentos", $"Confirm full swap · {moves.Count} moves");
      bool previous = GUI.enabled;
      try {
        GUI.enabled = previous && blocked == null;
        if (GUILayout.Button(actionButton)) { requestedPlan = plan; requestedMove = index; }
      } finally { GUI.enabled = previous; }
    }
    /// <summary>
    /// Takes the pending request and clears it before any check, so it runs at most once. Nothing
    /// starts while a run, lock or designation is active or the game reports a blocking reason.
    /// </summary>
    void StartRequestedTransfer() {
      var confirmed = requestedPlan;
      int selection = requestedMove;
      requestedPlan = null;
      requestedMove = -1;
      if (confirmed == null || pilotLocked || pilotRunning || designatingSlot) return;
      string blocked = TransferPilot.BlockReason(out _, true);
      if (blocked != null) {
        message = blocked;
        return;
      }
      var current = Simulate();
      // The plan is rebuilt and must match the confirmed one in fingerprint and in every move, so
      // a run never uses a preview the store no longer supports.
      if (current.Fingerprint != confirmed.Fingerprint || !SameMoves(confirmed.Moves, current.Moves)) {
        plan = null;
        transferChoice = -1;
        message = InterfaceLanguage.T("O inventário ou os movimentos mudaram. Gere uma nova prévia.", "The inventory or moves have changed. Generate a new preview.");
        return;
      }
      // Moves are taken from the freshly built plan, not the confirmed one, so the coroutine works
      // on objects built from current state.
      var moves = selection < 0 ? current.Moves : TransferSelection.ForRow(current.Moves, selection);
      if (moves.Count == 0) {
        message = InterfaceLanguage.T("O movimento selecionado depende de outras etapas da prévia.", "The selected move depends on other steps in the preview.");
        return;
      }
      transferChoice = -1;
      pilotRunning = true;
      stopBatch = false;
      plan = null;
      message = "";
      StartCoroutine(RunMoves(moves, batchGeneration));
    }
    /// <summary>
    /// Two move lists match when they have the same length and, position by position, the same
    /// slots, product, quantity, purpose, swap end flag and map-request flag.
    /// </summary>
    static bool SameMoves(IReadOnlyList<Move> first, IReadOnlyList<Move> second) {
      if (first.Count != second.Count) return false;
      for (int i = 0; i < first.Count; i++) {
        var a = first[i]; var b = second[i];
        if (a.From.Id != b.From.Id || a.To.Id != b.To.Id || a.Product.Id != b.Product.Id || a.Quantity != b.Quantity || a.Purpose != b.Purpose || a.EndsSwap != b.EndsSwap || a.MapRequest != b.MapRequest) return false;
      }
      return true;
    }
    /// <summary>
    /// Runs the moves in order as game trips. Each move loops until its quantity is confirmed or a
    /// trip fails, and swaps are treated as units that a stop request does not split. Fixtures are
    /// found by the ten-digit id before "/" in each slot id.
    /// </summary>
    IEnumerator RunMoves(IReadOnlyList<Move> moves, int generation) {
      int completed = 0, total = moves.Sum(m => m.Quantity);
      string result = "";
      bool uncertain = false;
      var fixtures = snapshot.Fixtures.Concat(snapshot.Depot).ToDictionary(f => f.Id.ToString("D10", CultureInfo.InvariantCulture));
      bool swapInProgress = false;
      bool groupFence = false;
      try {
        foreach (var move in moves) {
          // Stop requests are honoured only between swaps; from a SwapBuffer move until the move
          // marked EndsSwap the swap keeps going, so stock is not left in the holding slot.
          if (stopBatch && !swapInProgress) {
            result = InterfaceLanguage.T("Interrompido a pedido.", "Stopped on request.");
            break;
          }
          // At the start of a swap the game is checked again and, when TransferPilot asks for it,
          // employees are fenced; if the fence cannot be taken the batch stops before anything
          // moves.
          if (move.Purpose == MovePurpose.SwapBuffer && !swapInProgress) {
            result = TransferPilot.BlockReason(out _, true);
            if (result != null) break;
            swapInProgress = true;
            if (TransferPilot.NeedsFence(NPC_Manager.Instance)) {
              groupFence = EmployeeFence.TryAcquire(NPC_Manager.Instance);
              if (!groupFence) {
                result = InterfaceLanguage.T("Não foi possível isolar os funcionários para a troca.", "Could not pause employees for the swap.");
                break;
              }
            }
          }
          int start = completed;
          Fixture from, to;
          fixtures.TryGetValue(move.From.Id.Split('/')[0], out from);
          fixtures.TryGetValue(move.To.Id.Split('/')[0], out to);
          // Each pass is one trip for the remaining units: with 20 to move and 12 delivered, the
          // next trip asks for 8. The generation, stop flag, blocking reason and liveness of both
          // fixtures are checked before every trip.
          while (completed - start < move.Quantity) {
            if (generation != batchGeneration) yield break;
            batchStatus = InterfaceLanguage.T($"Transferência · {completed}/{total} unidades confirmadas.", $"Transfer · {completed}/{total} units confirmed.");
            if (stopBatch && !swapInProgress) { result = InterfaceLanguage.T("Interrompido a pedido.", "Stopped on request."); break; }
            PlayerNetwork pilot;
            result = TransferPilot.BlockReason(out pilot, true);
            if (result != null) break;
            if (from == null || to == null || !Live(from) || !Live(to)) {
              result = InterfaceLanguage.T("Um dos expositores deixou de estar disponível.", "One of the fixtures is no longer available.");
              break;
            }
            int delivered = 0;
            bool tripFinished = false;
            int quantity = move.Quantity - (completed - start);
            // The callback reports the detail text, whether the result is uncertain, the units
            // delivered and whether the trip finished; only delivered units count as completed.
            yield return TransferPilot.Run(move, from, to, pilot, quantity, (detail, risk, amount, finished) => { result = detail; uncertain = risk; delivered = amount; tripFinished = finished; }, error => Logger.LogWarning(error), groupFence);
            completed += delivered;
            for (int i = 0; i < delivered; i++) move.RecordConfirmedUnit();
            MapRequest mapRequest;
            // Delivered units are subtracted from the map request for the target slot, and the
            // request is removed once it reaches zero or less.
            if (move.MapRequest && mapRequests.TryGetValue(move.To.Id, out mapRequest)) {
              mapRequest.Quantity -= delivered;
              if (mapRequest.Quantity <= 0) mapRequests.Remove(move.To.Id);
            }
            // An unfinished or uncertain trip ends the move with its detail as the result; a clean
            // trip clears the result and waits a frame before the next.
            if (!tripFinished || uncertain) break;
            result = null;
            yield return null;
          }
          Logger.LogInfo(InterfaceLanguage.T($"Transferência ID {move.Product.Id}: {move.From.Id} → {move.To.Id}, {completed - start}/{move.Quantity} unidade(s).", $"Transfer ID {move.Product.Id}: {move.From.Id} → {move.To.Id}, {completed - start}/{move.Quantity} unit(s)."));
          if (result != null) break;
          // The fence is released as soon as the swap ends, not at the end of the batch.
          if (move.EndsSwap) {
            if (groupFence) EmployeeFence.Release();
            swapInProgress = groupFence = false;
            from = null; to = null;
          }
        }
      } finally {
        // Runs on every way out of the try, including the yield break for a changed session, so a
        // fence is never left held.
        if (groupFence) EmployeeFence.Release();
      }
      if (swapInProgress && result != null) result += InterfaceLanguage.T(" Confira também os slots de apoio antes de continuar.", " Also check the temporary slots before continuing.");
      // A run from a previous session leaves the new session's flags and message alone.
      if (generation != batchGeneration) yield break;
      pilotRunning = false;
      // An uncertain result latches pilotLocked, which blocks further runs until the session is
      // reset.
      pilotLocked |= uncertain;
      message = InterfaceLanguage.T($"{completed}/{total} unidades confirmadas. ", $"{completed}/{total} units confirmed. ") + (result ?? InterfaceLanguage.T("Transferência concluída.", "Transfer complete."));
      Logger.LogInfo(message);
      Refresh();
    }
    /// <summary>
    /// Language, label visibility and size, and the optional shortcut. Language changes are
    /// disabled while a run, designation or confirmation is pending.
    /// </summary>
    void Settings() {
      GUILayout.Label(InterfaceLanguage.T("Idioma da interface", "Interface language"));
      GUILayout.BeginHorizontal();
      bool enabled = GUI.enabled;
      GUI.enabled = enabled && !pilotRunning && !designatingSlot && requestedPlan == null;
      int current = InterfaceLanguage.UseEnglish ? 1 : 0;
      int selectedLanguage = GUILayout.SelectionGrid(current, LanguageChoices, 2);
      GUI.enabled = enabled;
      GUILayout.EndHorizontal();
      if (selectedLanguage != current) {
        language.Value = selectedLanguage == 1 ? InterfaceLanguage.English : InterfaceLanguage.Portuguese;
        InterfaceLanguage.UseEnglish = language.Value == InterfaceLanguage.English;
        Refresh();
        // Slot sector names set by MakeSlot and Simulate are localized text, so an open preview is
        // rebuilt in the new language.
        if (plan != null) plan = Simulate();
        transferChoice = -1;
        message = InterfaceLanguage.T("Idioma salvo.", "Language saved.");
      }
      GUILayout.Label(InterfaceLanguage.T("Autor · dalvivia", "Author · dalvivia"));
      GUILayout.Space(8);
      var visible = GUILayout.Toggle(labels.Value, InterfaceLanguage.T("Mostrar etiquetas", "Show labels"));
      if (visible != labels.Value) labels.Value = visible;
      int size = Slider(InterfaceLanguage.T("Tamanho das etiquetas", "Label size"), labelSize.Value, 10, 26);
      if (size != labelSize.Value) labelSize.Value = size;
      GUILayout.Label(InterfaceLanguage.T("Digite L para usar essa tecla na loja. Use Fechar ou pressione a mesma tecla novamente.", "Enter L to use it in the store. Click Close or press the same key again."));
      GUILayout.Label(InterfaceLanguage.T("Atalho ativo · ", "Current shortcut · ") + (shortcut.Value.MainKey == KeyCode.None ? InterfaceLanguage.T("Nenhum", "None") : shortcut.Value.ToString()));
      GUILayout.Label(InterfaceLanguage.T("Teste todas as teclas no seu perfil antes de cadastrar um atalho opcional.", "Test keys in your profile before setting an optional shortcut."));
      shortcutText = Text("atalho", shortcutText);
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(InterfaceLanguage.T("Salvar atalho opcional", "Save optional shortcut"))) {
        KeyboardShortcut candidate;
        // ShortcutText.TryParse parses the text; a shortcut that uses a Reserved key is refused. A
        // valid one is saved and allowed at once, and the next Update revalidates it.
        if (!ShortcutText.TryParse(shortcutText, out candidate)) message = InterfaceLanguage.T("Tecla inválida. Digite L ou use tecla + modificador, por exemplo L + LeftShift.", "Invalid key. Enter L or a key and modifier, such as L + LeftShift.");
        else if (!UsableShortcut(candidate)) message = InterfaceLanguage.T("Atalho em conflito conhecido.", "This shortcut has a known conflict.");
        else { shortcut.Value = candidate; shortcutText = candidate.ToString(); shortcutAllowed = true; nextShortcutCheck = 0; GUI.FocusControl(null); message = InterfaceLanguage.T("Atalho salvo · ", "Shortcut saved · ") + shortcutText; }
      }
      // An empty shortcut makes Update stop its shortcut handling.
      if (GUILayout.Button(InterfaceLanguage.T("Restaurar sem atalho", "Restore without shortcut"))) { shortcut.Value = KeyboardShortcut.Empty; shortcutText = ""; }
      GUILayout.EndHorizontal();
    }
    /// <summary>
    /// Draws a labelled slider and rounds its float value to the nearest integer.
    /// </summary>
    static int Slider(string label, int value, int min, int max) {
      GUILayout.Label(label + " · " + value);
      return Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max));
    }
    /// <summary>
    /// Draws floating labels over fixtures in the game view, only with the cursor locked and when
    /// labels are on or a fixture is highlighted. The highlighted fixture always gets a yellow
    /// label; others need a visible note.
    /// </summary>
    void DrawLabels() {
      if (!inspected || Cursor.lockState != CursorLockMode.Locked || (!labels.Value && highlight == 0)) return;
      var camera = Camera.main;
      if (!camera) return;
      if (labelStyle == null) labelStyle = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleCenter };
      var color = GUI.color; var content = GUI.contentColor; var depth = GUI.depth;
      try {
        GUI.contentColor = Color.white;
        GUI.color = Color.white; GUI.depth = -90;
        foreach (var fixture in snapshot.Fixtures) {
          if (!Live(fixture)) continue;
          bool mark = fixture.Id == highlight;
          FixtureNote note; attached.TryGetValue(fixture.Id, out note);
          if (!mark && (!labels.Value || note == null || note.HideLabel)) continue;
          // The label sits at least 1.2 units above the container, or 0.8 above its shelf height
          // if that is higher.
          var position = fixture.Container.transform.position + Vector3.up * Mathf.Max(1.2f, fixture.Container.shelfHeight + .8f);
          // 576 is 24 squared, so fixtures farther than 24 units from the camera get no label.
          if ((position - camera.transform.position).sqrMagnitude > 576) continue;
          var point = camera.WorldToScreenPoint(position);
          // Points behind the camera (z <= 0) or outside the screen are skipped.
          if (point.z <= 0 || point.x < 0 || point.x > Screen.width || point.y < 0 || point.y > Screen.height) continue;
          var area = notes.Sectors.Find(s => s.Name == note?.Sector);
          labelStyle.fontSize = labelSize.Value;
          // Colour comes from the aisle's palette entry, clamped to the palette, with the first
          // colour for fixtures without an aisle.
          labelStyle.normal.textColor = mark ? Color.yellow : Colors[Mathf.Clamp(area != null ? area.Color : 0, 0, Colors.Length - 1)];
          labelContent.text = string.Format("#{0:00}  {1}", fixture.Number, string.IsNullOrEmpty(note?.Name) ? (area != null ? area.Name : InterfaceLanguage.T("Expositor", "Fixture")) : note.Name);
          var size = labelStyle.CalcSize(labelContent) + new Vector2(12, 4);
          // Screen points count y from the bottom while GUI rects count from the top, so y is
          // flipped; the box is centred on x with its bottom edge at the projected point.
          GUI.Box(new Rect(point.x - size.x / 2, Screen.height - point.y - size.y, size.x, size.y), labelContent, labelStyle);
        }
      } finally { GUI.color = color; GUI.contentColor = content; GUI.depth = depth; }
    }
  }
}
