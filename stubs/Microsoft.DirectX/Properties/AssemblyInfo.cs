// Stand-in for Managed DirectX 9 (it is not the real library): assembly attributes of the stand-in.
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Microsoft.DirectX (stand-in)")]
[assembly: AssemblyDescription("Stand-in for Managed DirectX 9 (Direct3D, D3DX, DirectSound): drawing and sound do nothing; maths and mesh geometry are computed.")]
[assembly: AssemblyProduct("Peldenor")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: ComVisible(false)]
