// Stand-in for Managed DirectX 9 (it is not the real library): the Direct3D Device. Nothing is
// drawn: Clear, BeginScene, EndScene, Present, Reset and the draw calls do nothing. What the game
// reads back is kept: presentation parameters, the viewport (sized from the window's client area),
// the World/View/Projection transforms, render states, lights and material.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
    public class Device
    {
        private readonly Control _renderWindow;

        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags,
            params PresentParameters[] presentationParameters)
        {
            if (renderWindow == null)
            {
                throw new ArgumentNullException("renderWindow");
            }
            if (presentationParameters == null || presentationParameters.Length == 0 || presentationParameters[0] == null)
            {
                throw new ArgumentException("Presentation parameters are required.", "presentationParameters");
            }

            _renderWindow = renderWindow;
            PresentationParameters = presentationParameters[0].Copy();
            if (PresentationParameters.DeviceWindow == null && PresentationParameters.DeviceWindowHandle == IntPtr.Zero)
            {
                PresentationParameters.DeviceWindow = renderWindow;
            }
            ResetViewport();
        }

        /// <summary>Raised by a real device when it is lost; the stand-in is never lost.</summary>
        public event EventHandler DeviceLost;

        /// <summary>Raised by a real device after a reset; the stand-in's Reset raises nothing.</summary>
        public event EventHandler DeviceReset;

        /// <summary>The device's own copy of the presentation parameters (changes to it are kept).</summary>
        public PresentParameters PresentationParameters { get; private set; }

        /// <summary>Initially the whole client area of the device window, with depth 0..1.</summary>
        public Viewport Viewport { get; set; }

        public Transforms Transform { get; } = new Transforms();

        public RenderStates RenderState { get; } = new RenderStates();

        public LightsCollection Lights { get; } = new LightsCollection();

        public Material Material { get; set; }

        public VertexFormats VertexFormat { get; set; }

        /// <summary>Always false: the game never disposes its device.</summary>
        public bool Disposed
        {
            get { return false; }
        }

        public void SetTexture(int stage, Texture texture)
        {
        }

        public void SetStreamSource(int streamNumber, VertexBuffer streamData, int offsetInBytes)
        {
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
        }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void Present(Control overrideWindow)
        {
        }

        /// <summary>
        /// Keeps the new presentation parameters and sizes the viewport again from the device
        /// window; raises no events.
        /// </summary>
        public void Reset(params PresentParameters[] presentationParameters)
        {
            if (presentationParameters != null && presentationParameters.Length > 0 && presentationParameters[0] != null)
            {
                PresentationParameters = presentationParameters[0].Copy();
            }
            ResetViewport();
        }

        /// <summary>Always ready: result 0 (D3D_OK) and true.</summary>
        public bool CheckCooperativeLevel(out int result)
        {
            result = 0;
            return true;
        }

        private void ResetViewport()
        {
            Control window = PresentationParameters.DeviceWindow ?? _renderWindow;
            Size size = window.ClientSize;
            Viewport viewport = new Viewport();
            viewport.Width = size.Width;
            viewport.Height = size.Height;
            viewport.MinZ = 0f;
            viewport.MaxZ = 1f;
            Viewport = viewport;
        }
    }

    /// <summary>How a device presents; kept, never acted on.</summary>
    public class PresentParameters
    {
        private Control _deviceWindow;
        private IntPtr _deviceWindowHandle;

        public bool Windowed { get; set; }

        public SwapEffect SwapEffect { get; set; }

        public bool EnableAutoDepthStencil { get; set; }

        public DepthFormat AutoDepthStencilFormat { get; set; }

        public PresentFlag PresentFlag { get; set; }

        public Control DeviceWindow
        {
            get
            {
                if (_deviceWindow == null && _deviceWindowHandle != IntPtr.Zero)
                {
                    return Control.FromHandle(_deviceWindowHandle);
                }
                return _deviceWindow;
            }
            set
            {
                _deviceWindow = value;
                _deviceWindowHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The device window's handle (zero while that window has none; reading it never creates
        /// one).
        /// </summary>
        public IntPtr DeviceWindowHandle
        {
            get
            {
                if (_deviceWindow != null)
                {
                    return _deviceWindow.IsHandleCreated ? _deviceWindow.Handle : IntPtr.Zero;
                }
                return _deviceWindowHandle;
            }
            set
            {
                _deviceWindow = null;
                _deviceWindowHandle = value;
            }
        }

        internal PresentParameters Copy()
        {
            return (PresentParameters)MemberwiseClone();
        }
    }

    /// <summary>The World, View and Projection matrices of a device.</summary>
    public class Transforms
    {
        internal Transforms()
        {
            World = Matrix.Identity;
            View = Matrix.Identity;
            Projection = Matrix.Identity;
        }

        public Matrix World { get; set; }

        public Matrix View { get; set; }

        public Matrix Projection { get; set; }
    }

    /// <summary>Render states of a device; kept, never acted on.</summary>
    public class RenderStates
    {
        internal RenderStates()
        {
            CullMode = Cull.CounterClockwise;
            ZBufferWriteEnable = true;
            Lighting = true;
        }

        public Blend SourceBlend { get; set; }

        public Blend DestinationBlend { get; set; }

        public bool AlphaBlendEnable { get; set; }

        public bool ZBufferEnable { get; set; }

        public bool ZBufferWriteEnable { get; set; }

        public Color Ambient { get; set; }

        public bool Lighting { get; set; }

        public bool SpecularEnable { get; set; }

        public Cull CullMode { get; set; }
    }

    /// <summary>One light of a device.</summary>
    public class Light
    {
        internal Light()
        {
        }

        public LightType Type { get; set; }

        public Color Ambient { get; set; }

        public Color Diffuse { get; set; }

        public Vector3 Direction { get; set; }

        public bool Enabled { get; set; }
    }

    /// <summary>The lights of a device, created on first use of an index.</summary>
    public class LightsCollection
    {
        private readonly System.Collections.Generic.Dictionary<int, Light> _lights =
            new System.Collections.Generic.Dictionary<int, Light>();

        internal LightsCollection()
        {
        }

        public Light this[int index]
        {
            get
            {
                if (index < 0)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                lock (_lights)
                {
                    Light light;
                    if (!_lights.TryGetValue(index, out light))
                    {
                        light = new Light();
                        _lights.Add(index, light);
                    }
                    return light;
                }
            }
        }
    }

    /// <summary>The rectangle of the render target drawn into, and its depth range.</summary>
    public struct Viewport
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public float MinZ;
        public float MaxZ;
    }

    /// <summary>Surface colours for lighting.</summary>
    public struct Material
    {
        public Color Diffuse;
        public Color Ambient;
        public Color Emissive;
    }

    /// <summary>A material read with a mesh, with the texture file it names (or null).</summary>
    public struct ExtendedMaterial
    {
        public Material Material3D;
        public string TextureFilename;
    }

    /// <summary>Thrown by a real device that is lost; the stand-in never throws it (the game only catches it).</summary>
    public class DeviceLostException : DirectXException
    {
    }
}
