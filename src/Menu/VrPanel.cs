/*
 * Builds and runs a world-space VR control panel that mirrors the hub menu's sections and rows,
 * aimed with a controller ray. Toggle builds the scene objects on first use, places the panel in
 * front of the head and starts a short scale-in. Update then animates it, redraws when the menu's
 * revision changes or after a selection, and hit-tests the aim ray against rectangles that Draw
 * rebuilds each time. Draw either lays out a page of rows or, while a search row is being edited,
 * shows an on-panel keyboard. Any exception sends the panel through Fail, which disposes
 * everything and leaves it unavailable for the rest of the session.
 */
using System.Text;
using RalvoRo.Core;
using RalvoRo.Features;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using MelonLog = MelonLoader.MelonLogger.Instance;

namespace RalvoRo.Menu;

internal sealed class VrPanel : IDisposable
{
    readonly HubMenu menu;
    readonly PlayerTools player;
    readonly MelonLog log;
    /// <summary>
    /// Every material, texture and mesh created here is added to this list so that Dispose can
    /// destroy them, since they are not owned by the root GameObject.
    /// </summary>
    readonly List<UnityEngine.Object> assets = [];
    /// <summary>
    /// Caches rounded meshes by exact size and radius, so tiles with identical dimensions share one
    /// mesh.
    /// </summary>
    readonly Dictionary<(float Width, float Height, float Radius), Mesh> roundedMeshes = [];
    /// <summary>
    /// Hit rectangles in panel-local space, cleared and refilled by each Draw. Update scans them in
    /// list order and the first one that contains the pointer wins.
    /// </summary>
    readonly List<Target> targets = [];
    readonly List<RowView> rows = [];
    readonly MeshRenderer[] navTiles = new MeshRenderer[Icons.Length];
    readonly TextMesh[] navLabels = new TextMesh[Icons.Length];
    /// <summary>
    /// Filled once when the keyboard is built, then copied into targets on every Draw while
    /// searching.
    /// </summary>
    readonly List<(string Key, Rect Bounds, MeshRenderer Surface)> keyTargets = [];
    GameObject? root;
    Transform? rowsRoot, keyboardRoot, cursor;
    PanelLabel? heading, caption, message, pagination, queryView;
    MeshRenderer? pageBack, pageForward, focusedSurface;
    LineRenderer? beam;
    Mesh? quad;
    /// <summary>
    /// unfocusedMaterial holds the material the focused surface had before it was swapped to hover,
    /// so it can be put back.
    /// </summary>
    Material? black, border, rail, raised, selected, hover, white, track, unfocusedMaterial;
    float openedAt;
    /// <summary>
    /// seenRevision starts at -1 so the first revision check in Update does not match and forces a
    /// draw.
    /// </summary>
    int sectionIndex, pageIndex, seenRevision = -1;
    bool dirty = true, failed, settling;
    HubMenu.HubRow? editing;
    string query = "";

    /// <summary>
    /// Must stay equal to the number of row views Build creates, because Draw derives row indices
    /// from it.
    /// </summary>
    const int RowsPerPage = 6;
    const float OpenSeconds = 0.18f;
    const float OpenStartScale = 0.975f;
    const float ShellWidth = 1.12f, ShellHeight = 0.69f, ShellRadius = 0.046f;
    /// <summary>
    /// TextMesh font size in pixels. Glyph advances from the font are measured at this size, and it
    /// is also used as the fallback advance and as the query length cap.
    /// </summary>
    const int FontResolution = 48;
    /// <summary>
    /// With characterSize = size / 0.1 / 48, a glyph rendered at font size 48 comes out size world
    /// units tall. One font pixel therefore equals size / 48 units.
    /// </summary>
    const float TextMeshUnitsPerPixel = 0.1f;
    const float TextDepth = -0.021f;
    const string Unavailable = "VR panel unavailable this session. Use Bone Menu and check Latest.log.";
    static readonly string[] Icons = ["user-round", "crosshair", "package", "move", "globe", "users-round", "wrench", "sliders-horizontal"];
    static readonly string[] Keyboard = ["1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM-_."];
    static readonly Color Bright = Color.white;
    static readonly Color Muted = new(0.78f, 0.78f, 0.78f);
    static readonly Color Quiet = new(0.6f, 0.6f, 0.6f);

    /// <summary>
    /// Wraps a TextMesh so its text is flattened to one line and trimmed with an ellipsis to fit a
    /// fixed world width.
    /// </summary>
    sealed class PanelLabel(TextMesh mesh, float size, float width)
    {
        float size = size, width = width;
        string? lastValue;
        internal TextMesh Mesh { get; } = mesh;

        internal void SetText(string value)
        {
            // Compares against the raw input, not the fitted string, so redrawing an unchanged
            // value skips the glyph measurement.
            if (value == lastValue) return;
            // TextMesh would render line breaks as extra lines, which would spill outside the
            // row's layout.
            string display = value.Replace('\n', ' ').Replace('\r', ' ');
            // Converts the world width into font pixels. For the heading (width 0.72, size 0.028)
            // this is 0.72 * 48 / 0.028 ≈ 1234 pixels.
            float pixelBudget = width * FontResolution / size;
            string fitted;
            try { fitted = FitLine(display, pixelBudget, Mesh.font); }
            catch (Exception) { fitted = FitLine(display, pixelBudget, null!); }
            Mesh.text = fitted;
            lastValue = value;
        }
    }

