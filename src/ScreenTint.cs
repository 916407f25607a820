using UnityEngine;
using UnityEngine.UI;

namespace PriroTia;

// A colour over the whole screen: one UI image on a screen-space overlay canvas, kept across scene
// loads.
internal static class ScreenTint
{
    // Above the game's own canvases.
    private const int SORTING_ORDER = 30000;

    private static Image m_image;

    public static void Show(Color colour)
    {
        try
        {
            if (Ducks.Live(m_image) == null)
            {
                var go = new GameObject("PriroTia Tint");
                Object.DontDestroyOnLoad(go);
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = SORTING_ORDER;
                m_image = go.AddComponent<Image>();
                // Clicks go through to the game's menus.
                m_image.raycastTarget = false;
            }
            m_image.color = colour;
            m_image.gameObject.SetActive(true);
        }
        catch { }
    }

    public static void Hide()
    {
        try { Ducks.Live(m_image)?.gameObject.SetActive(false); }
        catch { }
    }
}
