// Stand-in for the host game's own assembly (global namespace): Item, ItemAttributes, ItemGun,
// ItemInfoUI, ValuableObject and EnemyValuable. A plain replacement, not the game's code, so the
// plugin runs here.
using TMPro;
using UnityEngine;

// An item's data asset.
public class Item : ScriptableObject
{
    public string itemName;
    public bool disabled;
    public PrefabRef prefab;
    public Quaternion spawnRotationOffset = Quaternion.identity;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
}

// The game's gun; the test pistol looks for it on the item's prefab.
public class ItemGun : MonoBehaviour
{
}

// The on-screen line naming the held item.
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    private TextMeshProUGUI Text;

    private void Awake()
    {
        instance = this;
        Text = GetComponent<TextMeshProUGUI>();
    }

    public void ItemInfoText(ItemAttributes _itemAttributes, string _message, bool _enemy = false)
    {
        if (!Text) return;
        Text.text = string.IsNullOrEmpty(_message) && _itemAttributes && _itemAttributes.item ? _itemAttributes.item.itemName : _message;
    }
}

// A valuable: its dollar value, taken from the override when one was set before it started.
public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;
    private int dollarValueOverride;

    private void Start()
    {
        if (dollarValueOverride != 0) dollarValueCurrent = dollarValueOverride;
    }
}

// Marks the valuable an enemy drops.
public class EnemyValuable : MonoBehaviour
{
}
