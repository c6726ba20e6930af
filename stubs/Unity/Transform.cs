// Stand-in for Unity's Transform (UnityEngine): a plain replacement so the plugin runs here. A real
// hierarchy: each transform keeps its local position, rotation and scale, and the world values are
// composed through its parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        Vector3 localPositionField;
        Quaternion localRotationField = Quaternion.identity;
        Vector3 localScaleField = Vector3.one;

        internal Transform()
        {
        }

        public Vector3 localPosition
        {
            get => localPositionField;
            set => localPositionField = value;
        }

        public Quaternion localRotation
        {
            get => localRotationField;
            set => localRotationField = value.normalized;
        }

        public Vector3 localScale
        {
            get => localScaleField;
            set => localScaleField = value;
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPositionField : parentTransform.TransformPoint(localPositionField);
            set => localPositionField = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotationField : parentTransform.rotation * localRotationField;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        /// <summary>
        /// lossyScale here is the component-wise product of the local scales up the chain, with
        /// rotation ignored. Unity instead derives it from the full world matrix. The two agree
        /// only when no rotated ancestor scales unevenly.
        /// </summary>
        public Vector3 lossyScale => parentTransform is null ? localScaleField : Vector3.Scale(parentTransform.lossyScale, localScaleField);

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public Transform root => parentTransform is null ? this : parentTransform.root;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionField, localRotationField, localScaleField);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform parent) => SetParent(parent, true);

        // With worldPositionStays the world position, rotation and (as far as it can) scale are kept;
        // otherwise the local values are. Activation follows the new parent.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // This stub does not check whether the new parent is this transform or one of its
            // descendants, which would leave a loop in the chain that position, rotation and root
            // then walk forever. Unity refuses such a parent.
            if (parent == parentTransform) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                if (parent is not null)
                {
                    Vector3 s = parent.lossyScale;
                    localScaleField = new Vector3(Divide(worldScale.x, s.x), Divide(worldScale.y, s.y), Divide(worldScale.z, s.z));
                }
                else localScaleField = worldScale;
            }
            bool active = gameObject.activeInHierarchy;
            if (active && !wasActive) Lifecycle.ActivateTree(gameObject);
            else if (!active && wasActive) Lifecycle.DeactivateTree(gameObject);
        }

        static float Divide(float a, float b) => b == 0 ? 0 : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPositionField = localPosition;
            this.localRotation = localRotation;
        }

        // Direct children only at each step of a '/'-separated path, inactive ones included.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in t.children)
                    if (child.name == part) { next = child; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        // True for the parent itself too.
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parentTransform)
                if (t == parent) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPositionField + localRotationField * Vector3.Scale(localScaleField, p);
            return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform is null ? p : parentTransform.InverseTransformPoint(p);
            return Unscale(Quaternion.Inverse(localRotationField) * (inParent - localPositionField));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 inParent = localRotationField * Vector3.Scale(localScaleField, v);
            return parentTransform is null ? inParent : parentTransform.TransformVector(inParent);
        }

        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 inParent = parentTransform is null ? v : parentTransform.InverseTransformVector(v);
            return Unscale(Quaternion.Inverse(localRotationField) * inParent);
        }

        Vector3 Unscale(Vector3 v) => new(Divide(v.x, localScaleField.x), Divide(v.y, localScaleField.y), Divide(v.z, localScaleField.z));
    }
}
