/*
 * Draws an interactive top-down store plan with Unity IMGUI: fixtures are shown as rotated markers
 * banded by assigned category colors, alongside a category legend and a detail column for the
 * selected fixture's slots. Draw runs on every GUI event. It resolves the selection, builds each
 * shelf's assigned categories, lays out the plan and the details either side by side or stacked,
 * and hands off to DrawPlan, DrawLegend and DrawContents. Zoom, pan, selection and drag state live
 * in instance fields between calls, and Reset clears them. DrawPlan reacts to input on any event
 * but paints only on Repaint, collecting labels and placing them last through DrawLabels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StoreOrganizer
{
    internal sealed class StoreMapPanel
    {
        /// <summary>
        /// Id of the highlighted shelf. It is 0 after Reset, and Draw replaces any id not present
        /// in the map with the first shelf's id.
        /// </summary>
        private uint selected;
        private float zoom = 1;
        /// <summary>
        /// Screen-pixel offset of the plan from the center of the plan area, added after world
        /// coordinates are scaled in Place.
        /// </summary>
        private Vector2 pan;
        /// <summary>
        /// Pointer position at the left press, relative to the plan area, used to measure how far a
        /// drag has travelled.
        /// </summary>
        private Vector2 press;
        /// <summary>
        /// dragging spans a left press inside the plan until release. moved turns true once the
        /// pointer is more than 4 px from press, after which motion pans the plan and the release
        /// no longer selects.
        /// </summary>
        private bool dragging, moved;
        /// <summary>
        /// Both styles copy GUI.skin.label and are built lazily on first use inside a GUI pass;
        /// detailText's text color is overwritten before each colored label.
        /// </summary>
        private GUIStyle mapText, detailText;
        private static readonly Color Floor = new Color32(22, 33, 44, 255);
        private static readonly Color Line = new Color32(48, 64, 80, 255);
        private static readonly Color Picked = new Color32(116, 197, 255, 255);
        private static readonly Color FixtureFill = new Color32(54, 74, 92, 255);
        /// <summary>
        /// Cycled by category id modulo 6 whenever the game supplies no usable group color.
        /// </summary>
        private static readonly Color[] CategoryFallback = { new Color32(119, 225, 175, 255), new Color32(150, 200, 255, 255), new Color32(228, 181, 255, 255), new Color32(255, 200, 137, 255), new Color32(255, 160, 188, 255), new Color32(149, 224, 227, 255) };
        /// <summary>
        /// Upper zoom clamp; the lower clamp of .75 lives in ZoomAt. Each button press multiplies
        /// zoom by ZoomStep, and the scroll wheel raises ZoomStep to the power of the wheel delta.
        /// </summary>
        private const float MaximumZoom = 24f, ZoomStep = 1.25f;

        internal void Reset() { selected = 0; pan = Vector2.zero; zoom = 1; dragging = moved = false; }

        internal void Draw(MapSnapshot map, Snapshot inventory, IReadOnlyDictionary<uint, FixtureNote> notes,
            IReadOnlyList<Sector> sectors, Func<int, string> categoryName, Action<Fixture, float> drawEdit, Action<Fixture, int, float> drawEmpty,
            float width, float windowHeight)
        {
            // A selection that is stale or missing falls back to the first shelf. With no shelves,
            // shelf stays null and the detail column shows a message.
            var shelf = map.Shelves.Find(item => item.Id == selected);
            if (shelf == null && map.Shelves.Count > 0) selected = (shelf = map.Shelves[0]).Id;
            // Each shelf's colors combine its note's own categories with those of the sector whose
            // Name equals the note's Sector; null is passed for a missing note or sector. Shelf
            // ids must be unique, because ToDictionary throws on duplicate keys.
            var assigned = map.Shelves.ToDictionary(item => item.Id, item =>
            {
                notes.TryGetValue(item.Id, out var note);
                var sector = sectors.FirstOrDefault(value => value.Name == note?.Sector);
                return StoreMapOrder.AssignedCategories(note?.Categories, sector?.Categories);
            });
            // Wide windows put the plan and details side by side. For example, width 800 gives a
            // plan of floor(472.0) = 472 and details of 800 − 472 − 13 = 315.
            var side = width >= 645f; var planWidth = side ? Mathf.Floor(width * .59f) : width; var contentWidth = side ? width - planWidth - 13f : width;
            // The outer horizontal group is opened only in side mode and closed under the same
            // condition at the end, so the Begin/End calls stay paired.
            if (side) GUILayout.BeginHorizontal(GUILayout.Width(width)); GUILayout.BeginVertical(GUILayout.Width(planWidth));
            GUILayout.BeginHorizontal(); GUILayout.Label(InterfaceLanguage.T("Planta da loja", "Store floor plan")); GUILayout.FlexibleSpace();
            if (GUILayout.Button("−", GUILayout.Width(25))) ZoomAt(1 / ZoomStep, Vector2.zero);
            GUILayout.Label(string.Format("{0:0.#}×", zoom), GUILayout.Width(43));
            if (GUILayout.Button("+", GUILayout.Width(25))) ZoomAt(ZoomStep, Vector2.zero);
            if (GUILayout.Button(InterfaceLanguage.T("Enquadrar", "Fit to view"), GUILayout.Width(78))) { zoom = 1; pan = Vector2.zero; }
            GUILayout.EndHorizontal();
            // Plan height follows the window minus the surrounding controls, clamped to 220–540.
            // For example, a 700 px window gives 355.
            var area = GUILayoutUtility.GetRect(1, Mathf.Clamp(windowHeight - 345f, 220f, 540f), GUILayout.ExpandWidth(true));
            DrawPlan(area, map, inventory, notes, assigned);
            GUILayout.Label(InterfaceLanguage.T("Arraste para navegar · Role para aproximar · Clique em uma estante", "Drag to pan · Scroll to zoom · Click a fixture"));
            if (map.Expansions.Count > 0) GUILayout.Label(InterfaceLanguage.T(string.Format("{0} ampliações compradas representadas na planta", map.Expansions.Count), string.Format("{0} purchased expansions shown on the map", map.Expansions.Count)));
            DrawLegend(inventory, assigned.Values, categoryName, planWidth);
            GUILayout.EndVertical();
            if (side) GUILayout.Space(9);
            GUILayout.BeginVertical(GUILayout.Width(contentWidth));
            if (shelf == null) GUILayout.Label(InterfaceLanguage.T("Nenhuma estante identificada na área de vendas.", "No fixtures found on the sales floor."));
            else DrawContents(shelf, inventory, notes, categoryName, drawEdit, drawEmpty, contentWidth);
            GUILayout.EndVertical();
            if (side) GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Anchors are offsets from the plan area's center, so Vector2.zero zooms about the middle
        /// of the view.
        /// </summary>
        private void ZoomAt(float multiplier, Vector2 anchor)
        {
            var previous = zoom; zoom = Mathf.Clamp(previous * multiplier, .75f, MaximumZoom);
            // Keeps the content under the anchor fixed on screen. At zoom 1, pan 0, anchor (100,0)
            // and ×2, pan becomes 100 − 100·2 = −100, so the point that sat at +100 still does.
            // The clamped ratio is used, so at a zoom limit pan does not change.
            pan = anchor - (anchor - pan) * (zoom / previous);
        }

        private void DrawLegend(Snapshot inventory, IEnumerable<int[]> assigned, Func<int, string> categoryName, float width)
        {
            // Legend entries are the assigned categories plus the categories of stocked products.
            // Stock is a flat array of (product, quantity) pairs; pairs with zero quantity are
            // skipped, and unknown products map to −1 and are dropped. Entries are sorted by
            // display name.
            var categories = assigned.SelectMany(ids => ids).Concat(inventory.Fixtures.SelectMany(fixture =>
                Enumerable.Range(0, fixture.Stock.Length / 2).Where(index => fixture.Stock[index * 2 + 1] > 0)
                    .Select(index => inventory.Products.TryGetValue(fixture.Stock[index * 2], out var product) ? product.Category : -1)))
                .Where(id => id >= 0).Distinct().OrderBy(categoryName).ToArray();
            GUILayout.Label(InterfaceLanguage.T("Legenda das categorias", "Category legend"));
            if (categories.Length == 0) { GUILayout.Label(InterfaceLanguage.T("Nenhuma categoria no mapa", "No categories on the map")); return; }
            // One column per 155 px, between 1 and 3. Width 472 gives 3 columns of (472 − 24) / 3
            // ≈ 149 px each.
            var columns = Mathf.Clamp((int)(width / 155f), 1, 3); var cellWidth = (width - 8 * columns) / columns;
            for (var index = 0; index < categories.Length; index += columns)
            {
                GUILayout.BeginHorizontal();
                for (var offset = index; offset < Math.Min(index + columns, categories.Length); offset++)
                {
                    var color = CategoryColor(categories[offset]);
                    GUILayout.BeginHorizontal(GUILayout.Width(cellWidth));
                    var swatch = GUILayoutUtility.GetRect(12, 12, GUILayout.Width(12));
                    // The swatch rect is reserved on every event so layout stays stable, but it is
                    // painted only on Repaint.
                    if (Event.current.type == EventType.Repaint) Fill(swatch, color);
                    GUILayout.Space(3); ColorText().normal.textColor = color;
                    GUILayout.Label(categoryName(categories[offset]), detailText, GUILayout.Width(cellWidth - 19));
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndHorizontal();
            }
        }

        private void DrawPlan(Rect area, MapSnapshot map, Snapshot inventory,
            IReadOnlyDictionary<uint, FixtureNote> notes, IReadOnlyDictionary<uint, int[]> assigned)
        {
            // Scale fits the world extents into the area minus a 34 px margin, is floored at .1 px
            // per unit, then is multiplied by zoom. pointer is relative to the area's top-left
            // corner.
            var world = Extents(map); var scale = Mathf.Max(.1f, Mathf.Min((area.width - 34) / world.width, (area.height - 34) / world.height)) * zoom; var pointer = Event.current.mousePosition - area.position;
            // Maps world to area-local pixels. The world center lands on the area center plus pan,
            // and y is flipped because world y grows upward while GUI y grows downward.
            Vector2 Place(Vector2 item) { return area.size * .5f + pan + new Vector2(item.x - world.center.x, world.center.y - item.y) * scale; }
            var center = area.size * .5f; var current = Event.current;
            // Anchoring at the pointer keeps the spot under the cursor still. A positive wheel
            // delta, i.e. scrolling down, gives an exponent below zero and zooms out.
            if (area.Contains(current.mousePosition) && current.type == EventType.ScrollWheel) { ZoomAt(Mathf.Pow(ZoomStep, -current.delta.y), pointer - center); current.Use(); }
            if (current.type == EventType.MouseDown && current.button == 0 && area.Contains(current.mousePosition)) { press = pointer; dragging = true; moved = false; current.Use(); }
            // Up to 4 px of jitter (squared distance 16) is tolerated before a press counts as a
            // drag. Drag events are consumed even below the threshold.
            if (dragging && current.type == EventType.MouseDrag && current.button == 0) { if ((pointer - press).sqrMagnitude > 16) moved = true; if (moved) pan += current.delta; current.Use(); }
            // Any left release ends the drag. A release that did not move and lies inside the area
            // is treated as a click.
            if (dragging && current.rawType == EventType.MouseUp && current.button == 0)
            {
                dragging = false;
                if (!moved && area.Contains(current.mousePosition))
                    for (var index = map.Shelves.Count - 1; index >= 0; index--)
                    {
                        // Shelves are tested from last to first, so the marker drawn on top wins.
                        // The pointer is rotated by −Yaw around the marker's center into the
                        // marker's unrotated frame, mirroring RotateAroundPivot when drawing.
                        var shelf = map.Shelves[index]; var marker = ShelfRect(shelf, Place(shelf.Center), scale); var local = Rotate(pointer - marker.center, -shelf.Yaw) + marker.center;
                        // Keyboard focus is cleared only when the click switches to a different
                        // fixture.
                        if (marker.Contains(local)) { if (selected != shelf.Id) GUI.FocusControl(null); selected = shelf.Id; break; }
                    }
                current.Use();
            }
            // Everything below only paints. Input has already been handled on this event.
            if (current.type != EventType.Repaint) return;
            if (mapText == null) mapText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12, clipping = TextClipping.Clip };
            // The group makes drawing coordinates area-local, matching Place and pointer, and
            // clips to the area. EndGroup sits in finally so the GUI stack stays balanced on
            // exceptions.
            GUI.BeginGroup(area);
            try
            {
                // The grid origin is the projected world origin, so grid lines fall on whole world
                // units.
                Fill(new Rect(Vector2.zero, area.size), Floor); DrawGrid(area.size, Place(Vector2.zero), scale);
                if (map.BuildLimits.HasValue) Outline(ProjectRect(map.BuildLimits.Value, Place), Line);
                foreach (var expansion in map.Expansions)
                {
                    var rect = ProjectRect(expansion.Area, Place);
                    Fill(rect, new Color32(41, 65, 61, 220));
                    Outline(rect, new Color32(83, 126, 112, 255));
                }
                foreach (var point in map.Entrances) Fill(new Rect(Place(point) - Vector2.one * 4, Vector2.one * 8), Picked);
                // Shelves with no matching inventory fixture are not drawn, but they still count
                // toward the extents and the hit test.
                var catalog = inventory.Fixtures.ToDictionary(fixture => fixture.Id);
                var labels = new List<(string Text, Rect Anchor, int Priority)>();
                var sectorPoints = new Dictionary<string, List<Vector2>>(StringComparer.Ordinal);
                foreach (var shelf in map.Shelves)
                    if (notes.TryGetValue(shelf.Id, out var sectorNote) && !string.IsNullOrEmpty(sectorNote.Sector))
                    {
                        if (!sectorPoints.TryGetValue(sectorNote.Sector, out var points)) sectorPoints.Add(sectorNote.Sector, points = new List<Vector2>());
                        points.Add(Place(shelf.Center));
                    }
                // Each aisle label is centered on the average x of its shelves, 14 px above the
                // highest shelf center. Lower priority numbers are placed first: 0 is the selected
                // shelf, 1 named shelves, 2 aisles and entrances, 3 numbered shelves, 4 expansion
                // areas.
                foreach (var sectorPoint in sectorPoints) labels.Add((InterfaceLanguage.T("Corredor ", "Aisle ") + sectorPoint.Key, new Rect(new Vector2(sectorPoint.Value.Average(point => point.x), sectorPoint.Value.Min(point => point.y) - 14) - Vector2.one, Vector2.one * 2), 2));
                foreach (var shelf in map.Shelves)
                    if (catalog.TryGetValue(shelf.Id, out var fixture))
                    {
                        // RotateAroundPivot changes GUI.matrix, so the matrix is saved here and
                        // restored in finally before the next shelf.
                        notes.TryGetValue(shelf.Id, out var note); var marker = ShelfRect(shelf, Place(shelf.Center), scale); var matrix = GUI.matrix;
                        try
                        {
                            GUIUtility.RotateAroundPivot(shelf.Yaw, marker.center);
                            Fill(marker, FixtureFill);
                            // The marker is split into equal horizontal bands, one per assigned
                            // category from top to bottom in array order. With no categories the
                            // plain fixture fill remains. The lookup cannot miss, since assigned
                            // was built from the same shelf list.
                            var layers = assigned[shelf.Id]; for (var layer = 0; layer < layers.Length; layer++) { var layerHeight = marker.height / layers.Length; Fill(new Rect(marker.x, marker.y + layerHeight * layer, marker.width, layerHeight), CategoryColor(layers[layer])); }
                            Outline(marker, shelf.Id == selected ? Picked : Line);
                            Fill(new Rect(marker.x + 2, marker.y + 2, Mathf.Max(1, marker.width - 4), 2), shelf.Id == selected ? Picked : Line);
                        }
                        finally { GUI.matrix = matrix; }
                        var named = !string.IsNullOrWhiteSpace(note?.Name);
                        // An unnamed shelf is labeled "#NN" only if it is selected or its marker
                        // is at least 19 px on one side, which keeps the plan readable when zoomed
                        // out.
                        if (named || marker.width >= 19 || marker.height >= 19 || shelf.Id == selected) labels.Add((named ? note.Name : "#" + fixture.Number.ToString("00"), marker, shelf.Id == selected ? 0 : named ? 1 : 3));
                    }
                foreach (var point in map.Entrances) labels.Add((InterfaceLanguage.T("Entrada", "Entrance"), new Rect(Place(point) - Vector2.one * 4, Vector2.one * 8), 2));
                foreach (var expansion in map.Expansions)
                {
                    var rect = ProjectRect(expansion.Area, Place);
                    // Expansion areas get a 1-based "Area" label only when their projection is at
                    // least 55×30 px.
                    if (rect.width >= 55 && rect.height >= 30) labels.Add((InterfaceLanguage.T($"Área {expansion.Index + 1}", $"Area {expansion.Index + 1}"), new Rect(rect.center - Vector2.one, Vector2.one * 2), 4));
                }
                DrawLabels(labels, new Rect(Vector2.zero, area.size));
            }
            finally { GUI.EndGroup(); }
        }

        /// <summary>
        /// Greedy placement. OrderBy is stable, so equal priorities keep insertion order.
        /// </summary>
        private void DrawLabels(IEnumerable<(string Text, Rect Anchor, int Priority)> labels, Rect viewport)
        {
            var occupied = new List<Rect>();
            foreach (var label in labels.OrderBy(item => item.Priority))
            {
                var width = Mathf.Min(viewport.width - 4, mapText.CalcSize(new GUIContent(label.Text)).x + 10); var size = new Vector2(width, 18);
                var center = label.Anchor.center;
                // Candidate spots, tried in order: centered on the anchor, above, below, right,
                // left.
                var positions = new[] {
                    center - size * .5f,
                    new Vector2(center.x - width / 2f, label.Anchor.yMin - 21f),
                    new Vector2(center.x - width / 2f, label.Anchor.yMax + 3f),
                    new Vector2(label.Anchor.xMax + 3f, center.y - 9f),
                    new Vector2(label.Anchor.xMin - width - 3f, center.y - 9f) };
                foreach (var position in positions)
                {
                    var marker = new Rect(position, size);
                    // The first candidate that fits entirely inside the viewport and touches no
                    // earlier label wins. If none qualifies, the label is dropped.
                    if (marker.xMin < viewport.xMin || marker.yMin < viewport.yMin || marker.xMax > viewport.xMax || marker.yMax > viewport.yMax || occupied.Any(r => r.Overlaps(marker))) continue;
                    Fill(marker, new Color32(19, 28, 40, 234)); GUI.Label(marker, label.Text, mapText);
                    // Placed labels are padded by 2 px on each side so later labels keep a gap.
                    occupied.Add(new Rect(marker.x - 2, marker.y - 2, marker.width + 4, marker.height + 4));
                    break;
                }
            }
        }

        private GUIStyle ColorText() { if (detailText == null) detailText = new GUIStyle(GUI.skin.label) { wordWrap = true }; return detailText; }

        private void DrawContents(MapShelf shelf, Snapshot inventory, IReadOnlyDictionary<uint, FixtureNote> notes, Func<int, string> categoryName, Action<Fixture, float> drawEdit, Action<Fixture, int, float> drawEmpty, float width)
        {
            // A shelf on the map without an inventory fixture shows an empty detail column.
            var fixture = inventory.Fixtures.Find(item => item.Id == shelf.Id);
            if (fixture == null) return;
            notes.TryGetValue(fixture.Id, out var note);
            GUILayout.Label(ShelfName(fixture, note));
            GUILayout.Label(string.IsNullOrEmpty(note?.Sector) ? InterfaceLanguage.T("Sem corredor", "No aisle") : InterfaceLanguage.T("Corredor ", "Aisle ") + note.Sector);
            drawEdit?.Invoke(fixture, width);
            GUILayout.Label(shelf.HasPhysicalLevels
                ? InterfaceLanguage.T("Vista de frente · de cima para baixo", "Front view · top to bottom")
                : InterfaceLanguage.T("Posições na ordem do jogo", "Slots in game order"));
            // Shelves with physical levels are grouped into rows by StoreMapOrder.Levels;
            // otherwise each position becomes its own single-slot row.
            var renderedLevels = shelf.HasPhysicalLevels
                ? StoreMapOrder.Levels(shelf.Positions)
                : shelf.Positions.Select(position => new[] { position }).ToArray();
            foreach (var level in renderedLevels)
            {
                // Two slots per row once the column is at least 255 px wide and the level has more
                // than one slot.
                var columns = width >= 255f && level.Length > 1 ? 2 : 1;
                for (var offset = 0; offset < level.Length; offset += columns)
                {
                    var count = Math.Min(columns, level.Length - offset);
                    // Padding is 18 px plus a 7 px gap between cells. Width 315 with two cells
                    // gives (315 − 18 − 7) / 2 = 145.
                    var cellWidth = (width - 18 - (count - 1) * 7) / count;
                    GUILayout.BeginHorizontal(GUI.skin.box, GUILayout.Width(width));
                    for (var position = offset; position < offset + count; position++)
                {
                    // slot.Index addresses a (product, quantity) pair in Stock, so the product is
                    // at 2·Index and the quantity right after it.
                    var slot = level[position]; var index = slot.Index * 2; var product = fixture.Stock[index]; var quantity = fixture.Stock[index + 1];
                    GUILayout.BeginVertical(GUILayout.Width(cellWidth));
                    // A known, stocked product gets a label in its category color. A stocked but
                    // unknown id shows its raw number, and any other slot reads as empty.
                    if (product >= 0 && quantity > 0 && inventory.Products.TryGetValue(product, out var item))
                    {
                        ColorText().normal.textColor = CategoryColor(item.Category);
                        GUILayout.Label($"{slot.Index + 1:00} · {item.Name}", detailText, GUILayout.Width(cellWidth));
                        GUILayout.Label(InterfaceLanguage.T($"{categoryName(item.Category)} · {quantity} un.", $"{categoryName(item.Category)} · {quantity } units"), GUILayout.Width(cellWidth));
                    }
                    else GUILayout.Label(product >= 0 && quantity > 0 ? InterfaceLanguage.T($"{slot.Index + 1:00} · Produto #{product} · {quantity} un.", $"{slot.Index + 1:00} · Product #{product} · {quantity } units") : InterfaceLanguage.T($"{slot.Index + 1:00} · Vazio", $"{slot.Index + 1:00} · Empty"), GUILayout.Width(cellWidth));
                    // The empty-slot callback runs only when the quantity is exactly 0.
                    if (quantity == 0) drawEmpty?.Invoke(fixture, slot.Index, cellWidth);
                    GUILayout.EndVertical();
                }
                    GUILayout.EndHorizontal();
                }
            }
        }
        private static string ShelfName(Fixture fixture, FixtureNote note) { return !string.IsNullOrWhiteSpace(note?.Name) ? note.Name : InterfaceLanguage.T($"Expositor {fixture.Number:00}", $"Fixture {fixture.Number:00}"); }

        /// <summary>
        /// Negative ids get a neutral grey. Otherwise the game's group color is used when
        /// available, with the fallback palette as backup.
        /// </summary>
        internal static Color CategoryColor(int id)
        {
            var listing = ProductListing.Instance; if (id < 0) return new Color32(190, 199, 210, 255);
            var colors = listing ? listing.groupsColors : null;
            // A game color is used only if the listing instance exists, the id is in range, the
            // alpha is non-zero and the brightest component exceeds .1.
            if (colors != null && id < colors.Length && colors[id].a > 0 && colors[id].maxColorComponent > .1f)
            {
                // Opacity is forced to full, and the color is lightened toward white: by 53% for
                // dark colors (grayscale < .5) and by 17% otherwise, to stay readable on the dark
                // floor.
                var color = colors[id]; color.a = 1; return Color.Lerp(color, Color.white, color.grayscale < .5f ? .53f : .17f);
            }
            return CategoryFallback[id % CategoryFallback.Length];
        }
        private static Rect Extents(MapSnapshot map)
        {
            var found = map.BuildLimits.HasValue;
            // The placeholder square is used only if nothing else is found. found starts false
            // without build limits, so the first Include replaces it. An empty map yields (−2.6,
            // −2.6, 5.2, 5.2).
            var bounds = map.BuildLimits ?? new Rect(-2, -2, 4, 4);
            void Include(Rect rect)
            {
                if (!found) { bounds = rect; found = true; return; }
                bounds = Rect.MinMaxRect(Mathf.Min(bounds.xMin, rect.xMin), Mathf.Min(bounds.yMin, rect.yMin), Mathf.Max(bounds.xMax, rect.xMax), Mathf.Max(bounds.yMax, rect.yMax));
            }
            // Each shelf contributes a square whose side is its diagonal, so it fits at any yaw. A
            // 3×4 shelf gives radius 2.5 and a 5×5 square.
            foreach (var shelf in map.Shelves) { var radius = shelf.Size.magnitude / 2; Include(new Rect(shelf.Center - Vector2.one * radius, Vector2.one * (radius * 2))); }
            foreach (var point in map.Entrances) Include(new Rect(point - Vector2.one, Vector2.one * 2));
            foreach (var expansion in map.Expansions) Include(expansion.Area);
            // A .6-unit margin on every side keeps edge items off the border.
            return Rect.MinMaxRect(bounds.xMin - .6f, bounds.yMin - .6f, bounds.xMax + .6f, bounds.yMax + .6f);
        }
        /// <summary>
        /// Markers are at least 14×8 px so tiny shelves stay visible and clickable. The returned
        /// rect is unrotated.
        /// </summary>
        private static Rect ShelfRect(MapShelf shelf, Vector2 center, float scale)
        {
            var size = new Vector2(Mathf.Max(14, shelf.Size.x * scale), Mathf.Max(8, shelf.Size.y * scale));
            return new Rect(center - size * .5f, size);
        }
        /// <summary>
        /// Place flips y, so the world corner (xMin, yMax) becomes the screen top-left and (xMax,
        /// yMin) the bottom-right.
        /// </summary>
        private static Rect ProjectRect(Rect rect, Func<Vector2, Vector2> project)
        {
            var first = project(new Vector2(rect.xMin, rect.yMax));
            var second = project(new Vector2(rect.xMax, rect.yMin));
            return Rect.MinMaxRect(first.x, first.y, second.x, second.y);
        }
        /// <summary>
        /// A standard 2D rotation. The hit test calls it with the negated yaw to undo the rotation
        /// applied when drawing.
        /// </summary>
        private static Vector2 Rotate(Vector2 point, float degrees) { float radians = degrees * Mathf.Deg2Rad, sin = Mathf.Sin(radians), cos = Mathf.Cos(radians); return new Vector2(point.x * cos - point.y * sin, point.x * sin + point.y * cos); }
        private static void DrawGrid(Vector2 size, Vector2 origin, float scale)
        {
            // The grid step is a whole number of world units spanning at least 18 px. At 5 px per
            // unit, ceil(3.6) = 4 units gives a 20 px step.
            var step = scale * Mathf.Max(1, Mathf.Ceil(18 / scale));
            // Repeat finds the first line at or past the left edge that is still aligned with the
            // world origin.
            for (var x = Mathf.Repeat(origin.x, step); x < size.x; x += step) Fill(new Rect(x, 0, 1, size.y), Line);
            for (var y = Mathf.Repeat(origin.y, step); y < size.y; y += step) Fill(new Rect(0, y, size.x, 1), Line);
        }
        /// <summary>
        /// Four 1 px strips drawn just inside the rect's edges.
        /// </summary>
        private static void Outline(Rect rect, Color color) { Fill(new Rect(rect.x, rect.y, rect.width, 1), color); Fill(new Rect(rect.x, rect.yMax - 1, rect.width, 1), color); Fill(new Rect(rect.x, rect.y, 1, rect.height), color); Fill(new Rect(rect.xMax - 1, rect.y, 1, rect.height), color); }
        /// <summary>
        /// Tints the white texture through GUI.color, then restores the previous color so later GUI
        /// calls are unaffected.
        /// </summary>
        private static void Fill(Rect rect, Color color) { var previous = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = previous; }
    }
}