    public VrPanel(HubMenu menu, PlayerTools player, MelonLog log)
    {
        this.menu = menu;
        this.player = player;
        this.log = log;
    }

    /// <summary>
    /// A failed panel reports hidden even though its root reference is cleared separately by
    /// Dispose.
    /// </summary>
    internal bool Visible => !failed && root != null && root!.activeSelf;

    internal string Toggle()
    {
        if (failed) return Unavailable;
        // Tracks the current step so that Fail can report where the exception happened.
        string stage = "opening";
        try
        {
            if (Visible)
            {
                stage = "closing";
                Deactivate();
                return "VR panel closed.";
            }

            Transform head = player.Head;
            // Both a usable input source and a tracked head are required before any scene objects
            // are created.
            if (!player.CanInput || head == null) return "VR controller or head tracking is unavailable.";

            bool created = root == null;
            if (created)
            {
                stage = "building the layout";
                Build();
            }
            stage = "positioning and drawing";
            // Uses only the horizontal part of the gaze. When the head looks almost straight up or
            // down, this vector is too short to normalise reliably, so world forward is used
            // instead.
            Vector3 flatForward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (flatForward.sqrMagnitude < 0.01f) flatForward = Vector3.forward;
            flatForward = flatForward.normalized;
            // Places the panel 1.15 units ahead along the flat gaze and 0.12 below head height,
            // with local +z pointing away from the viewer. The controls' negative depths therefore
            // sit nearer the eye.
            root!.transform.SetPositionAndRotation(head.position + flatForward * 1.15f - Vector3.up * 0.12f, Quaternion.LookRotation(flatForward));
            // Drawing happens before activation, so the first visible frame already shows current
            // content.
            Draw();
            stage = "activating the layout";
            if (created) log.Msg("VR panel: activating the first view.");
            root.transform.localScale = Vector3.one * OpenStartScale;
            openedAt = Time.unscaledTime;
            // Update performs the scale-in from OpenStartScale and blocks pointer input until it
            // finishes.
            settling = true;
            root.SetActive(true);
            if (created) log.Msg("VR panel: first open complete.");
            return "VR panel open.";
        }
        catch (Exception exception)
        {
            Fail(stage, exception);
            return Unavailable;
        }
    }

    internal void Hide()
    {
        if (failed) return;
        try { Deactivate(); }
        catch (Exception exception) { Fail("hiding the layout", exception); }
    }

    void Deactivate()
    {
        // Clearing focus first puts the hovered surface's normal material back before the panel is
        // hidden.
        SetFocus(null);
        settling = false;
        if (root != null) root.SetActive(false);
        if (cursor != null) cursor.gameObject.SetActive(false);
        if (beam != null) beam.enabled = false;
        // Closing the panel also abandons any search that is in progress, without activating it.
        editing = null;
    }

    internal void Update()
    {
        try { UpdateVisible(); }
        catch (Exception exception) { Fail("updating the view", exception); }
    }

    void UpdateVisible()
    {
        // Does nothing while hidden or after a failure.
        if (!Visible) return;
        if (player.Head == null)
        {
            Hide();
            return;
        }
        if (settling)
        {
            // Cubic ease-out over OpenSeconds. At 0.09 s, progress is 0.5 and ease is 1 - 0.5³ =
            // 0.875, giving a scale of 0.975 + 0.025 * 0.875 ≈ 0.9969.
            float progress = Mathf.Clamp01((Time.unscaledTime - openedAt) / OpenSeconds);
            float inverse = 1f - progress;
            float ease = 1f - inverse * inverse * inverse;
            float scale = OpenStartScale + (1f - OpenStartScale) * ease;
            root!.transform.localScale = Vector3.one * scale;
            // Returns early while animating, so no redraw, pointing or selection happens during
            // the first 0.18 s.
            if (progress < 1f) return;
            settling = false;
        }

        // Redraws after a local selection (dirty) or whenever the menu reports a new revision.
        if (dirty || seenRevision != menu.Revision) Draw();
        Transform? aim = player.Aim;
        if (aim == null)
        {
            SetFocus(null);
            cursor!.gameObject.SetActive(false);
            if (beam != null) beam.enabled = false;
            return;
        }

        Vector3 origin = aim.position, direction = aim.forward;
        Vector3 localOrigin = root!.transform.InverseTransformPoint(origin);
        Vector3 localDirection = root.transform.InverseTransformDirection(direction);
        // Intersects the ray with the local plane z = -0.024, which lies in front of every tile
        // and label. Rays that do not point into the panel (z component at most 0.001) get -1, and
        // the next check rejects them.
        float distance = localDirection.z <= 0.001f ? -1f : (-0.024f - localOrigin.z) / localDirection.z;
        Vector3 point = localOrigin + localDirection * distance;
        // Accepts hits only up to 4 local units along the ray and inside the rounded shell
        // outline.
        bool pointed = distance > 0f && distance < 4f && InShell(point);
        cursor!.gameObject.SetActive(pointed);
        if (beam != null) beam.enabled = pointed;
        if (!pointed)
        {
            SetFocus(null);
            return;
        }
        // The cursor sits at z -0.027, just in front of the hit plane, so it draws over every
        // control.
        cursor.localPosition = new Vector3(point.x, point.y, -0.027f);
        if (beam != null)
        {
            // Starts the beam slightly ahead of the aim origin and ends it at the cursor's world
            // position.
            beam.SetPosition(0, origin + direction * 0.045f);
            beam.SetPosition(1, root.transform.TransformPoint(cursor.localPosition));
        }

        var pointer = new Vector2(point.x, point.y);
        foreach (Target target in targets)
        {
            if (!target.Bounds.Contains(pointer)) continue;
            SetFocus(target.Surface);
            // Hovering alone only highlights the target. When a press is reported, the horizontal
            // position within the box is passed as 0..1, which slider tracks use as the value
            // fraction.
            if (!player.Select) return;
            float part = Mathf.InverseLerp(target.Bounds.xMin, target.Bounds.xMax, point.x);
            target.Select(part);
            // Marks the panel for a redraw on the next Update, because the action may change the
            // section, page, editing state or values.
            dirty = true;
            return;
        }
        SetFocus(null);
    }

