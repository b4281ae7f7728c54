// Stand-in for the game's hover and use interfaces, the message HUD's kinds, and the Minimap (small and large map).
using UnityEngine;
using UnityEngine.UI;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public float m_pinSizeSmall = 32f;
    public float m_pinSizeLarge = 48f;
    public GameObject m_pinPrefab;

    // How many metres across the small map shows, around the local player.
    private const float SmallMapSpan = 300f;

    private void Awake() => instance = this;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (m_mapImageSmall == null || player == null) return;
        WorldToMapPoint(player.transform.position, out float mx, out float my);
        float w = SmallMapSpan / ZDOMan.WorldSize;
        m_mapImageSmall.uvRect = new Rect(mx - w / 2f, my - w / 2f, w, w);
    }

    // 0..1 across the whole world, x east and y north.
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / ZDOMan.WorldSize + 0.5f;
        my = p.z / ZDOMan.WorldSize + 0.5f;
    }

    // Where a map point shows on the map image, in the image's own space (around its pivot).
    public Vector2 MapPointToLocalGuiPos(float mx, float my, Rect uv, Rect rect) =>
        new Vector2(rect.xMin + (mx - uv.xMin) / uv.width * rect.width, rect.yMin + (my - uv.yMin) / uv.height * rect.height);
}
