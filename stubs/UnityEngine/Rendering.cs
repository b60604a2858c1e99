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
        public KeyedValues Copy() => new KeyedValues { keys = new List<int>(keys), values = new List<object>(values) };
    }

    public partial class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        List<Material> m_instances = new List<Material>();
        int m_instancesOwner;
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
        /// <summary>This renderer's own copy of the first material (made on first use).</summary>
        public Material material { get { Instance(0); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { for (int i = 0; i < m_materials.Length; i++) Instance(i); return sharedMaterials; } set => sharedMaterials = value; }

        void Instance(int i)
        {
            if (m_instancesOwner != GetInstanceID()) { m_instances = new List<Material>(); m_instancesOwner = GetInstanceID(); }
            Material m = i < m_materials.Length ? m_materials[i] : null;
            if (m == null || m_instances.Contains(m)) return;
            Material copy = new Material(m) { name = m.name + " (Instance)" };
            m_instances.Add(copy);
            m_materials[i] = copy;
        }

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
        public bool updateWhenOffscreen { get; set; }
        public Mesh sharedMesh { get; set; }
        internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : base.MeshBounds();
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    }

    public partial class MeshFilter : Component
    {
        Mesh m_mesh;
        bool m_ownMesh;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_ownMesh = false; } }
        /// <summary>This filter's own copy of the mesh (made on first use).</summary>
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_ownMesh) { m_mesh = new Mesh { name = m_mesh.name + " Instance", bounds = m_mesh.bounds }; m_ownMesh = true; }
                return m_mesh;
            }
            set => sharedMesh = value;
        }
    }

    public partial class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public partial class Material : Object
    {
        KeyedValues m_colors = new KeyedValues(), m_floats = new KeyedValues();
        static readonly int ColorId = Shader.PropertyToID("_Color");

        Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_colors = source.m_colors.Copy();
            m_floats = source.m_floats.Copy();
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        /// <summary>True for properties set on this material or declared by its shader's property list.</summary>
        public bool HasProperty(int nameID) => m_colors.Has(nameID) || m_floats.Has(nameID) || (shader != null && shader.Declares(nameID));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>Unset colours read white when the shader declares them, else clear black.</summary>
        public Color GetColor(int nameID) => m_colors.Get(nameID, shader != null && shader.Declares(nameID) ? new Color(1f, 1f, 1f, 1f) : default(Color));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => m_colors.Set(nameID, value);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_floats.Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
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
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public bool HasColor(int nameID) => m_colors.Has(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_floats.Has(nameID);
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));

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
        public int nameHash => Animator.StringToHash(name);
        public bool defaultBool { get; set; }
        public float defaultFloat { get; set; }
    }

    /// <summary>Keeps parameter values, IK goals and (stand-in) humanoid bones as set; plays nothing.</summary>
    public partial class Animator : Behaviour
    {
        AnimatorControllerParameter[] m_parameters = new AnimatorControllerParameter[0];
        KeyedValues m_values = new KeyedValues(), m_ik = new KeyedValues();
        List<int> m_boneIds = new List<int>();
        List<Transform> m_bones = new List<Transform>();

        /// <summary>The controller's parameters; the stand-in world sets them (Unity's is read-only).</summary>
        public AnimatorControllerParameter[] parameters
        {
            get => (AnimatorControllerParameter[])m_parameters.Clone();
            set => m_parameters = value != null ? (AnimatorControllerParameter[])value.Clone() : new AnimatorControllerParameter[0];
        }
        public int parameterCount => m_parameters.Length;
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

        object Default(int id)
        {
            foreach (AnimatorControllerParameter p in m_parameters)
            {
                if (p == null || p.nameHash != id) continue;
                if (p.type == AnimatorControllerParameterType.Float) return p.defaultFloat;
                if (p.type == AnimatorControllerParameterType.Bool) return p.defaultBool;
            }
            return null;
        }
        public bool GetBool(int id) => m_values.Get(id, Default(id) is bool b && b);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => m_values.Set(id, value);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public float GetFloat(int id) => m_values.Get(id, Default(id) is float f ? f : 0f);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public void SetFloat(int id, float value) => m_values.Set(id, value);
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetTrigger(int id) => m_values.Set(id, true);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => m_values.Set(id, false);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));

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
        public Quaternion GetIKRotation(AvatarIKGoal goal) => m_ik.Get(IkRot + (int)goal, Quaternion.identity);
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => m_ik.Set(IkRotW + (int)goal, value);
        public float GetIKRotationWeight(AvatarIKGoal goal) => m_ik.Get(IkRotW + (int)goal, 0f);
        public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) => m_ik.Set(HintPos + (int)hint, hintPosition);
        public Vector3 GetIKHintPosition(AvatarIKHint hint) => m_ik.Get(HintPos + (int)hint, Vector3.zero);
        public void SetIKHintPositionWeight(AvatarIKHint hint, float value) => m_ik.Set(HintW + (int)hint, value);
        public float GetIKHintPositionWeight(AvatarIKHint hint) => m_ik.Get(HintW + (int)hint, 0f);
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 65f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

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
                return first;
            }
        }
    }

    public partial class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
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
