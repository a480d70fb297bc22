// Stand-in for Managed DirectX 9 (it is not the real library): the Direct3D enumerations the game
// uses. Values follow the D3D9 constants so that combinations print the same, but nothing here
// reaches a real device.
using System;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Mesh creation options.</summary>
    [Flags]
    public enum MeshFlags
    {
        /// <summary>32-bit indices; without it the stand-in's meshes keep 16-bit indices.</summary>
        Use32Bit = 0x001,
        SystemMemory = 0x110,
        SoftwareProcessing = 0x18000,
    }

    /// <summary>Flexible vertex format: which elements each vertex has, in this order.</summary>
    [Flags]
    public enum VertexFormats
    {
        /// <summary>Position (three floats).</summary>
        Position = 0x002,
        /// <summary>Normal (three floats).</summary>
        Normal = 0x010,
        /// <summary>One set of two-dimensional texture coordinates (two floats).</summary>
        Texture1 = 0x100,
        PositionNormal = Position | Normal,
    }

    [Flags]
    public enum LockFlags
    {
        None = 0,
    }

    [Flags]
    public enum Usage
    {
        None = 0,
        WriteOnly = 0x8,
    }

    public enum Pool
    {
        Default = 0,
        Managed = 1,
    }

    public enum Format
    {
        Unknown = 0,
    }

    [Flags]
    public enum Filter
    {
        None = 1,
    }

    public enum Cull
    {
        None = 1,
        CounterClockwise = 3,
    }

    public enum Blend
    {
        SourceAlpha = 5,
        InvSourceAlpha = 6,
    }

    public enum LightType
    {
        Directional = 3,
    }

    [Flags]
    public enum ClearFlags
    {
        Target = 1,
        ZBuffer = 2,
    }

    public enum SwapEffect
    {
        Discard = 1,
    }

    public enum DepthFormat
    {
        D16 = 80,
    }

    [Flags]
    public enum PresentFlag
    {
        None = 0,
        LockableBackBuffer = 1,
    }

    public enum DeviceType
    {
        Hardware = 1,
    }

    [Flags]
    public enum CreateFlags
    {
        SoftwareVertexProcessing = 0x20,
    }

    [Flags]
    public enum SpriteFlags
    {
        None = 0,
        AlphaBlend = 0x10,
    }

    [Flags]
    public enum DrawTextFormat
    {
        Center = 0x1,
        WordBreak = 0x10,
    }

    public enum PrimitiveType
    {
        TriangleStrip = 5,
    }
}