    void SetFocus(MeshRenderer? surface)
    {
        // Re-focusing the same surface must not run again, or the hover material would be recorded
        // as its normal one.
        if (focusedSurface == surface) return;
        if (focusedSurface != null && unfocusedMaterial != null) focusedSurface.sharedMaterial = unfocusedMaterial;
        focusedSurface = surface;
        // Captures the current material just before swapping to hover. Draw calls SetFocus(null)
        // before reassigning materials, so this recorded value is never stale.
        unfocusedMaterial = surface != null ? surface.sharedMaterial : null;
        if (surface != null) surface.sharedMaterial = hover;
    }

    void Build()
    {
        log.Msg("VR panel: preparing shaders and a shared quad mesh.");
        var sprites = FindShader("Sprites/Default");
        // Prefers the URP unlit shader, then the legacy unlit colour shader, then the sprite
        // shader. The sprite shader is also kept separately for the translucent rim and the icons.
        var shader = FindShader("Universal Render Pipeline/Unlit") ?? FindShader("Unlit/Color") ?? sprites;
        if (shader == null) throw new InvalidOperationException("No supported unlit shader is available for the VR panel.");
        root = new GameObject("RalvoRo · VR Panel");
        // Kept inactive until Toggle has positioned and drawn the panel. It also survives scene
        // loads, so it is built only once per session.
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        // Must exist before the first Tile call, because square tiles use this shared mesh.
        quad = CreateQuad();
        black = Material(shader, new Color(0.06f, 0.062f, 0.065f));
        border = Material(shader, new Color(0.28f, 0.29f, 0.3f));
        rail = Material(shader, new Color(0.092f, 0.095f, 0.099f));
        raised = Material(shader, new Color(0.126f, 0.13f, 0.134f));
        selected = Material(shader, new Color(0.225f, 0.231f, 0.237f));
        hover = Material(shader, new Color(0.31f, 0.316f, 0.322f));
        white = Material(shader, Color.white);
        track = Material(shader, new Color(0.39f, 0.4f, 0.41f));

        log.Msg("VR panel: building labels and controls.");
        Transform panel = root.transform;
        // GlassRim falls back to the border material, so it has to be called after border is
        // assigned above.
        Tile(panel, 0, 0, ShellWidth, ShellHeight, 0.005f, GlassRim(sprites), ShellRadius);
        Tile(panel, 0, 0, 1.104f, 0.674f, 0.003f, black!, 0.038f);
        Tile(panel, -0.405f, 0.023f, 0.278f, 0.452f, 0, rail!, 0.03f);
        Tile(panel, 0, 0.253f, 1.025f, 0.0014f, -0.005f, border!);
        Tile(panel, 0, -0.268f, 1.025f, 0.0014f, -0.005f, border!);
        Text(panel, -0.509f, 0.294f, "RalvoRo", 0.032f, Bright, TextAnchor.MiddleLeft);
        Tile(panel, 0.438f, 0.294f, 0.156f, 0.035f, -0.005f, raised!, 0.017f);
        Text(panel, 0.438f, 0.294f, $"QUEST  {Main.Version}", 0.012f, Muted, TextAnchor.MiddleCenter);

        for (int tab = 0; tab < Icons.Length; tab++)
        {
            // Tabs step down 0.054 units from 0.212. Draw and BuildIcons repeat these coordinates,
            // so all three must change together.
            float y = 0.212f - tab * 0.054f;
            navTiles[tab] = Tile(panel, -0.405f, y, 0.255f, 0.047f, -0.006f, rail!, 0.022f);
            // Assumes the menu has at least as many sections as there are icons.
            navLabels[tab] = Text(panel, -0.481f, y, menu.Sections[tab].Title, 0.02f, Muted, TextAnchor.MiddleLeft);
        }
        heading = BoundedText(panel, -0.222f, 0.211f, 0.028f, 0.72f, Bright, TextAnchor.MiddleLeft);
        caption = BoundedText(panel, -0.222f, 0.176f, 0.015f, 0.72f, Muted, TextAnchor.MiddleLeft);
        message = BoundedText(panel, -0.52f, -0.302f, 0.015f, 1.02f, Muted, TextAnchor.MiddleLeft);
        rowsRoot = Child(panel, "Control rows");
        for (int index = 0; index < RowsPerPage; index++)
        {
            Transform parent = Child(rowsRoot, "Control row");
            // Rows step down 0.06 units from 0.127. Draw recomputes the same localY for each row's
            // hit boxes.
            parent.localPosition = new Vector3(0f, 0.127f - index * 0.06f, 0f);
            MeshRenderer surface = Tile(parent, 0.15f, 0f, 0.738f, 0.053f, -0.007f, raised!, 0.015f);
            var label = BoundedText(parent, -0.206f, 0f, 0.02f, 0.31f, Bright, TextAnchor.MiddleLeft);
            var detail = BoundedText(parent, -0.206f, -0.013f, 0.014f, 0.54f, Muted, TextAnchor.MiddleLeft);
            TextMesh value = Text(parent, 0.494f, 0f, "", 0.016f, Bright, TextAnchor.MiddleRight);
            MeshRenderer switchSurface = Tile(parent, 0.459f, 0, 0.095f, 0.032f, -0.01f, selected!, 0.015f);
            MeshRenderer trackSurface = Tile(parent, 0.232f, 0, 0.14f, 0.006f, -0.009f, track!, 0.0029f);
            MeshRenderer thumbSurface = Tile(parent, 0.232f, 0, 0.014f, 0.014f, -0.011f, white!, 0.0069f);
            TextMesh minusValue = Text(parent, 0.136f, 0, "−", 0.019f, Bright, TextAnchor.MiddleCenter);
            TextMesh plusValue = Text(parent, 0.329f, 0, "+", 0.019f, Bright, TextAnchor.MiddleCenter);
            rows.Add(new RowView(parent.gameObject, surface, label, detail, value, switchSurface, trackSurface, thumbSurface, minusValue, plusValue));
        }
        pageBack = Tile(panel, 0.267f, -0.238f, 0.075f, 0.033f, -0.007f, selected!, 0.016f);
        pageForward = Tile(panel, 0.480f, -0.238f, 0.075f, 0.033f, -0.007f, selected!, 0.016f);
        Text(panel, 0.267f, -0.239f, "‹", 0.022f, Bright, TextAnchor.MiddleCenter);
        Text(panel, 0.480f, -0.239f, "›", 0.022f, Bright, TextAnchor.MiddleCenter);
        pagination = BoundedText(panel, 0.376f, -0.239f, 0.015f, 0.11f, Muted, TextAnchor.MiddleCenter);
        // The cursor is a small rounded white tile whose position is set each frame from the ray
        // hit.
        cursor = Tile(panel, 0, 0, 0.009f, 0.009f, -0.026f, white!, 0.0044f).transform;
        cursor.gameObject.SetActive(false);
        BuildBeam(panel);
        if (sprites != null) BuildIcons(panel, sprites);
    }

