/*
 * Parses a chunked binary model file and turns its node hierarchy into scene objects. The
 * constructor does all the reading: it checks an 8-byte signature, then walks tagged chunks (a
 * ushort type and a uint size) holding hierarchy nodes, per-node animation frames and material
 * names, and skips any tag it does not handle by seeking past its size. Meshes inside nodes become
 * GPU vertex and index buffers on the given device as they are read. The import methods run later
 * over the stored node list, using each node's trailing marker byte to rebuild parent links.
 * Signature mismatch leaves every list empty.
 */
using SharpDX;
using SharpDX.Direct3D11;
using System;
using Buffer = SharpDX.Direct3D11.Buffer;
using Texture2D = SharpDX.Direct3D11.Texture2D;
using System.Text;
using System.IO;
using Prirerix.Engine;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Prirerix.Loader.Resource
{
    public sealed class Lanmeno3DFile
    {
        /// <summary>
        /// One keyframe of a node: the same position, rotation and scale triple that hierarchy
        /// nodes store, read by readAnimationData.
        /// </summary>
        struct AnimationData
        {
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }

        /// <summary>
        /// Tag values matched against the ushort read in front of every chunk; any value not
        /// handled at a given nesting level is skipped by size.
        /// </summary>
        enum Chunk : ushort
        {
            Node        = 0x0100,
            StaticMesh  = 0x0101,
            SkinnedMesh = 0x0102,
            Joint       = 0x0102,
            Light       = 0x0103,
            Camera      = 0x0104,

            Layer       = 0x0200,
            NodeAnimation = 0x0201,

            Hierarchy   = 0x0400,

            Animation   = 0x0800,

            Materials   = 0x1000,
            Material    = 0x1100
        };

        /// <summary>
        /// One node as read from the hierarchy chunk, in file order; the flags record which
        /// sub-chunks were seen, and mesh is set only when a mesh sub-chunk was read.
        /// </summary>
        struct HierarchyNode
        {
            /// <summary>
            /// Number of levels to climb back up the parent chain after this node during import; 0
            /// makes the next node its child.
            /// </summary>
            public uint marker;
            public uint id;
            public string name;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
            public bool isMesh;
            public bool isJoint;
            public bool isLight;
            public bool isCamera;
            public IMesh mesh;
        }
        /// <summary>
        /// Frames for one node from one animation layer, paired with the fps value read at the
        /// start of the enclosing animation chunk.
        /// </summary>
        struct NodeAnimation
        {
            public float fps;
            public AnimationData[] frameData;
        }

        /// <summary>
        /// Every mesh created while reading nodes, searched by name in getMesh.
        /// </summary>
        List<IMesh> meshes;
        List<HierarchyNode> nodes;
        List<string> materials;
        /// <summary>
        /// Keyed by node id; a list per id because each layer that animates the node adds one
        /// entry.
        /// </summary>
        Dictionary<uint, List<NodeAnimation>> nodeAnimations;

        /// <summary>
        /// Lists are created before the signature check so a rejected file still leaves an object
        /// whose methods see empty collections.
        /// </summary>
        public Lanmeno3DFile(string filename,Device dev)
        {
            meshes = new List<IMesh>();
            nodes = new List<HierarchyNode>();
            materials = new List<string>();
            nodeAnimations = new Dictionary<uint, List<NodeAnimation>>();

            
            using FileStream fs = new FileStream(filename, FileMode.Open);
            byte[] magic = new byte[8];
            fs.Read(magic, 0, 8);

            // The first 8 bytes must spell this exact ASCII signature; otherwise the file is
            // logged and the constructor returns without reading further.
            if (Encoding.ASCII.GetString(magic) != "MJ-12.03")
            {
                Console.WriteLine("Unsupported lanmeno file: {0}, {1}", Encoding.ASCII.GetString(magic), filename);
                return;
            }

            // Strings are not read through this reader's UTF-8 setting: Read<string> decodes its
            // bytes as ASCII.
            BinaryReader br = new BinaryReader(fs, Encoding.UTF8);

            uint length = Read<uint>(br);
            // Absolute end of the chunk data, e.g. after the 8-byte signature and 4-byte length
            // the position is 12, so a length of 500 ends at 512.
            uint chunkEnd = (uint)br.BaseStream.Position + length;

            while (br.BaseStream.Position < chunkEnd)
            {
                ushort chunkType = Read<ushort>(br);
                uint chunkSize = Read<uint>(br);
                // Absolute end of this top-level chunk; the hierarchy, animation and material
                // loops read sub-chunks until they reach it.
                uint tempChunkEnd = (uint)br.BaseStream.Position + chunkSize;
                if (chunkType == (ushort)Chunk.Hierarchy)
                {
                    while (br.BaseStream.Position < tempChunkEnd)
                    {
                        ushort innerChunkType = Read<ushort>(br);
                        uint innerChunkSize = Read<uint>(br);
                        uint innerChunkEnd = (uint)br.BaseStream.Position + innerChunkSize;
                        if (innerChunkType == (ushort)Chunk.Node)
                        {
                            // Stored ids are 16 bits in the file, widened into the uint field.
                            ushort id = Read<ushort>(br);
                            string name = Read<string>(br);
                            // After the id and name come ten floats: position x,y,z, rotation
                            // x,y,z,w, scale x,y,z.
                            HierarchyNode node = new HierarchyNode() {
                                id = id,
                                name = name,
                                marker = 0,
                                position = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br)),
                                rotation = new Quaternion(Read<float>(br), Read<float>(br), Read<float>(br), Read<float>(br)),
                                scale = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br)),
                                isMesh = false,
                                isJoint = false,
                                isLight = false,
                                isCamera = false,
                                mesh = null
                            };

                            // Node sub-chunks follow until the node's declared end; mesh readers
                            // consume their own data instead of seeking, so they must leave the
                            // reader exactly at the next sub-chunk header.
                            while (br.BaseStream.Position < innerChunkEnd)
                            {
                                ushort nodeChunkType = Read<ushort>(br);
                                uint nodeChunkSize = Read<uint>(br);
                                if (nodeChunkType == (ushort)Chunk.StaticMesh)
                                {
                                    node.isMesh = true;
                                    node.mesh = readStaticMesh(dev, br, name);
                                    meshes.Add(node.mesh);
                                }
                                else if (nodeChunkType == (ushort)Chunk.SkinnedMesh)
                                {
                                    node.isMesh = true;
                                    node.mesh = readSkinnedMesh(dev, br, name);
                                    meshes.Add(node.mesh);
                                }
                                else if (nodeChunkType == (ushort)Chunk.Joint)
                                {
                                    node.isJoint = true;
                                }
                                else if (nodeChunkType == (ushort)Chunk.Light)
                                {
                                    node.isLight = true;
                                    // Light and camera contents are not parsed; only the flag is
                                    // kept and the data skipped.
                                    br.BaseStream.Seek(nodeChunkSize, SeekOrigin.Current);
                                }
                                else if (nodeChunkType == (ushort)Chunk.Camera)
                                {
                                    node.isCamera = true;
                                    br.BaseStream.Seek(nodeChunkSize, SeekOrigin.Current);
                                }
                                else
                                {
                                    br.BaseStream.Seek(nodeChunkSize, SeekOrigin.Current);
                                }
                            }

                            // The marker byte lies just past the node chunk's declared size, so it
                            // is read only after the sub-chunk loop ends.
                            node.marker = Read<byte>(br);
                            nodes.Add(node);
                        }
                        else
                        {
                            br.BaseStream.Seek(innerChunkSize, SeekOrigin.Current);

                            // Other hierarchy entries also carry a trailing marker byte; it is
                            // read and dropped so the next entry's header is read at the right
                            // offset.
                            byte marker = Read<byte>(br);
                        }
                    }
                }
                else if (chunkType == (ushort)Chunk.Animation)
                {
                    // One frame rate per animation chunk, shared by every node animation in all of
                    // its layers.
                    float fps = Read<float>(br);

                    while (br.BaseStream.Position < tempChunkEnd)
                    {
                        ushort innerChunkType = Read<ushort>(br);
                        uint innerChunkSize = Read<uint>(br);
                        uint innerChunkEnd = (uint)br.BaseStream.Position + innerChunkSize;
                        if (innerChunkType == (ushort)Chunk.Layer)
                        {
                            while (br.BaseStream.Position < innerChunkEnd)
                            {
                                ushort nodeChunkType = Read<ushort>(br);
                                uint nodeChunkSize = Read<uint>(br);
                                uint nodeChunkEnd = (uint)br.BaseStream.Position + nodeChunkSize;
                                if (nodeChunkType == (ushort)Chunk.NodeAnimation)
                                {
                                    ushort nodeID = Read<ushort>(br);
                                    // Each frame is ten floats (3 position, 4 rotation, 3 scale) =
                                    // 40 bytes, so 30 frames require 1200 bytes left in the file.
                                    uint frameCount = ReadCount(br, 10 * sizeof(float));

                                    AnimationData[] frameData = new AnimationData[frameCount];
                                    for (uint i = 0; i < frameCount; ++i)
                                    {
                                        frameData[i] = readAnimationData(br);
                                    }

                                    NodeAnimation nodeAnimation = new NodeAnimation() {
                                        fps = fps,
                                        frameData = frameData
                                    };

                                    // The first animation seen for a node creates its list; later
                                    // layers append, so list order follows layer order in the
                                    // file.
                                    if (!nodeAnimations.ContainsKey(nodeID) || nodeAnimations[nodeID] == null)
                                    {
                                        nodeAnimations[nodeID] = new List<NodeAnimation>();
                                    }

                                    nodeAnimations[nodeID].Add(nodeAnimation);
                                }
                                else
                                {
                                    br.BaseStream.Seek(nodeChunkSize, SeekOrigin.Current);
                                }
                            }
                        }
                        else
                        {
                            br.BaseStream.Seek(innerChunkSize, SeekOrigin.Current);
                        }
                    }
                }
                else if (chunkType == (ushort)Chunk.Materials)
                {
                    while (br.BaseStream.Position < tempChunkEnd)
                    {
                        ushort innerChunkType = Read<ushort>(br);
                        uint innerChunkSize = Read<uint>(br);
                        uint innerChunkEnd = (uint)br.BaseStream.Position + innerChunkSize;
                        if (innerChunkType == (ushort)Chunk.Material)
                        {
                            string materialName = Read<string>(br);
                            materials.Add(materialName);
                            // Seeking to the absolute end skips anything stored after the name in
                            // a material entry.
                            br.BaseStream.Seek(innerChunkEnd, SeekOrigin.Begin);
                        }
                        else
                        {
                            br.BaseStream.Seek(innerChunkSize, SeekOrigin.Current);
                        }
                    }
                }
                else
                {
                    br.BaseStream.Seek(chunkSize, SeekOrigin.Current);
                }



            }
        }

        /// <summary>
        /// Reads, in fixed order, the vertex stripes, triangle indices, joint map, joint records,
        /// joint name entries and a bounding box, leaving the reader just after the box, and
        /// uploads vertices and indices to new GPU buffers.
        /// </summary>
        SkinnedMesh readSkinnedMesh(Device dev, BinaryReader br, string name) {
            uint vertexCount = ReadCount(br, SkinnedMesh.StripeSize);
            // Raw vertex bytes are copied unchanged into the GPU staging stream; the layout is
            // defined by SkinnedMesh.StripeSize.
            DataStream ds = new DataStream((int)(vertexCount * SkinnedMesh.StripeSize), true, true);
            byte[] vertexData = br.ReadBytes((int)vertexCount * SkinnedMesh.StripeSize);
            ds.Write(vertexData, 0, vertexData.Length);
            Vector3[] vertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; ++i)
            {
                // Each stripe starts with x, y, z floats; vertex i's position is at bytes
                // i*StripeSize, +4 and +8, kept as a CPU-side copy for the mesh.
                vertices[i] = new Vector3(BitConverter.ToSingle(vertexData, i * SkinnedMesh.StripeSize),
                    BitConverter.ToSingle(vertexData, i * SkinnedMesh.StripeSize + 4),
                    BitConverter.ToSingle(vertexData, i * SkinnedMesh.StripeSize + 8));
            }
            
            // Counted in triangles of three 32-bit indices (12 bytes each); e.g. 2 triangles read
            // 24 bytes and hand 6 indices to the mesh.
            uint indexCount = ReadCount(br, 3 * 4);
            DataStream indices = new DataStream((int)indexCount * 3 * 4, true, true);
            byte[] indexData = br.ReadBytes((int)indexCount * 3 * 4);
            indices.Write(indexData, 0, indexData.Length);

            uint jointMapCount = ReadCount(br, sizeof(ushort));
            
            ushort[] jointMap = new ushort[jointMapCount];
            for (int i = 0; i < jointMapCount; ++i)
            {
                jointMap[i] = Read<ushort>(br);
            }

            // Each joint record is a ushort parent index plus ten floats, 2 + 40 = 42 bytes.
            uint jointCount = ReadCount(br, sizeof(ushort) + 10 * sizeof(float));
            Matrix[] invBindPose = new Matrix[jointCount];
            for (int i = 0; i < jointCount; ++i)
            {
                ushort parentJoint = Read<ushort>(br);
                Vector3 position = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));
                Quaternion rotation = new Quaternion(Read<float>(br), Read<float>(br), Read<float>(br), Read<float>(br));
                Vector3 scale = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));

                // SharpDX multiplies row vectors, so this product applies scale first, then
                // rotation, then translation; the stored transform goes into invBindPose as read.
                invBindPose[i] = Matrix.Scaling(scale) * Matrix.RotationQuaternion(rotation) * Matrix.Translation(position);
                
            }
            uint jointNameCount = ReadCount(br, sizeof(ushort));
            for (uint i = 0; i < jointNameCount; ++i)
            {
                // These entries must still be read so the bounding box after them starts at the
                // right offset.
                ushort jointName = Read<ushort>(br);
            }

            Vector3 boxMin = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));
            Vector3 boxMax = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));

           
            // Writing left both streams at their end; rewinding makes each buffer be filled from
            // the first byte.
            indices.Position = 0;
            ds.Position = 0;
            

            Buffer vertexBuffer = new Buffer(dev, ds, (int)ds.Length,
                ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            Buffer indexBuffer = new Buffer(dev, indices, (int)indices.Length,
                ResourceUsage.Default, BindFlags.IndexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            // The Default-usage buffers take their initial contents at creation, so the staging
            // streams can be released right after.
            ds.Dispose();
            indices.Dispose();

            return new SkinnedMesh(name, (int)vertexCount, vertexBuffer, (int)indexCount * 3, indexBuffer, jointMap, invBindPose, vertices);
        }       

        AnimationData readAnimationData(BinaryReader br)
        {
            Vector3 position = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));
            Quaternion rotation = new Quaternion(Read<float>(br), Read<float>(br), Read<float>(br), Read<float>(br));
            Vector3 scale = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));

            return new AnimationData() { position = position, rotation = rotation, scale = scale };
        }

        /// <summary>
        /// Same layout as the skinned reader but without joint records or joint names: vertex
        /// stripes, triangle indices, joint map entries and bounding box, with the map only read
        /// past.
        /// </summary>
        StaticMesh readStaticMesh(Device dev, BinaryReader br, string name) {
            uint vertexCount = ReadCount(br, StaticMesh.StripeSize);
            DataStream ds = new DataStream((int)(vertexCount * StaticMesh.StripeSize), true, true);
            byte[] vertexData = br.ReadBytes((int)vertexCount * StaticMesh.StripeSize);
            ds.Write(vertexData, 0, vertexData.Length);
            Vector3[] vertices = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; ++i)
            {
                vertices[i] = new Vector3(BitConverter.ToSingle(vertexData, i * StaticMesh.StripeSize),
                    BitConverter.ToSingle(vertexData, i * StaticMesh.StripeSize + 4),
                    BitConverter.ToSingle(vertexData, i * StaticMesh.StripeSize + 8));
            }

            // Triangle count of 32-bit indices, 12 bytes per triangle; the mesh receives
            // indexCount * 3 indices.
            uint indexCount = ReadCount(br, 3 * 4);
            DataStream indices = new DataStream((int)indexCount * 3 * 4, true, true);
            byte[] indexData = br.ReadBytes((int)indexCount * 3 * 4);
            indices.Write(indexData, 0, indexData.Length);

            uint jointMapCount = ReadCount(br, sizeof(ushort));
            for (int i = 0; i < jointMapCount; ++i)
            {
                ushort jointName = Read<ushort>(br);
            }


            Vector3 boxMin = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));
            Vector3 boxMax = new Vector3(Read<float>(br), Read<float>(br), Read<float>(br));


            indices.Position = 0;
            ds.Position = 0;


            Buffer vertexBuffer = new Buffer(dev, ds, (int)ds.Length,
                ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            Buffer indexBuffer = new Buffer(dev, indices, (int)indices.Length,
                ResourceUsage.Default, BindFlags.IndexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            ds.Dispose();
            indices.Dispose();

            return new StaticMesh(name, (int)vertexCount, vertexBuffer, (int)indexCount * 3, indexBuffer, vertices);
        }

        /// <summary>
        /// Rebuilds the whole node list under the scene; nodes are in depth-first order. For
        /// markers A=0, B=1, C=2: A is a root, B becomes A's child and climbing 1 returns to A, C
        /// becomes A's child and climbing 2 reaches null, so the next node is a new root.
        /// </summary>
        public void importToScene(Scene scene, Material defaultMaterial)
        {
            SceneObject parent = null;
            SceneObject newObject;

            foreach (HierarchyNode node in nodes)
            {
                newObject = new SceneObject(node.name);
                // Local transform built in the same scale, rotation, translation order as the
                // joint poses.
                newObject.local = Matrix.Scaling(node.scale) * Matrix.RotationQuaternion(node.rotation) * Matrix.Translation(node.position);
                
                if (parent != null)
                {
                    newObject.parent = parent;
                }
                else
                {
                    // Only nodes without a current parent are added to the scene directly; the
                    // others are linked through their parent property.
                    scene.add(newObject);
                }
                parent = newObject;




                if (node.isCamera)
                {
                    newObject.addComponent<Camera>();
                }
                if (node.isJoint)
                {
                    Console.WriteLine("Joint");
                }
                if (node.isLight)
                {
                    newObject.addComponent<PointLight>();
                }
                if (node.isMesh)
                {

                    // Every mesh gets the caller's default material; material names read from the
                    // file play no part here.
                    Renderable mr = new Renderable() { mesh = node.mesh, material = defaultMaterial };
                    newObject.addComponent<Renderable>(mr);
                }

                // Climbs marker levels up the chain, stopping early if it reaches a root.
                for (int i = (int)node.marker; i-- > 0 && parent != null; )
                {
                    parent = parent.parent;
                }

            }


        }
        /// <summary>
        /// Imports one subtree: starts at the first node whose name matches, adds that node to the
        /// scene as a root and returns it, and stops once the markers climb back above it. Returns
        /// null when no name matches.
        /// </summary>
        public SceneObject importNodeToScene(string nodeName, Scene scene, Material defaultMaterial)
        {
            SceneObject parent = null;
            bool go = false;
            SceneObject toreturn = null;
            SceneObject newObject;

            foreach (HierarchyNode node in nodes)
            {
                if (node.name == nodeName)
                {
                    // Once set, import continues for every following node regardless of name until
                    // the break.
                    go = true;
                }

                if (go)
                {
                    newObject = new SceneObject(node.name);
                    newObject.local = Matrix.Scaling(node.scale) * Matrix.RotationQuaternion(node.rotation) * Matrix.Translation(node.position);

                    if (parent != null)
                    {
                        newObject.parent = parent;
                    }
                    else
                    {
                        scene.add(newObject);
                        toreturn = newObject;
                    }
                    parent = newObject;

                    if (node.isCamera)
                    {
                        newObject.addComponent<Camera>();
                    }
                    if (node.isJoint)
                    {
                        Console.WriteLine("Joint");
                    }
                    if (node.isLight)
                    {
                        newObject.addComponent<PointLight>();
                    }
                    if (node.isMesh)
                    {
                        Renderable mr = new Renderable() { mesh = node.mesh, material = defaultMaterial };
                        newObject.addComponent<Renderable>(mr);
                    }

                    for (int i = (int)node.marker; i-- > 0 && parent != null; )
                    {
                        parent = parent.parent;
                    }

                    // Reaching null means the climb left the subtree's root, so the remaining
                    // nodes belong elsewhere.
                    if (parent == null)
                        break;
                }
            }
            return toreturn;
        }

        /// <summary>
        /// Like importNodeToScene, but the subtree is attached under parentObject instead of the
        /// scene, and import stops when the markers climb back to parentObject.
        /// </summary>
        public SceneObject importNodeToObject(string nodeName, SceneObject parentObject, Material defaultMaterial)
        {
            SceneObject parent = parentObject;
            bool go = false;
            SceneObject toreturn = null;
            SceneObject newObject;

            foreach (HierarchyNode node in nodes)
            {
                if (node.name == nodeName)
                {
                    go = true;
                }

                if (go)
                {
                    newObject = new SceneObject(node.name);
                    newObject.local = Matrix.Scaling(node.scale) * Matrix.RotationQuaternion(node.rotation) * Matrix.Translation(node.position);

                    newObject.parent = parent;
                    // Only the node attached directly under parentObject is the subtree root; with
                    // the break below, that is the first imported node.
                    if (parent == parentObject)
                    {
                        toreturn = newObject;
                    }
                    parent = newObject;

                    if (node.isCamera)
                    {
                        newObject.addComponent<Camera>();
                    }
                    if (node.isJoint)
                    {
                        Console.WriteLine("Joint");
                    }
                    if (node.isLight)
                    {
                        newObject.addComponent<PointLight>();
                    }
                    if (node.isMesh)
                    {
                        Renderable mr = new Renderable() { mesh = node.mesh, material = defaultMaterial };
                        newObject.addComponent<Renderable>(mr);
                    }

                    for (int i = (int)node.marker; i-- > 0 && parent != null; )
                    {
                        parent = parent.parent;
                    }

                    // Climbing back to parentObject means the subtree is complete.
                    if (parent == parentObject)
                        break;
               
                    
                }
            }
            return toreturn;
        }

        /// <summary>
        /// Linear search; the first mesh whose name matches wins, null when none does.
        /// </summary>
        public IMesh getMesh(string name)
        {
            foreach (IMesh mesh in meshes)
            {
                if (mesh.name == name)
                {
                    return mesh;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Reads a uint element count and checks that count * elementSize bytes still remain, e.g.
        /// 1000 elements of 40 bytes need 40000; the result is later cast to int for allocations,
        /// hence the int.MaxValue bound.
        /// </summary>
        private uint ReadCount(BinaryReader br, long elementSize)
        {
            uint count = Read<uint>(br);
            long remaining = br.BaseStream.Length - br.BaseStream.Position;
            // The count is widened to long before multiplying, so a large uint count cannot wrap
            // the product.
            long total = count * elementSize;
            if (total > remaining || total > int.MaxValue)
            {
                throw new InvalidDataException("Element count exceeds the data in the file");
            }
            return count;
        }

        /// <summary>
        /// Reads one value of a supported type from raw bytes; with count left at -1 the byte
        /// length comes from the type, and BitConverter decodes numbers in the machine's byte
        /// order.
        /// </summary>
        private T Read<T>(BinaryReader br, int count = -1) {
            Type t = typeof(T);
            if (count == -1)
            {
                if (t == typeof(string))
                {
                    // Strings carry a ushort length prefix, then that many bytes.
                    count = Read<ushort>(br);
                }
                else if (t == typeof(bool))
                {
                    count = 1;
                }
                else
                {
                    // Fixed-size numeric types take their marshalled size, e.g. 4 bytes for float
                    // and uint, 2 for ushort.
                    count = Marshal.SizeOf(t);
                }
            }

            // ReadBytes returns fewer bytes at end of stream; the BitConverter calls and buf[0]
            // then throw instead of returning a value.
            byte[] buf = br.ReadBytes(count);
            object o = null;
            if (t == typeof(string))
            {
                o = Encoding.ASCII.GetString(buf);
            }
            else if (t == typeof(byte[]))
            {
                o = buf;
            }
            else if (t == typeof(byte))
            {
                o = buf[0];
            }
            else if (t == typeof(int))
            {
                o = BitConverter.ToInt32(buf, 0);
            }
            else if (t == typeof(uint))
            {
                o = BitConverter.ToUInt32(buf, 0);
            }
            else if (t == typeof(short))
            {
                o = BitConverter.ToInt16(buf, 0);
            }
            else if (t == typeof(ushort))
            {
                o = BitConverter.ToUInt16(buf, 0);
            }
            else if (t == typeof(float))
            {
                o = BitConverter.ToSingle(buf, 0);
            }
            else if (t == typeof(double))
            {
                o = BitConverter.ToDouble(buf, 0);
            }
            else if (t == typeof(bool))
            {
                o = (buf[0] > 0);
            }
            else
            {
                throw new System.ArgumentException("Unsupported datatype");
            }

            return (T)o;
        }
    }
}
