// Stand-in for SharpDX.D3DCompiler (Windows' d3dcompiler_47.dll is not on these machines): compiled shader bytes kept as they are, compiling nothing.
using System;
using System.IO;

namespace SharpDX.D3DCompiler
{
    public enum IncludeType
    {
        Local = 0,
        System = 1
    }

    public interface Include : ICallbackable
    {
        Stream Open(IncludeType type, string fileName, Stream parentStream);

        void Close(Stream stream);
    }

    public class ShaderBytecode : IDisposable
    {
        public ShaderBytecode(byte[] buffer)
        {
            Data = buffer;
        }

        public byte[] Data { get; }

        public static implicit operator byte[](ShaderBytecode shaderBytecode)
        {
            return shaderBytecode.Data;
        }

        public void Dispose()
        {
        }
    }
}