    void BuildKeyboard()
    {
        log.Msg("VR panel: building the search keyboard.");
        keyboardRoot = Child(root!.transform, "Search keyboard");
        keyboardRoot.gameObject.SetActive(false);
        Tile(keyboardRoot, 0.146f, -0.034f, 0.752f, 0.370f, -0.012f, rail!, 0.026f);
        Tile(keyboardRoot, 0.146f, 0.101f, 0.713f, 0.044f, -0.013f, raised!, 0.02f);
        queryView = BoundedText(keyboardRoot, -0.189f, 0.101f, 0.019f, 0.66f, Bright, TextAnchor.MiddleLeft);
        for (int row = 0; row < Keyboard.Length; row++)
            for (int index = 0; index < Keyboard[row].Length; index++)
                BuildKey(Keyboard[row][index].ToString(), -0.155f + 0.062f * (index + (10 - Keyboard[row].Length) * 0.5f), 0.045f - row * 0.043f, 0.052f);
        BuildKey("Cancel", -0.143f, -0.146f, 0.095f);
        BuildKey("Space", 0.004f, -0.146f, 0.148f);
        BuildKey("Delete", 0.143f, -0.146f, 0.099f);
        BuildKey("Clear", 0.255f, -0.146f, 0.090f);
        BuildKey("Search", 0.404f, -0.146f, 0.154f);
    }

    /// <summary>
    /// The beam is optional. If a LineRenderer cannot be added, its host object is destroyed and
    /// the panel works with the cursor alone.
    /// </summary>
    void BuildBeam(Transform panel)
    {
        GameObject host = Child(panel, "Controller pointer").gameObject;
        try
        {
            LineRenderer line = host.AddComponent<LineRenderer>();
            if (line == null) throw new InvalidOperationException("LineRenderer is unavailable.");
            line.enabled = false;
            line.sharedMaterial = white;
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.0014f;
            line.endWidth = 0.0014f;
            // DrawOrder(-0.024) is 24, which places the beam just above labels (21) and below the
            // cursor (26).
            line.sortingOrder = DrawOrder(-0.024f);
            beam = line;
        }
        catch (Exception exception)
        {
            UnityEngine.Object.Destroy(host);
            log.Warning("VR panel: using the cursor without a pointer beam: " + exception.GetBaseException().Message);
        }
    }

