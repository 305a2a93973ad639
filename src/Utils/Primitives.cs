using System.Linq;
using Prirerix.Engine;
using SharpDX;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Prirerix.Utils
{
	/// <summary>
	/// Builds simple static meshes
	/// </summary>
	public static class Primitives
	{
		/// <summary>
		/// A two-triangle plane in the XY plane from origin to origin + (width, height)
		/// </summary>
		public static StaticMesh Plane(Device device, Vector2 origin, float width, float height)
		{
			var vertices = new StaticMesh.Vertex[4];
			for (int i = 0; i < 4; i++)
			{
				vertices[i].position = new Vector3(origin.X + (i % 2) * width, origin.Y + (i / 2) * height, 0);
				vertices[i].thickness = 1;
				vertices[i].texCoord = new Vector2(i % 2, i / 2);
				vertices[i].normal = Vector3.UnitZ;
			}

			return Mesh(device, "plane", vertices, new[] { 0, 1, 2, 2, 1, 3 });
		}

		/// <summary>
		/// A static mesh over vertex and index buffers of the given triangles
		/// </summary>
		internal static StaticMesh Mesh(Device device, string name, StaticMesh.Vertex[] vertices, int[] indices)
		{
			Buffer vertexBuffer, indexBuffer;
			using (var vertexStream = DataStream.Create(vertices, true, false))
			using (var indexStream = DataStream.Create(indices, true, false))
			{
				vertexBuffer = new Buffer(device, vertexStream, (int)vertexStream.Length,
					ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
				indexBuffer = new Buffer(device, indexStream, (int)indexStream.Length,
					ResourceUsage.Default, BindFlags.IndexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
			}

			return new StaticMesh(name, vertices.Length, vertexBuffer, indices.Length, indexBuffer, vertices.Select(v => v.position).ToArray());
		}
	}
}
