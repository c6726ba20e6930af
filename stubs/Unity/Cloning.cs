// Stand-in for Unity's Object.Instantiate (UnityEngine): a plain replacement so the plugin runs here.
// A GameObject (or a component's GameObject) is cloned with its whole hierarchy: new component
// instances, public and [SerializeField] fields copied (every field of Unity's own components),
// references into the cloned tree remapped, arrays and lists copied, UnityEvents fresh, and anything
// outside the tree shared. Other objects are copied field by field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloning
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            GameObject source = original switch
            {
                GameObject g => g,
                Component c => c.gameObject,
                _ => null
            };
            if (source is null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), true);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new();
            GameObject root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component from && from is not Transform)
                {
                    Component to = (Component)pair.Value;
                    bool unity = from.GetType().Namespace?.StartsWith("UnityEngine") == true;
                    CopyFields(from, to, map, unity);
                    if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
                }
            if (parent is not null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) Lifecycle.ActivateTree(root);
            return map[original];
        }

        // The objects and components, without lifecycle calls; fields are copied once all exist.
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelfField = source.activeSelfField;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components.Where(c => c is not Transform && Object.Alive(c)))
                map[c] = copy.Attach(c.GetType());
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        // Fields declared by the runtime type and its bases below Unity's own object classes.
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map, bool all)
        {
            for (Type t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(Fields))
                {
                    if (field.IsInitOnly || field.GetCustomAttribute<NonSerializedAttribute>() is not null) continue;
                    if (!all && !field.IsPublic && field.GetCustomAttribute<SerializeField>() is null) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case UnityEvent:
                    // Unity's Instantiate copies the persistent listeners stored in a UnityEvent
                    // into the clone; this stub gives every UnityEvent field a new, empty
                    // UnityEvent instead, so listeners set up on the source are not carried over.
                    return new UnityEvent();
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(Remap(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(Remap(item, map));
                    return listCopy;
                default:
                    // Unity copies a nested [Serializable] class instance by value, so the clone
                    // gets its own instance; here such an instance, and any other reference not
                    // handled above, is shared between the original and the clone.
                    return value;
            }
        }
    }
}
