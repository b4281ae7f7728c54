using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static LumberCampMod.LumberCampConfig;

namespace LumberCampMod
{
    /// <summary>
    /// Draws each worker on the map as an arrow pointing the way she faces.
    ///
    /// Two sources, so a worker in an area the player has not loaded still
    /// shows: the live instances where they exist, and the replicated ZDOs
    /// found by a sector scan for the rest.
    /// </summary>
    internal class MapMarkers : MonoBehaviour
    {
        /// <summary>Sectors scanned per frame, so a full scan is spread out.</summary>
        private const int SectorsPerFrame = 2000;

        private const float ArrowScale = 0.7f;

        /// <summary>
        /// Built lazily, on first use.
        /// </summary>
        private int m_workerHash;
        private int m_scanIndex;
        private int m_used;
        private readonly List<ZDO> m_scanFound = new List<ZDO>();
        private readonly List<ZDO> m_known = new List<ZDO>();
        private readonly HashSet<ZDOID> m_drawn = new HashSet<ZDOID>();
        private readonly List<RectTransform> m_pool = new List<RectTransform>();

        private static Sprite s_arrow;

        private void LateUpdate()
        {
            // Reset each frame; pool entries past m_used are hidden at the end.
            m_used = 0;

            Minimap map = Minimap.instance;
            if (LumberCampConfig.MapMarkers.Value && map != null && Player.m_localPlayer != null
                && ZDOMan.instance != null && ZNetScene.instance != null)
            {
                Scan();
                if (map.m_mode != Minimap.MapMode.None)
                {
                    Draw(map);
                }
            }
            else
            {
                // Drop what was left set up: a sector may have streamed away
                // while ignored, so it is rebuilt rather than trusted.
                m_known.Clear();
                // Restart from sector 0 when markers turn back on.
                m_scanFound.Clear();
                m_scanIndex = 0;
            }

            // Hides markers left over from a frame that drew more workers.
            for (int i = m_used; i < m_pool.Count; i++)
            {
                if (m_pool[i] != null && m_pool[i].gameObject.activeSelf)
                {
                    m_pool[i].gameObject.SetActive(false);
                }
            }
        }

        private void OnDestroy()
        {
            foreach (RectTransform t in m_pool)
            {
                if (t != null)
                {
                    Destroy(t.gameObject);
                }
            }
            m_pool.Clear();
        }

        /// <summary>
        /// Walks a few sectors per frame collecting replicated worker ZDOs.
        /// The set is swapped in only when the walk completes, so a refresh
        /// that lands mid-walk still reads one consistent list.
        /// </summary>
        private void Scan()
        {
            if (m_workerHash == 0)
            {
                m_workerHash = LumberCampPlugin.WorkerPrefabName.GetStableHashCode();
            }

            List<ZDO>[] sectors = ZDOMan.instance.m_objectsBySector;
            if (sectors == null)
            {
                return;
            }
            // Example: with 10,000 sectors at 2000 a frame, a full pass takes five frames.
            int end = Mathf.Min(m_scanIndex + SectorsPerFrame, sectors.Length);
            for (; m_scanIndex < end; m_scanIndex++)
            {
                List<ZDO> sector = sectors[m_scanIndex];
                if (sector == null)
                {
                    continue;
                }
                foreach (ZDO zdo in sector)
                {
                    if (zdo != null && zdo.GetPrefab() == m_workerHash)
                    {
                        // Results build up in m_scanFound; the list Draw reads is replaced only
                        // once the pass finishes.
                        m_scanFound.Add(zdo);
                    }
                }
            }
            if (m_scanIndex >= sectors.Length)
            {
                m_known.Clear();
                m_known.AddRange(m_scanFound);
                m_scanFound.Clear();
                m_scanIndex = 0;
            }
        }

