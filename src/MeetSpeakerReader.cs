/*
 * Finds a visible Chrome or Edge window showing a Meet call and reports each participant's name,
 * whether they are speaking and whether they are the local user, by walking the browser's UI
 * Automation tree. Read lists candidate top-level windows and opens each browser's root view. It
 * then finds the tab's document and accepts it when its URL is the Meet host, or when it is
 * about:blank and a picture-in-picture frame shows the Meet origin. Next it searches for the
 * container of participant tiles and reads every tile from one cached subtree. Elements found on
 * success are kept in lastTarget so the next Read can skip discovery for the same window and
 * document. All work in one Read shares a 400 ms budget, and a Read that finds no roster returns a
 * short reason string instead.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;
using UIA = Interop.UIAutomationClient;

/// <summary>
/// Reads the browser's published accessibility tree for a Meet call.
/// </summary>
internal sealed class MeetSpeakerReader : IDisposable {
    /// <summary>
    /// Compared both against the parsed URL host and against the origin label in a
    /// picture-in-picture header.
    /// </summary>
    private const string MeetHost = "meet.google.com";

    /// <summary>
    /// Whole space-separated class tokens matched by HasClass: TileClass starts a participant tile,
    /// SelfPreviewClass marks a self preview whose text becomes the local name, and SpeakingClass
    /// anywhere inside a tile sets it active.
    /// </summary>
    private const string TileClass = "dkjMxf";
    private const string SelfPreviewClass = "aGWPv";
    private const string SpeakingClass = "kssMZb";

    /// <summary>
    /// GetWindowLong index for the extended window style and the topmost bit within it; FindWindows
    /// accepts a window whose title lacks "Meet" only when this bit is set.
    /// </summary>
    private const int ExtendedStyle = -20;
    private const int Topmost = 8;

    /// <summary>
    /// Time budget shared by discovery and cached reads within one Read.
    /// </summary>
    private const int ReadBudgetMs = 400;
    /// <summary>
    /// MaxDiscoveryNodes caps the children FindGrid inspects, MaxNodes caps the nodes Walk visits
    /// and MaxDepth caps Walk's recursion; exceeding the first or second yields no grid or no
    /// participants rather than a partial answer.
    /// </summary>
    private const int MaxDiscoveryNodes = 1024;
    private const int MaxNodes = 8192;
    private const int MaxDepth = 60;

    /// <summary>
    /// Seeded from the constructor and grown with every self-preview name seen, never shrunk, so a
    /// tile whose name matches is still marked self in later Reads without a preview.
    /// </summary>
    private readonly HashSet<string> knownSelfNames;
    /// <summary>
    /// One buffer reused for both window title and class name; its capacity is passed as the
    /// maximum character count, and EnumWindows runs the callback on the calling thread, so the
    /// uses are sequential.
    /// </summary>
    private readonly StringBuilder windowText;

    /// <summary>
    /// Stays null until EnsureAutomation has built every condition and cache request below, so a
    /// non-null value means all of them are ready.
    /// </summary>
    private UIA3Automation automation;
    private UIA.IUIAutomationCondition browserRootCondition;
    private UIA.IUIAutomationCondition documentCondition;
    private UIA.IUIAutomationCondition mainCondition;
    private UIA.IUIAutomationCondition nonClientCondition;
    private UIA.IUIAutomationCondition browserViewCondition;
    private UIA.IUIAutomationCondition tabContentsCondition;
    private UIA.IUIAutomationCondition pipHeaderCondition;
    private UIA.IUIAutomationCondition meetOriginCondition;
    private UIA.IUIAutomationCondition pipFrameCondition;
    private UIA.IUIAutomationCacheRequest documentCache;
    private UIA.IUIAutomationCacheRequest childrenCache;
    private UIA.IUIAutomationCacheRequest treeCache;
    /// <summary>
    /// Elements that produced a non-empty roster last time; cleared whenever a Read ends without
    /// participants or its window throws a COMException.
    /// </summary>
    private Target lastTarget;

    public MeetSpeakerReader(string[] selfNames) {
        // Ordinal comparison makes self-name matching case-sensitive; duplicate names in selfNames
        // collapse to one entry.
        knownSelfNames = new(selfNames, StringComparer.Ordinal);
        windowText = new StringBuilder(512);
    }

    public ActiveSpeakersSnapshot Read(CancellationToken token) {
        List<BrowserWindow> windows = FindWindows();

        // IndexOf uses the record struct's equality on handle and process id; moving a match to
        // index 0 tries the last good window first, while -1 or 0 leave the order unchanged.
        int retained = lastTarget is null ? -1 : windows.IndexOf(lastTarget.Window);
        if (retained > 0) (windows[0], windows[retained]) = (windows[retained], windows[0]);

        // Reason reported when no window yields a roster. "empty_roster" overwrites any earlier
        // value, while "window_minimized" and "accessibility_missing" are set only while it is
        // still the default. For example, a minimized window followed by a Meet tab with no tiles
        // reports empty_roster.
        string blocker = "no_call_tab";
        long started = Stopwatch.GetTimestamp();

        foreach (BrowserWindow window in windows) {
            token.ThrowIfCancellationRequested();
            // Checked before each window so a slow window cannot push later windows past the
            // shared 400 ms budget.
            if (Stopwatch.GetElapsedTime(started).TotalMilliseconds >= ReadBudgetMs) break;

            // A minimized window is skipped without touching UI Automation.
            if (IsIconic(window.Handle)) {
                if (blocker == "no_call_tab") blocker = "window_minimized";
                continue;
            }

            try {
                EnsureAutomation();

                // Cached elements are reused only for the same window; any other window is
                // discovered from scratch.
                Target retainedTarget = lastTarget is { Window: var retainedWindow } && retainedWindow == window
                    ? lastTarget
                    : null;

                UIA.IUIAutomationElement browser = retainedTarget?.Browser ?? OpenBrowser(window.Handle);
                if (browser is null) continue;

                // Falls back to the whole browser element when the tab contents view is not found.
                UIA.IUIAutomationElement contents = retainedTarget?.Contents ?? FindTabContents(browser);
                // The document cache fetches URL and runtime id in the same call, so the two
                // GetCachedPropertyValue reads below need no further round trip.
                UIA.IUIAutomationElement document = contents.FindFirstBuildCache(
                    UIA.TreeScope.TreeScope_Descendants, documentCondition, documentCache);
                if (document is null) continue;

                string url = document.GetCachedPropertyValue(UIA.UIA_PropertyIds.UIA_ValueValuePropertyId) as string;
                if (!IsMeetUrl(url)) {
                    // A picture-in-picture window reports about:blank as its document.
                    if (url != "about:blank" || !IsMeetPictureInPicture(browser)) continue;
                }

                int[] runtimeId = document.GetCachedPropertyValue(UIA.UIA_PropertyIds.UIA_RuntimeIdPropertyId) as int[];
                // The cached grid is trusted only while the document's runtime id matches the
                // stored one; a different document, or a missing runtime id, sends the search
                // through FindGrid again.
                UIA.IUIAutomationElement grid = retainedTarget is not null && runtimeId is not null &&
                        runtimeId.AsSpan().SequenceEqual(retainedTarget.DocumentId)
                    ? retainedTarget.Grid
                    : FindGrid(document, runtimeId, started, token);
                if (grid is null) {
                    blocker = "empty_roster";
                    continue;
                }

                token.ThrowIfCancellationRequested();
                if (Stopwatch.GetElapsedTime(started).TotalMilliseconds >= ReadBudgetMs) break;

                // treeCache fetches control type, class and name for the grid and its whole
                // subtree in one request; with AutomationElementMode_None the returned elements
                // hold only cached data, so ReadTiles may use only Cached members and
                // GetCachedChildren.
                ActiveSpeakerParticipant[] participants = ReadTiles(grid.BuildUpdatedCache(treeCache), token);
                if (participants.Length > 0) {
                    // Only a read that produced participants is remembered for the next Read.
                    lastTarget = new Target(window, browser, contents, runtimeId, grid);
                    return new ActiveSpeakersSnapshot(participants, null);
                }
                blocker = "empty_roster";
            }
            // The browser went away, or UI Automation failed while walking its tree. Discard only the
            // cached target for this window; a later Read rediscovers it.
            catch (COMException) {
                // Drops the cached target only if it belongs to the failing window, leaving
                // another window's target intact.
                if (lastTarget is { Window: var r } && r == window) lastTarget = null;
                if (blocker == "no_call_tab") blocker = "accessibility_missing";
            }
        }

        // Reaching here means no window produced participants, so the next Read starts discovery
        // from scratch.
        lastTarget = null;
        return new ActiveSpeakersSnapshot([], blocker);
    }

    private void EnsureAutomation() {
        if (automation is not null) return;

        UIA3Automation created = new();
        try {
            UIA.IUIAutomation2 native = created.NativeAutomation2;

            // Limits how long UI Automation waits on the browser's provider for connection and for
            // each call.
            native.ConnectionTimeout = 200;
            native.TransactionTimeout = 200;

            UIA.IUIAutomationCondition Class(string name) =>
                native.CreatePropertyCondition(UIA.UIA_PropertyIds.UIA_ClassNamePropertyId, name);

            // Matches the browser's top view under either class name.
            browserRootCondition = native.CreateOrCondition(Class("BrowserRootView"), Class("RootView"));
            documentCondition = native.CreatePropertyCondition(UIA.UIA_PropertyIds.UIA_ControlTypePropertyId,
                UIA.UIA_ControlTypeIds.UIA_DocumentControlTypeId);
            mainCondition = native.CreatePropertyCondition(UIA.UIA_PropertyIds.UIA_AriaRolePropertyId, "main");
            pipFrameCondition = native.CreateOrCondition(Class("PictureInPictureBrowserFrameView"), Class("DocumentPipFrameView"));

            nonClientCondition = Class("NonClientView");
            browserViewCondition = Class("BrowserView");
            // Requires both the class name and the pane control type.
            tabContentsCondition = native.CreateAndCondition(Class("MultiContentsView"),
                native.CreatePropertyCondition(UIA.UIA_PropertyIds.UIA_ControlTypePropertyId,
                    UIA.UIA_ControlTypeIds.UIA_PaneControlTypeId));
            pipHeaderCondition = Class("FlexLayoutView");
            // The origin label may show the host with or without the scheme.
            meetOriginCondition = native.CreateAndCondition(Class("Label"), native.CreateOrCondition(
                native.CreatePropertyCondition(UIA.UIA_PropertyIds.UIA_NamePropertyId, MeetHost),
                native.CreatePropertyCondition(UIA.UIA_PropertyIds.UIA_NamePropertyId, "https://" + MeetHost)));

            documentCache = native.CreateCacheRequest();
            documentCache.AddProperty(UIA.UIA_PropertyIds.UIA_ValueValuePropertyId);
            documentCache.AddProperty(UIA.UIA_PropertyIds.UIA_RuntimeIdPropertyId);

            treeCache = native.CreateCacheRequest();
            childrenCache = native.CreateCacheRequest();
            childrenCache.TreeScope = UIA.TreeScope.TreeScope_Children;
            // The raw view includes elements the control and content views hide, so class-named
            // containers and tiles stay visible to the search.
            childrenCache.TreeFilter = native.RawViewCondition;
            childrenCache.AddProperty(UIA.UIA_PropertyIds.UIA_ControlTypePropertyId);
            childrenCache.AddProperty(UIA.UIA_PropertyIds.UIA_ClassNamePropertyId);
            treeCache.TreeFilter = native.RawViewCondition;
            treeCache.TreeScope = UIA.TreeScope.TreeScope_Element | UIA.TreeScope.TreeScope_Children |
                                  UIA.TreeScope.TreeScope_Descendants;
            treeCache.AutomationElementMode = UIA.AutomationElementMode.AutomationElementMode_None;
            treeCache.AddProperty(UIA.UIA_PropertyIds.UIA_ControlTypePropertyId);
            treeCache.AddProperty(UIA.UIA_PropertyIds.UIA_ClassNamePropertyId);
            treeCache.AddProperty(UIA.UIA_PropertyIds.UIA_NamePropertyId);

            // Publish only after every condition and request that Read dereferences exists. An exception
            // discards the temporary COM wrapper instead of retaining a client with partial caches.
            automation = created;
        } catch {
            created.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Finds the browser's root view among the window's direct children.
    /// </summary>
    private UIA.IUIAutomationElement OpenBrowser(IntPtr window) {
        // Looks only at the window element's direct children; null when the handle gives no
        // element or no child matches.
        return automation.NativeAutomation.ElementFromHandle(window)?.FindFirst(
            UIA.TreeScope.TreeScope_Children, browserRootCondition);
    }

    /// <summary>
    /// Narrows the search to the tab contents view, falling back to the whole browser.
    /// </summary>
    private UIA.IUIAutomationElement FindTabContents(UIA.IUIAutomationElement browser) {
        // Follows NonClientView, then BrowserView, then searches below that for the tab contents
        // pane; a missing step anywhere returns the browser itself.
        return browser.FindFirst(UIA.TreeScope.TreeScope_Children, nonClientCondition)?.FindFirst(
            UIA.TreeScope.TreeScope_Children, browserViewCondition)?.FindFirst(
            UIA.TreeScope.TreeScope_Descendants, tabContentsCondition) ?? browser;
    }

    /// <summary>
    /// Breadth-first search for the container whose children are participant tiles, starting at the
    /// main landmark when it belongs to this document.
    /// </summary>
    private UIA.IUIAutomationElement FindGrid(UIA.IUIAutomationElement document, int[] documentId, long started,
        CancellationToken token) {
        // Throws on cancellation and otherwise reports whether the 400 ms measured from Read's
        // start remain, so discovery and Read share one budget.
        bool WithinBudget() {
            token.ThrowIfCancellationRequested();
            return Stopwatch.GetElapsedTime(started).TotalMilliseconds < ReadBudgetMs;
        }

        UIA.IUIAutomation rawNative = automation.NativeAutomation;
        Queue<UIA.IUIAutomationElement> queue = new();

        // A descendant search can return a main landmark from a nested document; walking up to the
        // nearest document ancestor and comparing runtime ids accepts main only when that ancestor
        // is this document.
        UIA.IUIAutomationElement main = document.FindFirst(UIA.TreeScope.TreeScope_Descendants, mainCondition);
        if (main is not null) {
            UIA.IUIAutomationTreeWalker walker = rawNative.RawViewWalker;
            for (UIA.IUIAutomationElement parent = main; parent is not null && WithinBudget(); parent = walker.GetParentElement(parent)) {
                if (parent.CurrentControlType == UIA.UIA_ControlTypeIds.UIA_DocumentControlTypeId) {
                    if (documentId is null || !parent.GetRuntimeId().AsSpan().SequenceEqual(documentId)) break;
                    queue.Enqueue(main);
                    break;
                }
            }
        }
        // Without an accepted main landmark the breadth-first search starts at the document
        // itself.
        if (queue.Count == 0) queue.Enqueue(document);

        int visited = 0;
        while (queue.TryDequeue(out UIA.IUIAutomationElement container) && WithinBudget()) {
            UIA.IUIAutomationElementArray children = container.BuildUpdatedCache(childrenCache).GetCachedChildren();
            if (children is null) continue;
            int length = children.Length;
            // Counts children, not containers: with 1000 already visited and 30 new children, 30
            // exceeds the remaining 24, so discovery gives up with null instead of searching on.
            if (length > MaxDiscoveryNodes - visited) return null;
            visited += length;

            for (int index = 0; index < length; index++) {
                UIA.IUIAutomationElement child = children.GetElement(index);
                int controlType = child.CachedControlType;
                // Nested documents are not entered, and text elements are not queued as
                // containers.
                if (controlType == UIA.UIA_ControlTypeIds.UIA_DocumentControlTypeId) continue;
                // The first child carrying the tile class makes its parent the grid, except that
                // tiles found directly under the document return null.
                if (HasClass(child.CachedClassName, TileClass)) return container == document ? null : container;
                if (controlType != UIA.UIA_ControlTypeIds.UIA_TextControlTypeId) queue.Enqueue(child);
            }
        }
        return null;
    }

    private static bool IsMeetUrl(string url) {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri parsed) && parsed.Scheme == Uri.UriSchemeHttps &&
               parsed.IdnHost == MeetHost && parsed.IsDefaultPort;
    }

    /// <summary>
    /// A native PiP reports about:blank, exposing its origin in the frame's header.
    /// </summary>
    private bool IsMeetPictureInPicture(UIA.IUIAutomationElement browser) {
        // Follows the frame views down to the header and succeeds only if a Label child is named
        // with the Meet host, with or without the scheme.
        return browser.FindFirst(UIA.TreeScope.TreeScope_Children, nonClientCondition)?.FindFirst(
            UIA.TreeScope.TreeScope_Children, pipFrameCondition)?.FindFirst(
            UIA.TreeScope.TreeScope_Children, pipHeaderCondition)?.FindFirst(
            UIA.TreeScope.TreeScope_Children, meetOriginCondition) is not null;
    }

    private ActiveSpeakerParticipant[] ReadTiles(UIA.IUIAutomationElement grid, CancellationToken token) {
        List<Tile> tiles = [];
        string selfName = null;

        // Shared by every Walk call through the closure, so the cap applies to the whole grid, not
        // each tile.
        int budget = MaxNodes;

        UIA.IUIAutomationElementArray children = grid.GetCachedChildren();
        if (children is not null) {
            int length = children.Length;
            for (int index = 0; index < length && budget > 0; index++) {
                UIA.IUIAutomationElement child = children.GetElement(index);
                string classes = child.CachedClassName;
                // Only direct children with the tile or self-preview class are walked; other
                // children of the grid are ignored.
                if (HasClass(classes, TileClass) || HasClass(classes, SelfPreviewClass))
                    Walk(child, 1, null, null);
            }
        }
        // A walk that ran out of nodes yields no participants, so Read reports empty_roster
        // instead of a partial roster.
        if (budget <= 0) return [];

        // Added before mapping so a tile carrying the self-preview name in this same Read is also
        // marked self.
        if (selfName is not null) knownSelfNames.Add(selfName);
        // Tiles that found no non-empty text are dropped; preview objects are never added to
        // tiles, so a preview only supplies a name.
        return tiles.Where(tile => tile.Name is not null)
            .Select(tile => new ActiveSpeakerParticipant(tile.Name, tile.Active, tile.IsSelf || knownSelfNames.Contains(tile.Name)))
            .ToArray();

        void Walk(UIA.IUIAutomationElement node, int depth, Tile tile, Tile preview) {
            token.ThrowIfCancellationRequested();
            // The pre-decrement charges each call one node before the check, and depth starts at 1
            // for the grid's children.
            if (depth >= MaxDepth || --budget <= 0) return;
            int controlType = node.CachedControlType;
            // Nested documents inside a tile are not entered.
            if (depth > 0 && controlType == UIA.UIA_ControlTypeIds.UIA_DocumentControlTypeId) return;

            string classes = node.CachedClassName ?? "";
            // Only the outermost tile-class node on a path creates a Tile; descendants receive it
            // as a parameter, so nested tile-class nodes add to the same entry.
            if (tile is null && HasClass(classes, TileClass)) {
                tile = new Tile();
                tiles.Add(tile);
            }
            // A preview found inside a tile marks that tile as self.
            if (preview is null && HasClass(classes, SelfPreviewClass)) {
                preview = new Tile();
                if (tile is not null) tile.IsSelf = true;
            }
            // Once set, Active stays true; any node of the tile's subtree carrying the speaking
            // class sets it.
            if (tile is not null && !tile.Active) tile.Active = HasClass(classes, SpeakingClass);

            // Text elements are read only while a tile or preview still lacks a name, so the first
            // non-empty trimmed text in depth-first order wins; text of "  Ana " becomes "Ana" and
            // later text is ignored.
            if (controlType == UIA.UIA_ControlTypeIds.UIA_TextControlTypeId &&
                ((tile is { Name: null }) || (preview is { Name: null }))) {
                string name = node.CachedName?.Trim();
                if (!string.IsNullOrEmpty(name)) {
                    if (tile is { Name: null }) tile.Name = name;
                    if (preview is { Name: null }) {
                        preview.Name = name;
                        selfName ??= name; // remember this name as the local speaker
                    }
                }
            }

            UIA.IUIAutomationElementArray elementArray = node.GetCachedChildren();
            if (elementArray is null) return;
            int length = elementArray.Length;
            for (int index = 0; index < length && budget > 0; index++) Walk(elementArray.GetElement(index), depth + 1, tile, preview);
        }
    }

    /// <summary>
    /// Splits on single spaces and compares whole tokens, so "a kssMZb b" contains SpeakingClass
    /// while "kssMZbx" does not; empty tokens from doubled spaces never match.
    /// </summary>
    private static bool HasClass(string classes, string expected) {
        foreach (Range range in classes.AsSpan().Split(' ')) {
            if (classes.AsSpan(range).SequenceEqual(expected.AsSpan())) return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps visible top-level windows whose title contains "Meet" (case-sensitive) or that are
    /// topmost, whose class is Chrome_WidgetWin_1 and whose process is named chrome or msedge, in
    /// the order EnumWindows reports them.
    /// </summary>
    private List<BrowserWindow> FindWindows() {
        List<BrowserWindow> windows = [];
        EnumWindows((window, _) => {
            if (!IsWindowVisible(window)) return true;

            GetWindowText(window, windowText, windowText.Capacity);
            if (!windowText.ToString().Contains("Meet", StringComparison.Ordinal) &&
                (GetWindowLong(window, ExtendedStyle) & Topmost) == 0) {
                return true;
            }
            GetClassName(window, windowText, windowText.Capacity);
            if (windowText.ToString() != "Chrome_WidgetWin_1") return true;

            GetWindowThreadProcessId(window, out uint processId);
            try {
                using Process process = Process.GetProcessById((int)processId);
                string processName = process.ProcessName;
                if (processName.Equals("chrome", StringComparison.OrdinalIgnoreCase) ||
                    processName.Equals("msedge", StringComparison.OrdinalIgnoreCase)) {
                    windows.Add(new BrowserWindow(window, processId));
                }
            }
            catch (ArgumentException) {
            }
            catch (InvalidOperationException) {
            }
            catch (System.ComponentModel.Win32Exception) {
            }
            // Returning true continues the enumeration; every path returns true, so all top-level
            // windows are visited.
            return true;
        }, 0);
        return windows;
    }

    /// <summary>
    /// Releases only the UI Automation client.
    /// </summary>
    public void Dispose() => automation?.Dispose();

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowCallback callback, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder title, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr window, StringBuilder className, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    private delegate bool EnumWindowCallback(IntPtr window, IntPtr data);

    /// <summary>
    /// Value equality on handle and process id is what Read relies on to match the cached window.
    /// </summary>
    private readonly record struct BrowserWindow(IntPtr Handle, uint ProcessId);

    /// <summary>
    /// The elements and document runtime id from a successful read, reused while the window and
    /// document stay the same.
    /// </summary>
    private sealed record Target(
        BrowserWindow Window,
        UIA.IUIAutomationElement Browser,
        UIA.IUIAutomationElement Contents,
        int[] DocumentId,
        UIA.IUIAutomationElement Grid);

    /// <summary>
    /// Per-tile results filled in by Walk; Name stays null when the tile has no non-empty text.
    /// </summary>
    private sealed class Tile {
        public string Name;
        public bool Active;
        public bool IsSelf;
    }
}
