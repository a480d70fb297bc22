/*
 * Draws a sky and ground backdrop around the scene with Managed DirectX. It uses six quads of a
 * cube, each a four-vertex triangle strip with its own vertex buffer and a one-pixel texture. The
 * constructor builds all vertices, textures and buffers once through SetupCubeFaces, and Render is
 * then called per frame with the scene camera. Render copies only that camera's Y position and
 * pitch into a private camera, so the scene camera's other coordinates and orientation do not move
 * the backdrop. It draws with depth writes and lighting off, then switches both back on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
  class SkyBox: MarshalByRefObject
  {
    /// <summary>
    /// Half the cube's edge: the side faces sit at plus or minus 100 on X and Z and the top at
    /// Y=100, so the cube spans 200 units across.
    /// </summary>
    const float _skyboxLength= 100f;
    Microsoft.DirectX.Direct3D.Device _device;
    /// <summary>
    /// The vertex arrays are kept after SetupCubeFaces because the Created handlers copy from them
    /// again each time a buffer is re-created.
    /// </summary>
    Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[] _leftFaceVertex;
    Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[] _rightFaceVertex;
    Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[] _topFaceVertex;
    Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[] _bottomFaceVertex;
    Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[] _frontFaceVertex;
    Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[] _backFaceVertex;
    Microsoft.DirectX.Direct3D.Texture _leftFaceTexture;
    Microsoft.DirectX.Direct3D.Texture _rightFaceTexture;
    Microsoft.DirectX.Direct3D.Texture _topFaceTexture;
    Microsoft.DirectX.Direct3D.Texture _bottomFaceTexture;
    Microsoft.DirectX.Direct3D.Texture _frontFaceTexture;
    Microsoft.DirectX.Direct3D.Texture _backFaceTexture;
    Microsoft.DirectX.Direct3D.VertexBuffer _leftFaceVertexBuffer;
    Microsoft.DirectX.Direct3D.VertexBuffer _rightFaceVertexBuffer;
    Microsoft.DirectX.Direct3D.VertexBuffer _topFaceVertexBuffer;
    Microsoft.DirectX.Direct3D.VertexBuffer _bottomFaceVertexBuffer;
    Microsoft.DirectX.Direct3D.VertexBuffer _frontFaceVertexBuffer;
    Microsoft.DirectX.Direct3D.VertexBuffer _backFaceVertexBuffer;
    /// <summary>
    /// Private camera whose X and Z stay where the constructor put them; Render overwrites only its
    /// Y and pitch.
    /// </summary>
    readonly Camera _camera;
    /// <summary>
    /// Caches the translation computed in Render; _worldMatrixSet forces that computation on the
    /// first frame even if height and pitch already match the private camera's initial values.
    /// </summary>
    Microsoft.DirectX.Matrix _worldMatrix;
    bool _worldMatrixSet;

    public SkyBox(Microsoft.DirectX.Direct3D.Device device) {
      _device= device;
      // Its X and Z start from Vector.Origin and are never changed afterwards, which keeps
      // horizontal movement of the scene camera from shifting the backdrop.
      _camera= new Camera(Game.MainForm.Game, Game.MainForm.MainViewScreen, Vector.Origin, 0f, 0f);
      // The vertex arrays must exist before the buffers are filled; SetupCubeFaces builds them
      // first and creates the buffers later in the same call.
      SetupCubeFaces();
    }

    public void Render(Camera camera) {
      // Read before any update, so the Y comparison below sees the height stored on the previous
      // rebuild.
      Vector oldPosition= _camera.Position;
      // The view and the world matrix are rebuilt only on the first call, or when the scene
      // camera's height or pitch differs from the copies held in _camera; a frame that changes
      // nothing else reuses the cached matrix.
      if(!_worldMatrixSet || oldPosition.Y!=camera.Position.Y || _camera.Pitch!=camera.Pitch) {
        _worldMatrixSet= true;
        _camera.Position= new Vector(_camera.Position.X, camera.Position.Y, _camera.Position.Z);
        _camera.Pitch= camera.Pitch;
        _camera.UpdateView();
        // The cube is moved by the vector from the private camera's position to its target, so its
        // centre is placed relative to the look-at point rather than the eye.
        _worldMatrix= Microsoft.DirectX.Matrix.Translation(_camera.Target- _camera.Position.Vector3);
      }
      // View and projection come from the private camera, not the one passed in, so only the scene
      // camera's height and pitch reach the device.
      _device.Transform.View= _camera.LookAtMatrix;
      _device.Transform.Projection= _camera.ProjectionMatrix;
      _device.Transform.World= _worldMatrix;
      // Depth writes are off so everything drawn later covers the backdrop whatever its distance.
      // Lighting is off so the flat texture colours show unshaded, and culling is off so each quad
      // shows whichever way its triangles wind.
      _device.RenderState.ZBufferWriteEnable= false;
      _device.RenderState.Lighting= false;
      _device.RenderState.CullMode= Microsoft.DirectX.Direct3D.Cull.None;
      RenderFace(_frontFaceVertexBuffer, _frontFaceTexture);
      // The top face is drawn only when the pitch is above zero; the bottom face is always drawn,
      // as its edge lies just below the horizon.
      if(camera.Pitch>0f) {
        RenderFace(_topFaceVertexBuffer, _topFaceTexture);
      }
      RenderFace(_bottomFaceVertexBuffer, _bottomFaceTexture);
      // Side faces are drawn only for views wider than 2:1; for example, a 16:9 view (about 1.78)
      // skips them, while a 3:1 view draws both.
      if(camera.AspectRatio>2f) {
        RenderFace(_leftFaceVertexBuffer, _leftFaceTexture);
        RenderFace(_rightFaceVertexBuffer, _rightFaceTexture);
      }
      _device.RenderState.ZBufferWriteEnable= true;
      _device.RenderState.Lighting= true;
    }

    /// <summary>
    /// Vertex order matters: a four-vertex triangle strip draws triangles 0-1-2 and 1-2-3, so
    /// vertices 0 and 1 must share one edge of the quad and 2 and 3 the opposite edge.
    /// </summary>
    void SetupCubeFaces() {
      _leftFaceVertex= new Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[4];
      _rightFaceVertex= new Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[4];
      _topFaceVertex= new Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[4];
      _bottomFaceVertex= new Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[4];
      _frontFaceVertex= new Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[4];
      _backFaceVertex= new Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured[4];
      // Left face at X=-100 with its normal pointing +X, into the cube; vertices 0 and 1 form the
      // top edge at Y=100, and 2 and 3 the lower edge.
      _leftFaceVertex[0].X= -_skyboxLength;
      _leftFaceVertex[0].Y= _skyboxLength;
      _leftFaceVertex[0].Z= -_skyboxLength;
      _leftFaceVertex[0].Tu= 0;
      _leftFaceVertex[0].Tv= 0;
      _leftFaceVertex[0].Nx= 1;
      _leftFaceVertex[0].Ny= 0;
      _leftFaceVertex[0].Nz= 0;
      _leftFaceVertex[1].X= -_skyboxLength;
      _leftFaceVertex[1].Y= _skyboxLength;
      _leftFaceVertex[1].Z= _skyboxLength;
      _leftFaceVertex[1].Tu= 1;
      _leftFaceVertex[1].Tv= 0;
      _leftFaceVertex[1].Nx= 1;
      _leftFaceVertex[1].Ny= 0;
      _leftFaceVertex[1].Nz= 0;
      _leftFaceVertex[2].X= -_skyboxLength;
      // With a length of 100 the lower edge sits at Y=-0.1, just under Y=0, so the side faces
      // reach slightly below the horizon.
      _leftFaceVertex[2].Y= -_skyboxLength* 0.001f;   // Intentional slight grading.
      _leftFaceVertex[2].Z= -_skyboxLength;
      _leftFaceVertex[2].Tu= 0;
      _leftFaceVertex[2].Tv= 1;
      _leftFaceVertex[2].Nx= 1;
      _leftFaceVertex[2].Ny= 0;
      _leftFaceVertex[2].Nz= 0;
      _leftFaceVertex[3].X= -_skyboxLength;
      _leftFaceVertex[3].Y= -_skyboxLength* 0.001f;   // Intentional slight grading.
      _leftFaceVertex[3].Z= _skyboxLength;
      _leftFaceVertex[3].Tu= 1;
      _leftFaceVertex[3].Tv= 1;
      _leftFaceVertex[3].Nx= 1;
      _leftFaceVertex[3].Ny= 0;
      _leftFaceVertex[3].Nz= 0;

      // Right face at X=+100 with its normal pointing -X; Z is +100 at vertices 0 and 2 and -100
      // at 1 and 3, the reverse of the left face.
      _rightFaceVertex[0].X= _skyboxLength;
      _rightFaceVertex[0].Y= _skyboxLength;
      _rightFaceVertex[0].Z= _skyboxLength;
      _rightFaceVertex[0].Tu= 0;
      _rightFaceVertex[0].Tv= 0;
      _rightFaceVertex[0].Nx= -1;
      _rightFaceVertex[0].Ny= 0;
      _rightFaceVertex[0].Nz= 0;
      _rightFaceVertex[1].X= _skyboxLength;
      _rightFaceVertex[1].Y= _skyboxLength;
      _rightFaceVertex[1].Z= -_skyboxLength;
      _rightFaceVertex[1].Tu= 1;
      _rightFaceVertex[1].Tv= 0;
      _rightFaceVertex[1].Nx= -1;
      _rightFaceVertex[1].Ny= 0;
      _rightFaceVertex[1].Nz= 0;
      _rightFaceVertex[2].X= _skyboxLength;
      _rightFaceVertex[2].Y= -_skyboxLength* 0.001f;          // Intentional slight grading.
      _rightFaceVertex[2].Z= _skyboxLength;
      _rightFaceVertex[2].Tu= 0;
      _rightFaceVertex[2].Tv= 1;
      _rightFaceVertex[2].Nx= -1;
      _rightFaceVertex[2].Ny= 0;
      _rightFaceVertex[2].Nz= 0;
      _rightFaceVertex[3].X= _skyboxLength;
      _rightFaceVertex[3].Y= -_skyboxLength* 0.001f;          // Intentional slight grading.
      _rightFaceVertex[3].Z= -_skyboxLength;
      _rightFaceVertex[3].Tu= 1;
      _rightFaceVertex[3].Tv= 1;
      _rightFaceVertex[3].Nx= -1;
      _rightFaceVertex[3].Ny= 0;
      _rightFaceVertex[3].Nz= 0;

      // Top face at Y=100 with its normal pointing down; here the strip edges run along X, with
      // vertices 0 and 1 at Z=-100 and 2 and 3 at Z=+100.
      _topFaceVertex[0].X= -_skyboxLength;
      _topFaceVertex[0].Y= _skyboxLength;
      _topFaceVertex[0].Z= -_skyboxLength;
      _topFaceVertex[0].Tu= 0;
      _topFaceVertex[0].Tv= 1;
      _topFaceVertex[0].Nx= 0;
      _topFaceVertex[0].Ny= -1;
      _topFaceVertex[0].Nz= 0;
      _topFaceVertex[1].X= _skyboxLength;
      _topFaceVertex[1].Y= _skyboxLength;
      _topFaceVertex[1].Z= -_skyboxLength;
      _topFaceVertex[1].Tu= 0;
      _topFaceVertex[1].Tv= 0;
      _topFaceVertex[1].Nx= 0;
      _topFaceVertex[1].Ny= -1;
      _topFaceVertex[1].Nz= 0;
      _topFaceVertex[2].X= -_skyboxLength;
      _topFaceVertex[2].Y= _skyboxLength;
      _topFaceVertex[2].Z= _skyboxLength;
      _topFaceVertex[2].Tu= 1;
      _topFaceVertex[2].Tv= 1;
      _topFaceVertex[2].Nx= 0;
      _topFaceVertex[2].Ny= -1;
      _topFaceVertex[2].Nz= 0;
      _topFaceVertex[3].X= _skyboxLength;
      _topFaceVertex[3].Y= _skyboxLength;
      _topFaceVertex[3].Z= _skyboxLength;
      _topFaceVertex[3].Tu= 1;
      _topFaceVertex[3].Tv= 0;
      _topFaceVertex[3].Nx= 0;
      _topFaceVertex[3].Ny= -1;
      _topFaceVertex[3].Nz= 0;

      // The ground quad lies at Y=-0.1, the same height as the lower edges of the side faces, so
      // it meets them with no gap; its normal points up.
      _bottomFaceVertex[0].X= -_skyboxLength;
      _bottomFaceVertex[0].Y= -_skyboxLength* 0.001f;         // Intentional slight grading.
      _bottomFaceVertex[0].Z= _skyboxLength;
      _bottomFaceVertex[0].Tu= 0;
      _bottomFaceVertex[0].Tv= 0;
      _bottomFaceVertex[0].Nx= 0;
      _bottomFaceVertex[0].Ny= 1;
      _bottomFaceVertex[0].Nz= 0;
      _bottomFaceVertex[1].X= _skyboxLength;
      _bottomFaceVertex[1].Y= -_skyboxLength* 0.001f;         // Intentional slight grading.
      _bottomFaceVertex[1].Z= _skyboxLength;
      _bottomFaceVertex[1].Tu= 1;
      _bottomFaceVertex[1].Tv= 1;
      _bottomFaceVertex[1].Nx= 0;
      _bottomFaceVertex[1].Ny= 1;
      _bottomFaceVertex[1].Nz= 0;
      _bottomFaceVertex[2].X= -_skyboxLength;
      _bottomFaceVertex[2].Y= -_skyboxLength* 0.001f;         // Intentional slight grading.
      _bottomFaceVertex[2].Z= -_skyboxLength;
      _bottomFaceVertex[2].Tu= 1;
      _bottomFaceVertex[2].Tv= 0;
      _bottomFaceVertex[2].Nx= 0;
      _bottomFaceVertex[2].Ny= 1;
      _bottomFaceVertex[2].Nz= 0;
      _bottomFaceVertex[3].X= _skyboxLength;
      _bottomFaceVertex[3].Y= -_skyboxLength* 0.001f;         // Intentional slight grading.
      _bottomFaceVertex[3].Z= -_skyboxLength;
      _bottomFaceVertex[3].Tu= 0;
      _bottomFaceVertex[3].Tv= 1;
      _bottomFaceVertex[3].Nx= 0;
      _bottomFaceVertex[3].Ny= 1;
      _bottomFaceVertex[3].Nz= 0;

      // Front face at Z=+100 with its normal pointing -Z, back into the cube; it follows the same
      // top-edge-then-lower-edge order as the side faces.
      _frontFaceVertex[0].X= -_skyboxLength;
      _frontFaceVertex[0].Y= _skyboxLength;
      _frontFaceVertex[0].Z= _skyboxLength;
      _frontFaceVertex[0].Tu= 0;
      _frontFaceVertex[0].Tv= 0;
      _frontFaceVertex[0].Nx= 0;
      _frontFaceVertex[0].Ny= 0;
      _frontFaceVertex[0].Nz= -1;
      _frontFaceVertex[1].X= _skyboxLength;
      _frontFaceVertex[1].Y= _skyboxLength;
      _frontFaceVertex[1].Z= _skyboxLength;
      _frontFaceVertex[1].Tu= 1;
      _frontFaceVertex[1].Tv= 0;
      _frontFaceVertex[1].Nx= 0;
      _frontFaceVertex[1].Ny= 0;
      _frontFaceVertex[1].Nz= -1;
      _frontFaceVertex[2].X= -_skyboxLength;
      _frontFaceVertex[2].Y= -_skyboxLength* 0.001f;          // Intentional slight grading.
      _frontFaceVertex[2].Z= _skyboxLength;
      _frontFaceVertex[2].Tu= 0;
      _frontFaceVertex[2].Tv= 1;
      _frontFaceVertex[2].Nx= 0;
      _frontFaceVertex[2].Ny= 0;
      _frontFaceVertex[2].Nz= -1;
      _frontFaceVertex[3].X= _skyboxLength;
      _frontFaceVertex[3].Y= -_skyboxLength* 0.001f;          // Intentional slight grading.
      _frontFaceVertex[3].Z= _skyboxLength;
      _frontFaceVertex[3].Tu= 1;
      _frontFaceVertex[3].Tv= 1;
      _frontFaceVertex[3].Nx= 0;
      _frontFaceVertex[3].Ny= 0;
      _frontFaceVertex[3].Nz= -1;

      // Back face at Z=-100, laid out like the front face with the X values swapped.
      _backFaceVertex[0].X= _skyboxLength;
      _backFaceVertex[0].Y= _skyboxLength;
      _backFaceVertex[0].Z= -_skyboxLength;
      _backFaceVertex[0].Tu= 0;
      _backFaceVertex[0].Tv= 0;
      _backFaceVertex[0].Nx= 0;
      _backFaceVertex[0].Ny= 0;
      _backFaceVertex[0].Nz= -1;
      _backFaceVertex[1].X= -_skyboxLength;
      _backFaceVertex[1].Y= _skyboxLength;
      _backFaceVertex[1].Z= -_skyboxLength;
      _backFaceVertex[1].Tu= 1;
      _backFaceVertex[1].Tv= 0;
      _backFaceVertex[1].Nx= 0;
      _backFaceVertex[1].Ny= 0;
      _backFaceVertex[1].Nz= -1;
      _backFaceVertex[2].X= _skyboxLength;
      _backFaceVertex[2].Y= -_skyboxLength* 0.001f;          // Intentional slight grading.
      _backFaceVertex[2].Z= -_skyboxLength;
      _backFaceVertex[2].Tu= 0;
      _backFaceVertex[2].Tv= 1;
      _backFaceVertex[2].Nx= 0;
      _backFaceVertex[2].Ny= 0;
      _backFaceVertex[2].Nz= -1;
      _backFaceVertex[3].X= -_skyboxLength;
      _backFaceVertex[3].Y= -_skyboxLength* 0.001f;           // Intentional slight grading.
      _backFaceVertex[3].Z= -_skyboxLength;
      _backFaceVertex[3].Tu= 1;
      _backFaceVertex[3].Tv= 1;
      _backFaceVertex[3].Nx= 0;
      _backFaceVertex[3].Ny= 0;
      _backFaceVertex[3].Nz= -1;

      // A 1x1 bitmap gives each texture a single colour, so every Tu/Tv value set above samples
      // the same pixel.
      Bitmap skyBitmap= new Bitmap(1, 1);
      skyBitmap.SetPixel(0, 0, Color.SkyBlue);
      // One texture object is shared by five faces. The sky texture is created before the same
      // bitmap's pixel is set to green, so the order of these calls decides which face gets which
      // colour.
      _topFaceTexture= _leftFaceTexture= _rightFaceTexture= _frontFaceTexture= _backFaceTexture= Microsoft.DirectX.Direct3D.Texture.FromBitmap(_device, skyBitmap, Microsoft.DirectX.Direct3D.Usage.None, Microsoft.DirectX.Direct3D.Pool.Managed);
      skyBitmap.SetPixel(0, 0, Color.Green);
      _bottomFaceTexture= Microsoft.DirectX.Direct3D.Texture.FromBitmap(_device, skyBitmap, Microsoft.DirectX.Direct3D.Usage.None, Microsoft.DirectX.Direct3D.Pool.Managed);

      // The buffers live in Pool.Default while the textures use Pool.Managed. Each buffer gets a
      // Created handler that refills it whenever Direct3D re-creates it. The direct call right
      // after it fills the buffer the first time, since creating a buffer puts no vertex data into
      // it.
      _leftFaceVertexBuffer= new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured), 4, _device, Microsoft.DirectX.Direct3D.Usage.WriteOnly, Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.Format, Microsoft.DirectX.Direct3D.Pool.Default);
      _leftFaceVertexBuffer.Created+= new EventHandler(CopyLeftFaceVertexBuffer);
      CopyLeftFaceVertexBuffer(_leftFaceVertexBuffer, EventArgs.Empty);
      _rightFaceVertexBuffer= new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured), 4, _device, Microsoft.DirectX.Direct3D.Usage.WriteOnly, Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.Format, Microsoft.DirectX.Direct3D.Pool.Default);
      _rightFaceVertexBuffer.Created+= new EventHandler(CopyRightFaceVertexBuffer);
      CopyRightFaceVertexBuffer(_rightFaceVertexBuffer, EventArgs.Empty);
      _topFaceVertexBuffer= new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured), 4, _device, Microsoft.DirectX.Direct3D.Usage.WriteOnly, Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.Format, Microsoft.DirectX.Direct3D.Pool.Default);
      _topFaceVertexBuffer.Created+= new EventHandler(CopyTopFaceVertexBuffer);
      CopyTopFaceVertexBuffer(_topFaceVertexBuffer, EventArgs.Empty);
      _bottomFaceVertexBuffer= new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured), 4, _device, Microsoft.DirectX.Direct3D.Usage.WriteOnly, Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.Format, Microsoft.DirectX.Direct3D.Pool.Default);
      _bottomFaceVertexBuffer.Created+= new EventHandler(CopyBottomFaceVertexBuffer);
      CopyBottomFaceVertexBuffer(_bottomFaceVertexBuffer, EventArgs.Empty);
      _frontFaceVertexBuffer= new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured), 4, _device, Microsoft.DirectX.Direct3D.Usage.WriteOnly, Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.Format, Microsoft.DirectX.Direct3D.Pool.Default);
      _frontFaceVertexBuffer.Created+= new EventHandler(CopyFrontFaceVertexBuffer);
      CopyFrontFaceVertexBuffer(_frontFaceVertexBuffer, EventArgs.Empty);
      _backFaceVertexBuffer= new Microsoft.DirectX.Direct3D.VertexBuffer(typeof(Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured), 4, _device, Microsoft.DirectX.Direct3D.Usage.WriteOnly, Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.Format, Microsoft.DirectX.Direct3D.Pool.Default);
      _backFaceVertexBuffer.Created+= new EventHandler(CopyBackFaceVertexBuffer);
      CopyBackFaceVertexBuffer(_backFaceVertexBuffer, EventArgs.Empty);
    }

    /// <summary>
    /// Created handler for the left buffer: the sender is the buffer being refilled, and the whole
    /// four-vertex array is written from offset 0. The other five Copy methods do the same for
    /// their own faces.
    /// </summary>
    public void CopyLeftFaceVertexBuffer(object sender, EventArgs e) {
      Microsoft.DirectX.Direct3D.VertexBuffer buffer= (Microsoft.DirectX.Direct3D.VertexBuffer)sender;
      buffer.SetData(_leftFaceVertex, 0, 0);
    }

    public void CopyRightFaceVertexBuffer(object sender, EventArgs e) {
      Microsoft.DirectX.Direct3D.VertexBuffer buffer= (Microsoft.DirectX.Direct3D.VertexBuffer)sender;
      buffer.SetData(_rightFaceVertex, 0, 0);
    }

    public void CopyTopFaceVertexBuffer(object sender, EventArgs e) {
      Microsoft.DirectX.Direct3D.VertexBuffer buffer= (Microsoft.DirectX.Direct3D.VertexBuffer)sender;
      buffer.SetData(_topFaceVertex, 0, 0);
    }

    public void CopyBottomFaceVertexBuffer(object sender, EventArgs e) {
      Microsoft.DirectX.Direct3D.VertexBuffer buffer= (Microsoft.DirectX.Direct3D.VertexBuffer)sender;
      buffer.SetData(_bottomFaceVertex, 0, 0);
    }

    public void CopyFrontFaceVertexBuffer(object sender, EventArgs e) {
      Microsoft.DirectX.Direct3D.VertexBuffer buffer= (Microsoft.DirectX.Direct3D.VertexBuffer)sender;
      buffer.SetData(_frontFaceVertex, 0, 0);
    }

    public void CopyBackFaceVertexBuffer(object sender, EventArgs e) {
      Microsoft.DirectX.Direct3D.VertexBuffer buffer= (Microsoft.DirectX.Direct3D.VertexBuffer)sender;
      buffer.SetData(_backFaceVertex, 0, 0);
    }

    /// <summary>
    /// Binds the buffer to stream 0 and sets the vertex format and texture. It then draws two strip
    /// triangles starting at vertex 0, which uses exactly the four vertices each buffer holds.
    /// </summary>
    public void RenderFace(Microsoft.DirectX.Direct3D.VertexBuffer faceVertexBuffer, Microsoft.DirectX.Direct3D.Texture faceTexture) {
      _device.SetStreamSource(0, faceVertexBuffer, 0);
      _device.VertexFormat= Microsoft.DirectX.Direct3D.CustomVertex.PositionNormalTextured.Format;
      _device.SetTexture(0, faceTexture);
      _device.DrawPrimitives(Microsoft.DirectX.Direct3D.PrimitiveType.TriangleStrip, 0, 2);
    }
  }
}
