/*
 * Builds a screen-space rectangle as an immutable vertex buffer of four corners and an index
 * buffer of two triangles, then wraps both in an Overlay. If asked, it also creates an offscreen
 * half-float texture the same pixel size as the rectangle, which can be rendered into, sampled and
 * written by compute shaders. The constructor does all the work, and the public fields hold its
 * results.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace Prirerix.Engine
{
    public class Quad
    {
        public Overlay ov;
        public Texture2D tex;
        public RenderTargetView target;
        public ShaderResourceView view;

        struct Vertex { public Vector3 pos { get; set; } public Vector4 col { get; set; } public Vector2 uv { get; set; } }

        public Quad(Device device, string name, int x, int y, int w, int h, bool useRenderAsTarget = false)
        {
            int vCount = 4;
            int iCount = 6;
            Quad.Vertex[] vertices = new Quad.Vertex[vCount];
            // Y is negated so screen coordinates that grow downward become positions that grow
            // upward; e.g. x=10, y=20, w=100, h=50 gives corners (10,-20), (110,-20), (10,-70) and
            // (110,-70).
            vertices[0].pos = new Vector3(x, y * -1, 0);
            vertices[1].pos = new Vector3(x + w, y * -1, 0);
            vertices[2].pos = new Vector3(x, (y + h) * -1, 0);
            vertices[3].pos = new Vector3(x + w, (y + h) * -1, 0);
            // UV (0,0) sits on vertex 0, the top-left corner, so the texture is drawn upright with
            // no flip.
            vertices[0].uv = new Vector2(0, 0);
            vertices[1].uv = new Vector2(1, 0);
            vertices[2].uv = new Vector2(0, 1);
            vertices[3].uv = new Vector2(1, 1);
            // The top edge is red and the bottom edge black, giving a vertical color gradient when
            // no texture is sampled.
            vertices[0].col = new Vector4(1, 0, 0, 1);
            vertices[1].col = new Vector4(1, 0, 0, 1);
            vertices[2].col = new Vector4(0, 0, 0, 1);
            vertices[3].col = new Vector4(0, 0, 0, 1);
            // WriteRange writes the whole struct array, so Overlay.StripeSize times four must
            // cover four 36-byte Vertex structs (12 + 16 + 8 bytes); Position is reset so the
            // buffer reads from the start.
            var vertexStream = new DataStream(vCount * Overlay.StripeSize, true, true);
            vertexStream.WriteRange(vertices);
            vertexStream.Position = 0;

            var vertexBuffer = new SharpDX.Direct3D11.Buffer(device, vertexStream, (int)vertexStream.Length, ResourceUsage.Immutable, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            // The immutable buffer takes its data at creation, so the stream is no longer needed
            // afterwards.
            vertexStream.Dispose();

            // Two triangles share the edge 1-2: (0,1,2) covers the top-left half and (2,1,3) the
            // bottom-right, both with the same winding.
            int[] indices = { 0, 1, 2, 2, 1, 3 };

            // Four bytes per index because the indices are 32-bit ints.
            DataStream indicesStream = new DataStream(iCount * 4, true, true);
            indicesStream.WriteRange(indices);
            indicesStream.Position = 0;
            SharpDX.Direct3D11.Buffer indicesBuffer = new SharpDX.Direct3D11.Buffer(device, indicesStream, (int)indicesStream.Length, ResourceUsage.Immutable, BindFlags.IndexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            indicesStream.Dispose();

            this.ov = new Overlay(name, vCount, vertexBuffer, iCount, indicesBuffer);
            if (useRenderAsTarget)
            {
                // The texture is sized w×h to match the quad's pixel size, and the three bind
                // flags let it be drawn into, sampled and written through a UAV.
                tex = new Texture2D(device, new Texture2DDescription
                    {
                        ArraySize = 1,
                        BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                        CpuAccessFlags = CpuAccessFlags.None,
                        Format = Format.R16G16B16A16_Float,
                        Width = w,
                        Height = h,
                        MipLevels = 1,
                        OptionFlags = ResourceOptionFlags.None,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                    });
                target = new RenderTargetView(device, tex, new RenderTargetViewDescription
                {
                    Dimension = RenderTargetViewDimension.Texture2D,
                    Texture2D = new RenderTargetViewDescription.Texture2DResource
                    {
                        MipSlice = 0,
                    },
                });
                view = new ShaderResourceView(device, tex);
            }
        }
    }
}
