// Stand-in for the host game's own assembly (global namespace): Item, ItemAttributes, ItemGun,
// ItemInfoUI, ValuableObject and EnemyValuable. A plain replacement, not the game's code, so the
// plugin runs here.
using System.Linq;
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

// A gun: a shot is a bullet along the gun's forward that hurts the enemy it hits (a short-lived
// hurt volume where the bullet ends) and a noise enemies investigate.
public class ItemGun : MonoBehaviour
{
    public int bulletDamage = 50;
    public float gunRange = 50f;
    public float shotNoiseRadius = 15f;

    public void Shoot()
    {
        Vector3 origin = transform.position;
        Vector3 direction = transform.forward;
        PhysGrabObject grab = GetComponent<PhysGrabObject>();
        PlayerAvatar shooter = grab && grab.playerGrabbing.Count > 0 ? grab.playerGrabbing[0].playerAvatar : null;
        Vector3 end = origin + direction * gunRange;
        RaycastHit hit = Physics.RaycastAll(origin, direction, gunRange,
                LayerMask.GetMask("Default", "PhysGrabObject", "Enemy"), QueryTriggerInteraction.Collide)
            .Where(h => !h.collider.transform.IsChildOf(transform) && (!shooter || !h.collider.transform.IsChildOf(shooter.transform)))
            .OrderBy(h => h.distance).FirstOrDefault();
        if (hit.collider) end = hit.point;

        GameObject bullet = new GameObject("Bullet Hit");
        bullet.SetActive(false);
        bullet.layer = LayerMask.NameToLayer("Ignore Raycast");
        bullet.transform.position = end;
        BoxCollider volume = bullet.AddComponent<BoxCollider>();
        volume.isTrigger = true;
        volume.size = Vector3.one * .4f;
        HurtCollider hurt = bullet.AddComponent<HurtCollider>();
        hurt.playerLogic = false;
        hurt.physLogic = false;
        hurt.enemyLogic = true;
        hurt.enemyDamage = bulletDamage;
        hurt.enemyStun = true;
        hurt.enemyStunTime = 1f;
        hurt.hasTimer = true;
        hurt.timer = .2f;
        hurt.playerCausingHurt = shooter;
        bullet.SetActive(true);

        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(origin, shotNoiseRadius);
    }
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
