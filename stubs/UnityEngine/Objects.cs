// Stands in for Unity's scene objects: GameObject, Component, Transform, MonoBehaviour and the components the game's scripts use.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only a null reference is false here; Unity also treats destroyed objects as false.
        /// </summary>
        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null);
        }
    }

    public class GameObject : Object
    {
        private static readonly List<GameObject> all = new List<GameObject>();

        private readonly List<Component> components = new List<Component>();

        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        /// <summary>
        /// Matches the exact name over every GameObject ever made, and the first one made wins;
        /// Unity searches only active objects.
        /// </summary>
        public static GameObject Find(string name)
        {
            return all.Find(go => go.name == name);
        }

        /// <summary>
        /// Only creates and attaches the component; unlike Unity, no Awake or OnEnable runs.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)components.Find(c => c is T);
        }

        public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public Light light { get { return GetComponent<Light>(); } }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform { get { return gameObject.transform; } }
        public Rigidbody rigidbody { get { return gameObject.rigidbody; } }
        public Renderer renderer { get { return gameObject.renderer; } }
        public Light light { get { return gameObject.light; } }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parent;
        private Quaternion rot = Quaternion.identity;

        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public int childCount { get { return children.Count; } }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// Keeps localPosition, so the world position moves, and leaves the child in its old
        /// parent's list; Unity's SetParent keeps the world position by default and detaches the
        /// child from its old parent.
        /// </summary>
        public void SetParent(Transform p)
        {
            parent = p;
            p.children.Add(this);
        }

        // Unity keeps rotations normalized; an all-zero quaternion becomes identity
        public Quaternion localRotation
        {
            get
            {
                return rot;
            }

            set
            {
                var n = (float)Math.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
                rot = n == 0 ? Quaternion.identity : new Quaternion(value.x / n, value.y / n, value.z / n, value.w / n);
            }
        }

        public Vector3 localEulerAngles
        {
            get { return rot.eulerAngles; }
            set { localRotation = Quaternion.Euler(value); }
        }

        public Quaternion rotation
        {
            get { return parent ? parent.rotation * rot : rot; }
            set { localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        }

        public Vector3 position
        {
            get { return parent ? parent.position + parent.rotation * Vector3.Scale(parent.localScale, localPosition) : localPosition; }
            set
            {
                if (!parent)
                {
                    localPosition = value;
                    return;
                }
                var local = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                var s = parent.localScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public void Rotate(float x, float y, float z)
        {
            localRotation = rot * Quaternion.Euler(x, y, z);
        }
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private readonly List<int[]> triangles = new List<int[]>();

        public Vector3[] vertices
        {
            get { return (Vector3[])verts.Clone(); }
            set { verts = (Vector3[])value.Clone(); }
        }

        public int subMeshCount { get { return triangles.Count; } }

        public int[] GetTriangles(int submesh)
        {
            return (int[])triangles[submesh].Clone();
        }

        public void SetTriangles(int[] tris, int submesh)
        {
            while (triangles.Count <= submesh)
            {
                triangles.Add(new int[0]);
            }
            triangles[submesh] = (int[])tris.Clone();
        }

        // normals are not kept: nothing here draws the mesh
        public void RecalculateNormals()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Material : Object
    {
        public Color color;
    }

    public class Renderer : Component
    {
        public Material[] materials;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float drag;
        public Vector3 centerOfMass;
        public bool freezeRotation;
    }

    public class WheelCollider : Component
    {
        /// <summary>
        /// Writable here; Unity's rpm is read-only and computed by its physics.
        /// </summary>
        public float rpm;
        public float radius = 0.5f;
        public float motorTorque;
        public float brakeTorque;
    }

    public class Light : Behaviour
    {
    }

    public class TextAsset : Object
    {
        public byte[] bytes;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddComponentMenu : Attribute
    {
        public AddComponentMenu(string menuName)
        {
        }
    }
}
