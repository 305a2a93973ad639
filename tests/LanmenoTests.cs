/*
 * Assembles model files in memory from typed, length-prefixed chunks, writes each one behind a
 * magic string and a total length, and loads it with Lanmeno3DFile on the shared device. The tests
 * cover three things: importing the node hierarchy whole, from a named node or under an object;
 * reading past chunks the reader does not use; and refusing a different magic or a vertex count
 * larger than the data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Prirerix.Engine;
using Prirerix.Loader.Resource;
using Xunit;

namespace Prirerix.Tests
{
    public class LanmenoTests
    {
        /// <summary>
        /// Unlike the 3D Studio chunks in AssetTests, the length counts only the body, not the 6
        /// header bytes.
        /// </summary>
        static byte[] Chunk(ushort type, byte[] body)
        {
            return BitConverter.GetBytes(type).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }

        static byte[] Floats(params float[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>
        /// A node with a one-triangle static mesh, followed by its marker (how many levels to go back up)
        /// </summary>
        static byte[] Node(ushort id, string name, byte marker, uint vertexCount = 3, byte[] chunk = null)
        {
            // The vertex data is always 27 floats, whatever vertexCount says, so a larger count
            // makes the reader run past the end of the file.
            var mesh = BitConverter.GetBytes(vertexCount).Concat(Floats(new float[9 * 3]))
                .Concat(BitConverter.GetBytes(1)).Concat(new byte[12]).Concat(BitConverter.GetBytes(0)).Concat(Floats(new float[6])).ToArray();
            // The optional extra chunk is placed after the ten floats and before the mesh chunk;
            // the third float, 5, is expected to become the node's translation Z.
            var body = BitConverter.GetBytes(id).Concat(BitConverter.GetBytes((ushort)name.Length)).Concat(Encoding.ASCII.GetBytes(name))
                .Concat(Floats(0, 0, 5, 0, 0, 0, 1, 1, 1, 1)).Concat(chunk ?? new byte[0]).Concat(Chunk(0x0101, mesh)).ToArray();
            return Chunk(0x0100, body).Concat(new[] { marker }).ToArray();
        }

        static Lanmeno3DFile File(string magic, params byte[][] nodes)
        {
            return Load(magic, Chunk(0x0400, nodes.SelectMany(n => n).ToArray()));
        }

        /// <summary>
        /// Loads a file of these chunks, and checks that the loader closed it again
        /// </summary>
        static Lanmeno3DFile Load(string magic, byte[] chunks)
        {
            var file = Path.Combine(Shared.TempFolder(), "model.lanmeno");
            System.IO.File.WriteAllBytes(file, Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(chunks.Length)).Concat(chunks).ToArray());
            var model = new Lanmeno3DFile(file, Shared.Device);
            // Opening with FileShare.None throws if the loader still holds the file open.
            System.IO.File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            return model;
        }

        /// <summary>
        /// Root holds Child (marker 0: the next node is its child; Child's 2 goes back to the top), then Other at the top
        /// </summary>
        static Lanmeno3DFile Model()
        {
            return File("MJ-12.03", Node(0, "Root", 0), Node(1, "Child", 2), Node(2, "Other", 1));
        }

        [Fact]
        public void ImportsTheHierarchyWholeFromANodeOrUnderAnObject()
        {
            var material = new Material { lightPower = 3 };

            var scene = new Scene();
            Model().importToScene(scene, material);
            var objects = scene.getAll<Renderable>();
            Assert.Equal(new[] { "Root", "Child", "Other" }, objects.Select(o => o.name));
            // Other's marker of 1 is expected to put it back at the top, so only Child has a
            // parent.
            Assert.Equal(new[] { null, "Root", null }, objects.Select(o => o.parent == null ? null : o.parent.name));
            Assert.Equal(3, objects[1].getComponent<Renderable>().material.lightPower);
            Assert.Equal(5, objects[0].local.TranslationVector.Z);

            scene = new Scene();
            // Importing from Root is expected to bring its subtree, Root and Child, but not Other.
            var root = Model().importNodeToScene("Root", scene, material);
            Assert.Equal(new[] { "Root", "Child" }, scene.getAll<Renderable>().Select(o => o.name));
            Assert.Equal("Root", root.name);

            var holder = new SceneObject("holder");
            // Only the named node is attached under holder, and the object returned is that same
            // child.
            var child = Model().importNodeToObject("Child", holder, material);
            Assert.Equal(new[] { "Child" }, holder.getChildren().Select(o => o.name));
            Assert.Same(holder.getChildren()[0], child);
        }

        [Fact]
        public void PassesOverWhatLightAndMaterialChunksHoldBeyondWhatItReads()
        {
            var materials = Chunk(0x1000, Chunk(0x1100, BitConverter.GetBytes((ushort)4).Concat(Encoding.ASCII.GetBytes("wood")).Concat(Floats(1, 1, 1)).ToArray()));
            // The mesh comes after both extra chunks, so reading its count of 3 shows the reader
            // resumed in the right place.
            var model = Load("MJ-12.03", materials.Concat(Chunk(0x0400, Node(0, "Lamp", 1, chunk: Chunk(0x0103, Floats(1, 1, 1))))).ToArray());
            Assert.Equal(3, model.getMesh("Lamp").vertexCount);
        }

        [Fact]
        public void RefusesAnotherMagicAndCountsThatOverrunTheFile()
        {
            // A file with another magic is expected to load without error but give no meshes and
            // import nothing.
            var other = File("MJ-11.00", Node(0, "Root", 1));
            var scene = new Scene();
            other.importToScene(scene, new Material());
            Assert.Empty(scene.getAll<Renderable>());
            Assert.Null(other.getMesh("Root"));

            // A count of one million against data for three vertices must throw
            // InvalidDataException rather than read past the file.
            Assert.Throws<InvalidDataException>(() => File("MJ-12.03", Node(0, "Root", 1, 1000000)));
        }
    }
}
