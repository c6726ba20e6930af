// Stand-in for TextMeshPro's TextMeshProUGUI and VertexGradient (TMPro): a plain replacement so the plugin
// runs here. Data only; nothing is drawn.
using UnityEngine;

namespace TMPro;

public class TextMeshProUGUI : MonoBehaviour
{
    public string text;
    public Color color;
    public VertexGradient colorGradient;
}

public struct VertexGradient
{
    public Color topLeft;
    public Color topRight;
    public Color bottomLeft;
    public Color bottomRight;

    public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
    {
        this.topLeft = topLeft;
        this.topRight = topRight;
        this.bottomLeft = bottomLeft;
        this.bottomRight = bottomRight;
    }
}