    void Draw()
    {
        // Restores the hovered surface's material before any material below is reassigned, and
        // clears focus until the next Update hit test.
        SetFocus(null);
        dirty = false;
        seenRevision = menu.Revision;
        targets.Clear();
        HubMenu.Section section = menu.Sections[sectionIndex];
        heading!.SetText(editing == null ? section.Title : "Search warehouse");
        caption!.SetText(editing == null ? section.Description : "Use the pointer to type a crate name or barcode.");
        message!.SetText(menu.Status);

        for (int tab = 0; tab < Icons.Length; tab++)
        {
            // Copies the loop index into a fresh variable, so each tab's closure keeps its own
            // value rather than the final one of the shared loop variable.
            int tabIndex = tab;
            navTiles[tab].sharedMaterial = tab == sectionIndex ? selected : rail;
            navLabels[tab].color = tab == sectionIndex ? Bright : Muted;
            // Choosing a tab also resets paging and leaves search mode.
            Add(-0.405f, 0.212f - tab * 0.054f, 0.255f, 0.047f, () => { sectionIndex = tabIndex; pageIndex = 0; editing = null; }, navTiles[tab]);
        }

        bool searching = editing != null;
        // The keyboard is built lazily, the first time a search row is opened.
        if (searching && keyboardRoot == null) BuildKeyboard();
        rowsRoot!.gameObject.SetActive(!searching);
        if (keyboardRoot != null) keyboardRoot.gameObject.SetActive(searching);
        if (searching)
        {
            queryView!.SetText(query.Length == 0 ? "Type to search…" : query);
            pagination!.SetText("FILTER");
            foreach ((string key, Rect bounds, MeshRenderer surface) in keyTargets)
                targets.Add(new Target(bounds, _ => UseKey(key), surface));
            return;
        }

        // Ceiling division with a minimum of one page. Thirteen rows give (13 + 5) / 6 = 3 pages,
        // and zero rows still give page 1 of 1.
        int pageCount = Math.Max(1, (section.Rows.Length + RowsPerPage - 1) / RowsPerPage);
        // Clamps the page index after the section shrinks or the section changes.
        pageIndex = Mathf.Clamp(pageIndex, 0, pageCount - 1);
        pagination!.SetText($"{pageIndex + 1} / {pageCount}");
        pageBack!.sharedMaterial = pageIndex > 0 ? selected : raised;
        pageForward!.sharedMaterial = pageIndex + 1 < pageCount ? selected : raised;
        if (pageIndex > 0) Add(0.267f, -0.238f, 0.075f, 0.033f, () => pageIndex--, pageBack);
        if (pageIndex + 1 < pageCount) Add(0.480f, -0.238f, 0.075f, 0.033f, () => pageIndex++, pageForward);

        for (int index = 0; index < rows.Count; index++)
        {
            RowView view = rows[index];
            int rowIndex = pageIndex * RowsPerPage + index;
            view.Root.SetActive(rowIndex < section.Rows.Length);
            if (rowIndex >= section.Rows.Length) continue;
            HubMenu.HubRow row = section.Rows[rowIndex];
            string? detail = row.Value?.Invoke();
            bool enabled = menu.Enabled(row);
            // A locked row gets a null surface, so hovering it is never highlighted, but its
            // target is still added.
            var directRow = enabled ? view.Surface : null;
            float localY = 0.127f - index * 0.06f;
            view.Label.SetText(row.Title);
            view.Label.Mesh.color = enabled ? Bright : Quiet;
            // The title moves up 0.009 units only when a detail line is present below it at
            // -0.013.
            view.Label.Mesh.transform.localPosition = new Vector3(-0.206f, string.IsNullOrEmpty(detail) ? 0f : 0.009f, TextDepth);
            view.Detail.SetText(detail ?? "");
            // The switch backing shows for toggles and for non-setting rows (behind "Edit" or
            // "Open"). The slider track, thumb and ± signs show only for non-toggle settings.
            view.Switch.gameObject.SetActive(row.Setting?.Toggle ?? true);
            view.Track.gameObject.SetActive(row.Setting?.Toggle == false);
            view.Thumb.gameObject.SetActive(row.Setting?.Toggle == false);
            view.Plus.gameObject.SetActive(row.Setting?.Toggle == false);
            view.Minus.gameObject.SetActive(row.Setting?.Toggle == false);
            view.Value.color = enabled ? Bright : Quiet;
            HubSettings.Setting? setting = row.Setting;
            if (setting != null)
            {
                view.Value.text = enabled ? HubMenu.Format(setting) : "Locked";
                if (setting.Toggle)
                {
                    view.Switch.sharedMaterial = setting.On && enabled ? white : selected;
                    // An on switch is drawn white, so its value text turns black to stay readable.
                    if (setting.On && enabled) view.Value.color = Color.black;
                    // Pressing anywhere on the row flips the toggle by sending 0 or 1.
                    Add(0.150f, localY, 0.738f, 0.053f, () => menu.Activate(row, setting.On ? 0f : 1f), directRow);
                }
                else
                {
                    float t = Mathf.InverseLerp(setting.Minimum, setting.Maximum, setting.Value);
                    // The track is centred at 0.232 with width 0.14, so its left edge is 0.162. A
                    // value fraction t places the thumb between 0.162 and 0.302.
                    view.Thumb.transform.localPosition = new Vector3(0.162f + 0.14f * t, 0, -0.011f);
                    view.Thumb.sharedMaterial = enabled ? white : border;
                    view.Plus.color = view.Minus.color = enabled ? Bright : Quiet;
                    // The minus box spans about 0.115 to 0.158 and the plus box about 0.308 to
                    // 0.351, so they do not overlap the track box (0.162 to 0.302).
                    Add(0.136f, localY, 0.043f, 0.048f, () => menu.Activate(row, setting.Value - setting.Step), directRow);
                    Add(0.329f, localY, 0.043f, 0.048f, () => menu.Activate(row, setting.Value + setting.Step), directRow);
                    // A direct press on the track jumps to the value at the pointer's fraction
                    // along the track.
                    targets.Add(new Target(Box(0.232f, localY, 0.14f, 0.048f), part => menu.Activate(row, Mathf.Lerp(setting.Minimum, setting.Maximum, part)), directRow));
                }
            }
            else
            {
                view.Switch.sharedMaterial = selected;
                view.Value.text = enabled ? (row.Search != null ? "Edit" : "Open  >") : "Locked";
                Add(0.150f, localY, 0.738f, 0.053f, () =>
                {
                    // Search rows open the keyboard preloaded with the row's current value. The
                    // enabled state is rechecked at press time, and any other case is passed to
                    // the menu's activation.
                    if (row.Search != null && menu.Enabled(row)) { editing = row; query = row.Value?.Invoke() ?? ""; }
                    else menu.Activate(row);
                }, directRow);
            }
        }
    }