        private void Draw(Minimap map)
        {
            bool large = map.m_mode == Minimap.MapMode.Large;
            RawImage mapImage = large ? map.m_mapImageLarge : map.m_mapImageSmall;
            RectTransform root = large ? map.m_pinRootLarge : map.m_pinRootSmall;
            if (mapImage == null || root == null)
            {
                return;
            }
            float size = (large ? map.m_pinSizeLarge : map.m_pinSizeSmall) * ArrowScale;
            Rect uv = mapImage.uvRect;
            Rect rect = mapImage.rectTransform.rect;

            m_drawn.Clear();
            foreach (LumberWorker worker in LumberWorker.Instances)
            {
                // Live workers go first and their ids are recorded, so the ZDO pass skips them and
                // nobody is drawn twice.
                if (worker == null || !worker.IsValid || !m_drawn.Add(worker.NetView.GetZDO().m_uid))
                {
                    continue;
                }
                Place(map, root, uv, rect, size, worker.transform.position, worker.transform.rotation);
            }
            foreach (ZDO zdo in m_known)
            {
                // Rechecked because a ZDO collected earlier may since have become invalid or been
                // reused.
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != m_workerHash || !m_drawn.Add(zdo.m_uid))
                {
                    continue;
                }
                // Uses the live transform when the object is loaded, since the ZDO position may
                // lag behind it.
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view != null)
                {
                    Place(map, root, uv, rect, size, view.transform.position, view.transform.rotation);
                }
                else
                {
                    Place(map, root, uv, rect, size, zdo.GetPosition(), zdo.GetRotation());
                }
            }
        }

        private void Place(Minimap map, RectTransform root, Rect uv, Rect rect, float size,
            Vector3 pos, Quaternion facing)
        {
            map.WorldToMapPoint(pos, out float nx, out float ny);
            // Markers outside the visible part of the map are skipped and take no pool entry.
            if (nx <= uv.xMin || nx >= uv.xMax || ny <= uv.yMin || ny >= uv.yMax)
            {
                return;
            }
            RectTransform rt = Take(root, size);
            rt.anchoredPosition = map.MapPointToLocalGuiPos(nx, ny, uv, rect);
            // Compass facing, so the arrow points where she does.
            rt.rotation = Quaternion.Euler(0f, 0f, -facing.eulerAngles.y);
        }

        private RectTransform Take(RectTransform root, float size)
        {
            RectTransform rt;
            // A pooled entry destroyed elsewhere is rebuilt in place, keeping the indices aligned.
            if (m_used < m_pool.Count && m_pool[m_used] != null)
            {
                rt = m_pool[m_used];
            }
            else
            {
                rt = Create(root);
                if (m_used < m_pool.Count)
                {
                    m_pool[m_used] = rt;
                }
                else
                {
                    m_pool.Add(rt);
                }
            }
            m_used++;
            if (rt.parent != root)
            {
                rt.SetParent(root, false);
            }
            // Only rewritten when the size changes, which avoids rebuilding the layout every
            // frame.
            if (!Mathf.Approximately(rt.sizeDelta.x, size))
            {
                rt.sizeDelta = new Vector2(size, size);
            }
            if (!rt.gameObject.activeSelf)
            {
                rt.gameObject.SetActive(true);
            }
            return rt;
        }

        /// <summary>
        /// A worker's arrow: a UI Image under the pin root, anchored like the
        /// map's own pin prefab.
        /// </summary>
        private static RectTransform Create(RectTransform root)
        {
            GameObject go = new GameObject("LumberCampMarker", typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(root, false);

            RectTransform model = (Minimap.instance != null && Minimap.instance.m_pinPrefab != null)
                ? Minimap.instance.m_pinPrefab.transform as RectTransform : null;
            rt.anchorMin = model != null ? model.anchorMin : Vector2.zero;
            rt.anchorMax = model != null ? model.anchorMax : Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);

            Image image = go.GetComponent<Image>();
            image.sprite = Arrow();
            // Markers must not take clicks meant for the map below.
            image.raycastTarget = false;
            image.preserveAspect = true;
            return rt;
        }

        private static Sprite Arrow()
        {
            if (s_arrow == null)
            {
                // A dart — tip, barbs and a notched waist — filled and outlined.
                Vector2[] dart =
                {
                    new Vector2(32f, 60f),   // tip
                    new Vector2(54f, 6f),    // barb right
                    new Vector2(32f, 19f),   // waist
                    new Vector2(10f, 6f),    // barb left
                };
                // Painted once into a 64 px texture and shared by every marker.
                s_arrow = Paint(64, p => PolygonDistance(p, dart));
            }
            return s_arrow;
        }

        private static readonly Color Fill = new Color(0.27f, 0.63f, 1.00f);
        private static readonly Color Outline = new Color(0.04f, 0.10f, 0.26f);

        private static Sprite Paint(int size, System.Func<Vector2, float> distance)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { name = "LumberCampMarker", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Negative inside. Fill ramps into the outline starting
                    // about 5 px in, then the outline's outer edge is
                    // anti-aliased.
                    float d = distance(new Vector2(x + 0.5f, y + 0.5f));
                    // Full outline colour where d is -4 or more, full fill where d is -5 or less.
                    Color c = Color.Lerp(Fill, Outline, Mathf.Clamp01(d + 4.5f + 0.5f));
                    // Alpha drops from 1 to 0 as d goes from -0.5 to 0.5: a one-pixel soft edge.
                    c.a = Mathf.Clamp01(0.5f - d);
                    pixels[y * size + x] = c;
                }
            }
            texture.SetPixels(pixels);
            // The texture is made non-readable after upload, which frees its CPU copy.
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Distance from p to a polygon's edge, negative when p is inside.
        /// Inside is decided by an even-odd crossing test, so the winding of
        /// the points does not matter.
        /// </summary>
        private static float PolygonDistance(Vector2 p, Vector2[] poly)
        {
            float dist = float.MaxValue;
            bool inside = false;
            int j = poly.Length - 1;
            // j trails i, so each pass walks the edge from poly[j] to poly[i], including the
            // closing edge.
            for (int i = 0; i < poly.Length; j = i++)
            {
                Vector2 a = poly[j];
                Vector2 b = poly[i];
                Vector2 e = b - a;
                // Projection clamped to the segment gives the nearest point on the edge, not on
                // its endless line.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude);
                dist = Mathf.Min(dist, (p - (a + e * t)).magnitude);
                // The strict y test skips horizontal edges, so no division by zero happens there.
                if ((a.y > p.y) != (b.y > p.y) && p.x < a.x + (p.y - a.y) / (b.y - a.y) * (b.x - a.x))
                {
                    inside = !inside;
                }
            }
            return inside ? -dist : dist;
        }
    }
}
