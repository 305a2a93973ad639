// Stand-in for SharpDX.DXGI (Windows' dxgi.dll is not on these machines): a swap chain that keeps its description and one back buffer, and presents nothing.
using System;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;

namespace SharpDX.DXGI
{
    public enum Format
    {
        Unknown = 0,
        R32G32B32A32_Float = 2,
        R32G32B32A32_SInt = 4,
        R32G32B32_Float = 6,
        R16G16B16A16_Float = 10,
        R32G32_Float = 16,
        R8G8B8A8_Typeless = 27,
        R8G8B8A8_UNorm = 28,
        R16G16_Typeless = 33,
        R16G16_Float = 34,
        R32_Typeless = 39,
        D32_Float = 40,
        R32_Float = 41,
        R32_UInt = 42,
        R16_Typeless = 53,
        D16_UNorm = 55,
        R16_UNorm = 56
    }

    [Flags]
    public enum Usage
    {
        ShaderInput = 16,
        RenderTargetOutput = 32,
        BackBuffer = 64,
        Shared = 128,
        ReadOnly = 256,
        DiscardOnPresent = 512,
        UnorderedAccess = 1024
    }

    [Flags]
    public enum SwapChainFlags
    {
        None = 0,
        AllowModeSwitch = 2
    }

    public enum SwapEffect
    {
        Discard = 0,
        Sequential = 1
    }

    [Flags]
    public enum WindowAssociationFlags
    {
        None = 0,
        IgnoreAll = 1
    }

    [Flags]
    public enum PresentFlags
    {
        None = 0
    }

    public struct SampleDescription
    {
        public int Count;
        public int Quality;

        public SampleDescription(int count, int quality)
        {
            Count = count;
            Quality = quality;
        }
    }

    public struct Rational
    {
        public int Numerator;
        public int Denominator;

        public Rational(int numerator, int denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }
    }

    public struct ModeDescription
    {
        public int Width;
        public int Height;
        public Rational RefreshRate;
        public Format Format;

        public ModeDescription(int width, int height, Rational refreshRate, Format format)
        {
            Width = width;
            Height = height;
            RefreshRate = refreshRate;
            Format = format;
        }
    }

    public struct SwapChainDescription
    {
        public ModeDescription ModeDescription;
        public SampleDescription SampleDescription;
        public Usage Usage;
        public int BufferCount;
        public IntPtr OutputHandle;
        public RawBool IsWindowed;
        public SwapEffect SwapEffect;
        public SwapChainFlags Flags;
    }

    public class SwapChain : IDisposable
    {
        private readonly Factory factory;

        internal SwapChain(Factory factory, Device device, SwapChainDescription description)
        {
            this.factory = factory;
            if (description.ModeDescription.Width == 0 || description.ModeDescription.Height == 0)
            {
                var control = System.Windows.Forms.Control.FromHandle(description.OutputHandle);
                var size = control != null ? control.ClientSize : new System.Drawing.Size(800, 600);
                if (description.ModeDescription.Width == 0)
                {
                    description.ModeDescription.Width = size.Width;
                }
                if (description.ModeDescription.Height == 0)
                {
                    description.ModeDescription.Height = size.Height;
                }
            }
            Description = description;
            BackBuffer = new Texture2D(device, new Texture2DDescription
            {
                Width = description.ModeDescription.Width,
                Height = description.ModeDescription.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = description.ModeDescription.Format,
                SampleDescription = description.SampleDescription,
                Usage = ResourceUsage.Default,
                BindFlags = (description.Usage & Usage.UnorderedAccess) != 0 ? BindFlags.RenderTarget | BindFlags.UnorderedAccess : BindFlags.RenderTarget
            });
        }

        /// <summary>The description it was made with, a zero width or height replaced by the window's.</summary>
        public SwapChainDescription Description { get; }

        internal Texture2D BackBuffer { get; }

        /// <summary>Returns the Factory that made this swap chain (null for any other type).</summary>
        public T GetParent<T>() where T : class
        {
            return factory as T;
        }

        /// <summary>
        /// This stub returns Ok without showing anything, whereas the real Present puts the back
        /// buffer on the window.
        /// </summary>
        public Result Present(int syncInterval, PresentFlags flags)
        {
            return Result.Ok;
        }

        /// <summary>
        /// Releases nothing in this stub, unlike SharpDX, where disposing releases the native swap
        /// chain.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Factory : IDisposable
    {
        internal Factory()
        {
        }

        /// <summary>
        /// Ignores both arguments here; the real method tells DXGI which window messages, such as
        /// Alt+Enter, it should handle for that window.
        /// </summary>
        public void MakeWindowAssociation(IntPtr windowHandle, WindowAssociationFlags flags)
        {
        }

        public void Dispose()
        {
        }
    }
}