    void UseKey(string key)
    {
        switch (key)
        {
            case "Cancel": editing = null; break;
            case "Search":
                // Only Search submits the query to the menu. Both Search and Cancel then leave
                // edit mode.
                if (editing != null) menu.Activate(editing, null, query);
                editing = null;
                break;
            // Removes the last UTF-16 unit, and does nothing on an empty query.
            case "Delete": if (query.Length > 0) query = query[..^1]; break;
            case "Clear": query = ""; break;
            default:
                // Appends letters and spaces only while the query is shorter than 48 characters,
                // and silently drops further keys.
                if (query.Length < FontResolution) query += key == "Space" ? " " : key;
                break;
        }
    }

    void BuildKey(string key, float x, float y, float width)
    {
        MeshRenderer surface = Tile(keyboardRoot!, x, y, width, 0.035f, -0.015f, selected!, 0.012f);
        Text(keyboardRoot!, x, y, key, 0.015f, Bright, TextAnchor.MiddleCenter);
        keyTargets.Add((key, Box(x, y, width, 0.035f), surface));
    }

    void Add(float x, float y, float width, float height, Action select, MeshRenderer surface)
    {
        targets.Add(new Target(Box(x, y, width, height), _ => select(), surface));
    }

    /// <summary>
    /// Converts a centre and size into a Rect whose origin is at the bottom-left corner.
    /// </summary>
    static Rect Box(float x, float y, float width, float height) => new(x - width / 2, y - height / 2, width, height);
    static bool InShell(Vector3 point)
    {
        // Tests whether a point lies inside a rounded rectangle: the distance from the inner core
        // of ±0.514 by ±0.299 must be within the corner radius of 0.046. Those figures add up to
        // half of ShellWidth (0.56) and half of ShellHeight (0.345).
        float horizontalOverflow = Mathf.Max(0, Mathf.Abs(point.x) - 0.514f), verticalOverflow = Mathf.Max(0, Mathf.Abs(point.y) - 0.299f);
        return horizontalOverflow * horizontalOverflow + verticalOverflow * verticalOverflow <= 0.046f * 0.046f;
    }

    /// <summary>
    /// Icons are optional. One failure stops further icons from loading but leaves the tabs
    /// working.
    /// </summary>
    void BuildIcons(Transform panel, Shader shader)
    {
        log.Msg("VR panel: loading optional navigation icons.");
        try
        {
            for (int tab = 0; tab < Icons.Length; tab++)
            {
                Material? material = Icon(Icons[tab], shader);
                if (material != null) Tile(panel, -0.505f, 0.212f - tab * 0.054f, 0.025f, 0.025f, -0.01f, material);
            }
        }
        catch (Exception exception)
        {
            log.Warning("VR panel: some navigation icons are unavailable: " + exception.GetBaseException().Message);
        }
    }

    Material? Icon(string name, Shader shader)
    {
        using Stream? stream = typeof(VrPanel).Assembly.GetManifestResourceStream("Dalvonex.Icons." + name);
        // Each icon must be an embedded resource of exactly 1024 bytes, one alpha byte per pixel
        // of a 32×32 image. Anything else is skipped.
        if (stream == null || stream.Length != 32 * 32) return null;
        byte[] mask = new byte[32 * 32];
        stream.ReadExactly(mask);
        byte[] pixels = new byte[mask.Length * 4];
        Array.Fill(pixels, (byte)255);
        // Every pixel becomes white, and the mask byte becomes its alpha, so the material colour
        // alone sets the tint.
        for (int index = 0; index < mask.Length; index++) pixels[index * 4 + 3] = mask[index];

        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        assets.Add(texture);
        texture.LoadRawTextureData(new Il2CppStructArray<byte>(pixels));
        // Uploads the texture without mipmaps and discards the CPU-side copy.
        texture.Apply(false, true);
        Material material = Material(shader, Color.white);
        material.mainTexture = texture;
        return material;
    }

