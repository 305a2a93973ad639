/*
 * Holds a camera's view and projection matrices plus a depth-of-field vector, starting from an
 * identity view.
 */
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;

namespace Prirerix.Engine
{
    public sealed class Camera : IComponent
    {
        public Matrix view;
        public Matrix projection;
        public Vector4 DepthOfField { get; set; }

        public Camera()
        {
            this.view = Matrix.Identity;
            // 45° field of view, 1.6 aspect, near plane 1, far plane 10000.
            this.projection = Matrix.PerspectiveFovLH((float)Math.PI / 4, 1920f / 1200, 1, 10000);

            this.DepthOfField = new Vector4();
        }
    }
}
