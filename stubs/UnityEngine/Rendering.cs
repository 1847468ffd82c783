// Stand-in for the engine's UnityEngine.Rendering types (shadow casting, index format, shader property types, sub-mesh descriptor, device type).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount) { this.indexStart = indexStart; this.indexCount = indexCount; bounds = default; }
        public Bounds bounds { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
    }
}