    Shader? FindShader(string name)
    {
        try
        {
            Shader shader = Shader.Find(name);
            // A shader that is found but unsupported on this device counts as missing.
            return shader != null && shader.isSupported ? shader : null;
        }
        catch (Exception exception)
        {
            log.Warning("VR panel: shader " + name + " is unavailable: " + exception.GetBaseException().Message);
            return null;
        }
    }

    /// <summary>
    /// Produces a translucent rim on the sprite shader, or falls back to the opaque border colour
    /// when that shader is absent or the material cannot be made.
    /// </summary>
    Material GlassRim(Shader? shader)
    {
        if (shader == null) return border!;
        try { return Material(shader, new Color(0.7f, 0.72f, 0.74f, 0.32f)); }
        catch (Exception exception) { log.Warning("VR panel: using the opaque rim: " + exception.GetBaseException().Message); return border!; }
    }

    Material Material(Shader shader, Color color)
    {
        var material = new Material(shader);
        assets.Add(material);
        // URP shaders take their tint from _BaseColor and legacy shaders from _Color. With neither
        // property, the material keeps its default colour.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        else if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        return material;
    }

    /// <summary>
    /// A unit square centred on the origin. Tile stretches it to the requested size through its
    /// local scale.
    /// </summary>
    Mesh CreateQuad()
    {
        return CreateMesh(
            [new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f)],
            [0, 1, 2, 0, 2, 3]);
    }

    Mesh RoundedMesh(float width, float height, float radius)
    {
        (float Width, float Height, float Radius) key = (width, height, radius);
        if (roundedMeshes.TryGetValue(key, out Mesh? existing)) return existing;

        // One centre vertex plus 7 arc points for each of the 4 corners, which gives 29 vertices
        // and a 28-triangle fan.
        Vector3[] vertices = new Vector3[1 + 4 * 7];
        int[] triangles = new int[(vertices.Length - 1) * 3];
        // The radius is expressed in unit-mesh space separately for each axis, so the corners stay
        // circular after Tile scales the mesh by width and height.
        float relativeRadius = radius / width, relativeRadiusY = radius / height;
        for (int corner = 0; corner < 4; corner++)
        {
            // Corners go in order top-right, bottom-right, bottom-left, top-left. Each sweeps a
            // quarter turn clockwise, from angle π/2·(1 - corner) down to -π/2·corner.
            float centerX = (0.5f - relativeRadius) * (corner < 2 ? 1 : -1);
            float centerY = (0.5f - relativeRadiusY) * (corner == 0 || corner == 3 ? 1 : -1);
            for (int index = 0; index <= 6; index++)
            {
                float angle = Mathf.PI / 2f * (1 - corner - index / 6f);
                int vertex = corner * 7 + index;
                vertices[vertex + 1] = new Vector3(centerX + relativeRadius * MathF.Cos(angle), centerY + relativeRadiusY * MathF.Sin(angle), 0f);
                triangles[vertex * 3 + 1] = vertex + 1;
                // The first index of each triangle stays at its default of 0, the centre. The
                // modulo wraps the last arc point back to vertex 1, which closes the fan.
                triangles[vertex * 3 + 2] = (vertex + 1) % 28 + 1;
            }
        }
        Mesh mesh = CreateMesh(vertices, triangles);
        roundedMeshes.Add(key, mesh);
        return mesh;
    }

    Mesh CreateMesh(Vector3[] vertices, int[] triangles)
    {
        var uvs = new Vector2[vertices.Length];
        // Maps the unit mesh's -0.5..0.5 extent to 0..1 texture coordinates, so an icon texture
        // covers a square tile exactly.
        for (int index = 0; index < vertices.Length; index++) uvs[index] = new Vector2(vertices[index].x + 0.5f, vertices[index].y + 0.5f);
        var mesh = new Mesh();
        assets.Add(mesh);
        // Unity properties under IL2CPP take Il2CppStructArray wrappers rather than managed
        // arrays, so each array is converted.
        mesh.vertices = new Il2CppStructArray<Vector3>(vertices);
        mesh.uv = new Il2CppStructArray<Vector2>(uvs);
        mesh.triangles = new Il2CppStructArray<int>(triangles);
        return mesh;
    }

    static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        // Passing false keeps the local coordinates, so the later localPosition and localScale
        // values are relative to the parent.
        child.SetParent(parent, false);
        return child;
    }

    MeshRenderer Tile(Transform parent, float x, float y, float width, float height, float depth, Material material, float radius = 0f)
    {
        Transform child = Child(parent, "Tile");
        child.localPosition = new Vector3(x, y, depth);
        child.localScale = new Vector3(width, height, 1f);
        MeshFilter meshFilter = child.gameObject.AddComponent<MeshFilter>();
        MeshRenderer renderer = child.gameObject.AddComponent<MeshRenderer>();
        if (meshFilter == null || renderer == null) throw new InvalidOperationException("Cannot add the VR panel mesh components.");
        // Scale carries the width and height, and the mesh provides the shape, either rounded and
        // cached or the shared quad.
        meshFilter.sharedMesh = radius > 0 ? RoundedMesh(width, height, radius) : quad;
        renderer.sharedMaterial = material;
        renderer.sortingOrder = DrawOrder(depth);
        return renderer;
    }

    /// <summary>
    /// Nearer (more negative) depths draw later. For example, -0.005 gives order 5 and the text
    /// depth of -0.021 gives 21.
    /// </summary>
    static int DrawOrder(float depth) => Mathf.RoundToInt(-1000f * depth);

    static PanelLabel BoundedText(Transform parent, float x, float y, float size, float width, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
    {
        return new PanelLabel(Text(parent, x, y, "", size, color, anchor), size, width);
    }

    static TextMesh Text(Transform parent, float x, float y, string text, float size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
    {
        Transform child = Child(parent, "Label");
        child.localPosition = new Vector3(x, y, TextDepth);
        TextMesh label = child.gameObject.AddComponent<TextMesh>();
        if (label == null) throw new InvalidOperationException("TextMesh is unavailable for VR panel labels.");
        label.fontSize = FontResolution;
        label.characterSize = size / TextMeshUnitsPerPixel / FontResolution;
        label.anchor = anchor;
        label.alignment = TextAlignment.Left;
        label.richText = false;
        label.color = color;
        label.text = text;
        // The MeshRenderer that accompanies a TextMesh is given the text sorting order so labels
        // draw over tiles.
        MeshRenderer renderer = child.gameObject.GetComponent<MeshRenderer>();
        if (renderer != null) renderer.sortingOrder = DrawOrder(TextDepth);
        return label;
    }

    static string FitLine(string value, float pixelBudget, Font font)
    {
        // Returns the value whole if it fits. Otherwise it returns the longest prefix that leaves
        // room for an ellipsis, followed by the ellipsis. For example, with a budget of 100 and
        // 30-pixel glyphs, "abcd" becomes "ab…" (90 pixels).
        if (value.Length == 0) return value;
        const char Ellipsis = '…';
        // Dynamic fonts have to rasterise the glyphs at size 48 first, or GetCharacterInfo may
        // report them as missing.
        if (font != null && font.dynamic) font.RequestCharactersInTexture(value + Ellipsis, FontResolution);
        int ellipsisAdvance = GlyphAdvance(Ellipsis, font), width = 0, length = 0, fittedLength = 0;
        foreach (Rune rune in value.EnumerateRunes())
        {
            // Characters outside the BMP cannot be looked up as a single char, so they are counted
            // as 48 pixels wide.
            width += rune.IsBmp ? GlyphAdvance((char)rune.Value, font) : FontResolution;
            // fittedLength counts UTF-16 units of the longest prefix that still leaves room for the
            // ellipsis. If even the ellipsis alone does not fit, the label is emptied.
            if (width > pixelBudget) return ellipsisAdvance <= pixelBudget ? value[..fittedLength] + Ellipsis : "";
            length += rune.Utf16SequenceLength;
            if (width + ellipsisAdvance <= pixelBudget) fittedLength = length;
        }
        return value;
    }

    static int GlyphAdvance(char character, Font font)
    {
        // A missing font or glyph is counted as 48 pixels, and negative advances are treated as 0.
        if (font == null || !font.GetCharacterInfo(character, out CharacterInfo glyph, FontResolution)) return FontResolution;
        return Math.Max(0, glyph.advance);
    }

    void Fail(string stage, Exception exception)
    {
        // Set before cleanup, so that Toggle, Hide and Visible treat the panel as unavailable even
        // if Dispose throws.
        failed = true;
        log.Error($"VR panel failed while {stage}; Bone Menu remains available. {exception}");
        try { Dispose(); }
        catch (Exception cleanup) { log.Warning("VR panel cleanup failed: " + cleanup.GetBaseException().Message); }
    }

    public void Dispose()
    {
        GameObject? owned = root;
        // Clearing the field first makes Visible false straight away. Deactivating matters because
        // Destroy only takes effect later in the frame.
        root = null;
        if (owned != null)
        {
            owned.SetActive(false);
            UnityEngine.Object.Destroy(owned);
        }
        foreach (UnityEngine.Object asset in assets)
            if (asset != null) UnityEngine.Object.Destroy(asset);
        assets.Clear();
        // The cached meshes were among the destroyed assets, so the cache must not hand them out
        // again.
        roundedMeshes.Clear();
    }

    /// <summary>
    /// A hit rectangle in panel-local space, the action to run with the 0..1 horizontal press
    /// position, and the surface to highlight, which may be null.
    /// </summary>
    sealed record Target(Rect Bounds, Action<float> Select, MeshRenderer Surface);
    /// <summary>
    /// The reusable objects of one on-screen row. Draw fills and shows or hides them for the
    /// current page.
    /// </summary>
    sealed record RowView(
        GameObject Root,
        MeshRenderer Surface,
        PanelLabel Label,
        PanelLabel Detail,
        TextMesh Value,
        MeshRenderer Switch,
        MeshRenderer Track,
        MeshRenderer Thumb,
        TextMesh Minus,
        TextMesh Plus);
}
