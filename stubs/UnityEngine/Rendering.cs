// Stand-in for UnityEngine (Unity engine): renderers, meshes, materials, shaders, animator, camera, LOD group, system info. Not the real engine.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
    /// <summary>Stand-in helper (not Unity API): int-keyed values kept in lists, so Instantiate copies them per clone.</summary>
    [Serializable]
    internal sealed partial class KeyedValues
    {
        public List<int> keys = new List<int>();
        public List<object> values = new List<object>();
        public int Count => keys.Count;
        public bool Has(int key) => keys.IndexOf(key) >= 0;
        public T Get<T>(int key, T fallback) { int i = keys.IndexOf(key); return i >= 0 && values[i] is T v ? v : fallback; }
        public void Set(int key, object value) { int i = keys.IndexOf(key); if (i >= 0) values[i] = value; else { keys.Add(key); values.Add(value); } }
        public void Clear() { keys.Clear(); values.Clear(); }
    }

    public partial class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        bool m_hasLocalBounds;
        Bounds m_localBounds;
        MaterialPropertyBlock m_block; // replaced, never changed in place

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>Set value, else the mesh's bounds.</summary>
        public Bounds localBounds { get => m_hasLocalBounds ? m_localBounds : MeshBounds(); set { m_localBounds = value; m_hasLocalBounds = true; } }
        /// <summary>localBounds taken to a world axis-aligned box through the bounds' space.</summary>
        public Bounds bounds { get { Bounds l = localBounds; return PhysicsMath.WorldBox(BoundsSpace, l.center, l.extents); } }
        internal virtual Bounds MeshBounds() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Transform BoundsSpace => transform;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { m_materials = m_materials.Length > 0 ? (Material[])m_materials.Clone() : new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) return;
            properties.Clear();
            if (m_block != null) properties.CopyFrom(m_block);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            m_block.CopyFrom(properties);
        }
        public bool HasPropertyBlock() => m_block != null;
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.MeshBounds();
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_bones = new Transform[0];
        public Transform[] bones { get => (Transform[])m_bones.Clone(); set => m_bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        /// <summary>The space of localBounds (this transform when unset).</summary>
        public Transform rootBone { get; set; }
        /// <summary>
        /// The flag is only stored. Unity recomputes a skinned renderer's bounds from its bones
        /// when it is set, but bounds here always come from localBounds, or from sharedMesh.bounds
        /// when that is unset.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : base.MeshBounds();
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    }

    public partial class MeshFilter : Component
    {
        Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public partial class Material : Object
    {
        KeyedValues m_colors = new KeyedValues(), m_floats = new KeyedValues();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Shader shader { get; set; }

        /// <summary>True for properties set on this material or declared by its shader's property list.</summary>
        public bool HasProperty(int nameID) => m_colors.Has(nameID) || m_floats.Has(nameID) || (shader != null && shader.Declares(nameID));
        /// <summary>Unset colours read white when the shader declares them, else clear black.</summary>
        public Color GetColor(int nameID) => m_colors.Get(nameID, shader != null && shader.Declares(nameID) ? new Color(1f, 1f, 1f, 1f) : default(Color));
        public void SetColor(int nameID, Color value) => m_colors.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_floats.Get(nameID, 0f);
        public void SetFloat(int nameID, float value) => m_floats.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    }

    public partial class MaterialPropertyBlock
    {
        readonly KeyedValues m_colors = new KeyedValues(), m_floats = new KeyedValues();

        public bool isEmpty => m_colors.Count == 0 && m_floats.Count == 0;
        public void Clear() { m_colors.Clear(); m_floats.Clear(); }
        public Color GetColor(int nameID) => m_colors.Get(nameID, default(Color));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_floats.Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_colors.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_floats.Set(nameID, value);
        public bool HasColor(int nameID) => m_colors.Has(nameID);
        public bool HasFloat(int nameID) => m_floats.Has(nameID);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            for (int i = 0; i < other.m_colors.Count; i++) m_colors.Set(other.m_colors.keys[i], other.m_colors.values[i]);
            for (int i = 0; i < other.m_floats.Count; i++) m_floats.Set(other.m_floats.keys[i], other.m_floats.values[i]);
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        Shader() { }
        /// <summary>Stand-in (not Unity API): names of the properties this shader declares.</summary>
        public List<string> properties = new List<string>();

        /// <summary>The same id for the same name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            name = name ?? "";
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        /// <summary>The shader of that name (the same object each time); null for a null or empty name.</summary>
        public static Shader Find(string name)
        {
            // Any non-empty name gives a shader here: one is created on first use and reused
            // after. Unity's Shader.Find returns null when no shader of that name exists.
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        internal bool Declares(int id)
        {
            foreach (string p in properties) if (PropertyToID(p) == id) return true;
            return false;
        }
    }

    public partial class RuntimeAnimatorController : Object { }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>Keeps IK goals and (stand-in) humanoid bones as set; plays nothing.</summary>
    public partial class Animator : Behaviour
    {
        AnimatorControllerParameter[] m_parameters = new AnimatorControllerParameter[0];
        KeyedValues m_ik = new KeyedValues();
        List<int> m_boneIds = new List<int>();
        List<Transform> m_bones = new List<Transform>();

        /// <summary>The controller's parameters; the stand-in world sets them (Unity's is read-only).</summary>
        public AnimatorControllerParameter[] parameters
        {
            get => (AnimatorControllerParameter[])m_parameters.Clone();
            set => m_parameters = value != null ? (AnimatorControllerParameter[])value.Clone() : new AnimatorControllerParameter[0];
        }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        /// <summary>True once a humanoid bone was given with SetBoneTransform (stand-in).</summary>
        public bool isHuman => m_bones.Count > 0;

        /// <summary>CRC-32 of the UTF-8 name: stable across runs.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        /// <summary>
        /// The body is empty, so the value is dropped. Unity's Animator stores the bool in the
        /// named controller parameter.
        /// </summary>
        public void SetBool(int id, bool value) { }

        /// <summary>Stand-in (not Unity API): gives the transform GetBoneTransform answers for a bone.</summary>
        public void SetBoneTransform(HumanBodyBones humanBoneId, Transform bone)
        {
            int i = m_boneIds.IndexOf((int)humanBoneId);
            if (i >= 0) m_bones[i] = bone; else { m_boneIds.Add((int)humanBoneId); m_bones.Add(bone); }
        }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int i = m_boneIds.IndexOf((int)humanBoneId);
            return i >= 0 ? m_bones[i] : null;
        }

        // IK values keyed by kind * 100 + goal.
        const int IkPos = 0, IkPosW = 100, IkRot = 200, IkRotW = 300, HintPos = 400, HintW = 500;
        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) => m_ik.Set(IkPos + (int)goal, goalPosition);
        public Vector3 GetIKPosition(AvatarIKGoal goal) => m_ik.Get(IkPos + (int)goal, Vector3.zero);
        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => m_ik.Set(IkPosW + (int)goal, value);
        public float GetIKPositionWeight(AvatarIKGoal goal) => m_ik.Get(IkPosW + (int)goal, 0f);
        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) => m_ik.Set(IkRot + (int)goal, goalRotation);
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => m_ik.Set(IkRotW + (int)goal, value);
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) => m_ik.Set(HintPos + (int)hint, hintPosition);
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) => m_ik.Set(HintW + (int)hint, value);
    }

    public partial class Camera : Behaviour
    {
        /// <summary>
        /// These are fixed starting values. Unity derives a camera's aspect from its viewport
        /// unless a script sets it.
        /// </summary>
        public float fieldOfView { get; set; } = 65f;
        public float aspect { get; set; } = 16f / 9f;

        /// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera; null when none.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                // Falling back to the first enabled untagged camera is particular to this stub.
                // Unity's Camera.main gives null when no enabled camera is tagged "MainCamera".
                return first;
            }
        }
    }

    public partial class LODGroup : Component
    {
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
    }

    public partial class SystemInfo
    {
        /// <summary>A rendering device (this stand-in is a rendering client); settable for the stand-in world.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public partial class Sprite : Object { }
}
