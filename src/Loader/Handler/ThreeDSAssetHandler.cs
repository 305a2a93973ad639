/*
 * Reads a 3D Studio file chunk by chunk, appending every object's vertices, texture coordinates
 * and faces to shared lists. It then sums face normals into vertex normals and builds one static
 * mesh named after the file.
 */
using System.Collections.Generic;
using System.IO;
using Prirerix.Engine;
using Prirerix.Utils;
using SharpDX;
using SharpDX.Direct3D11;

namespace Prirerix.Loader.Handler
{
	/// <summary>
	/// Loads the triangles of a 3D Studio file's mesh objects into one static mesh
	/// </summary>
	class ThreeDSAssetHandler : IAssetHandler
	{
		private Device device;

		public ThreeDSAssetHandler(Device device)
		{
			this.device = device;
		}

		public object Handle(string filename)
		{
			var vertices = new List<StaticMesh.Vertex>();
			var indices = new List<int>();

			using (var br = new BinaryReader(File.OpenRead(filename)))
			{
				// Index of the current object's first vertex; faces and mapping coordinates count
				// from it.
				int meshStart = 0;
				while (br.BaseStream.Position < br.BaseStream.Length)
				{
					ushort chunk = br.ReadUInt16();
					// Chunk lengths include the 6-byte header, so chunkEnd is the chunk's start
					// plus its length: for a chunk at 100 with length 20, Position is 102 after
					// the id and chunkEnd is 120.
					long chunkEnd = br.BaseStream.Position - 2 + br.ReadUInt32();
					switch (chunk)
					{
						// Container chunks fall through without skipping, so their children are
						// read next.
						case 0x4D4D: // main
						case 0x3D3D: // editor
						case 0x4100: // triangle mesh
							break;
						case 0x4000: // object: its name, then its chunks
							while (br.ReadByte() != 0) { }
							break;
						case 0x4110: // vertex list
							meshStart = vertices.Count;
							for (int n = br.ReadUInt16(); n > 0; n--)
							{
								vertices.Add(new StaticMesh.Vertex() { position = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()), thickness = 1 });
							}
							break;
						case 0x4120: // face list: three indices and flags a face
							for (int n = br.ReadUInt16(); n > 0; n--)
							{
								for (int i = 0; i < 3; i++) indices.Add(meshStart + br.ReadUInt16());
								br.ReadUInt16();
							}
							// Skips the face list's sub-chunks.
							br.BaseStream.Position = chunkEnd;
							break;
						case 0x4140: // mapping coordinates
							for (int n = br.ReadUInt16(), i = meshStart; n > 0; n--, i++)
							{
								var vertex = vertices[i];
								vertex.texCoord = new Vector2(br.ReadSingle(), br.ReadSingle());
								vertices[i] = vertex;
							}
							break;
						default:
							br.BaseStream.Position = chunkEnd;
							break;
					}
				}
			}

			var mesh = vertices.ToArray();
			for (int i = 0; i < indices.Count; i += 3)
			{
				// The unnormalised cross product is twice the face's area, so larger faces weigh
				// more in each vertex normal.
				var normal = Vector3.Cross(mesh[indices[i + 1]].position - mesh[indices[i]].position, mesh[indices[i + 2]].position - mesh[indices[i]].position);
				for (int j = 0; j < 3; j++) mesh[indices[i + j]].normal += normal;
			}
			for (int i = 0; i < mesh.Length; i++) mesh[i].normal.Normalize();

			return Primitives.Mesh(device, Path.GetFileNameWithoutExtension(filename), mesh, indices.ToArray());
		}
	}
}
