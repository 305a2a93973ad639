/*
 * Builds and animates a timeline part: a flat textured ground, fifty pillars of six randomly
 * picked and tinted boxes, a point light, and a camera with a depth-of-field filter. The
 * constructor creates all objects and resources up front. Start adds them to the shared scene and
 * the post-process chain, and End removes the same objects and filter again. Update moves the
 * camera and light along Z as pos runs from 0 to 1 and slides the pillars. The seeded rnd field is
 * drawn from both here and in Update, so the layout and the recycling follow one fixed sequence.
 */
using System;

using SharpDX;
using SharpDX.Direct3D11;

using Prirerix.Loader;
using Prirerix.Loader.Resource;
using Prirerix.Engine;
using Prirerix.Player;
using Prirerix.PostProcess;
using Prirerix.Systems;
using Prirerix.Utils;


namespace Prirerix.Parts
{
    class BoxFly : Timeline
    {
        [ConsoleVariable("e_assetLoader")]
        public AssetLoader assetLoader { get; set; }

        [ConsoleVariable("r_device")]
        public Device device { get; set; }

        public System.Random rnd;

        private SceneObject light;
        private SceneObject camera;

        private SceneObject[] scenePillars;
        private SceneObject plane;
        private DOFFilter dofFilter;

        Scene scene;

        public BoxFly(Scene scene, double length) : base(length)
        {
            // assetLoader and device are read a few lines below, so binding this object's
            // ConsoleVariable properties has to come first.
            ConsoleSystem.SetBindings(this);

            this.scene = scene;
            rnd = new System.Random(103212);

            Texture2D heightMRaw  = assetLoader.GetAsset<Texture2D>("img/test2"),
                      texMRaw     = assetLoader.GetAsset<Texture2D>("img/wood");

            ShaderResourceView height = new ShaderResourceView(device, heightMRaw),
                               texture = new ShaderResourceView(device, texMRaw);

            Material planemat = new Material()
            {
                height = height, texture = texture, transparent = false,
                lightAmbient = 1.0f, lightDistortion = 1.285f, lightPower = 4.0f,
                lightScale = 2.0f, specularPower = 27.0f, subsurfaceColor = new Color3(1.0f, 1.0f, 1.0f)
            };
            plane = new SceneObject("groundplane");
            plane.addComponent(new Renderable()
            {
                mesh = Primitives.Plane(device, Vector2.Zero, 1000.0f, 12000.0f),
                material = planemat
            });
            // Rotating by -90 degrees about X lays the plane flat in XZ before it is shifted to z
            // 12000.
            plane.local =   Matrix.RotationAxis(Vector3.UnitX, (float)-Math.PI / 2)
                          * Matrix.Translation(new Vector3(-500.0f, 0.0f, 12000));


            Texture2D heightM  = assetLoader.GetAsset<Texture2D>("img/test2"),
                      texM     = assetLoader.GetAsset<Texture2D>("img/green");

            height = new ShaderResourceView(device, heightM);
            texture = new ShaderResourceView(device, texM);


            Lanmeno3DFile model = assetLoader.GetAsset<Lanmeno3DFile>("models/Boxes");

            Material boxmat = planemat;
            boxmat.height = height;
            boxmat.texture = texture;
            boxmat.lightDistortion = 0.285f;
            boxmat.specularPower = 127.0f;
            

            scenePillars = new SceneObject[50];
            for (int i = 0; i < scenePillars.Length; i++)
            {
                SceneObject pillar = new SceneObject("pillar");

                for (int j = 0; j < 6; j++)
                {
                    // Each box gets its own random tint before import; rnd.Next(8)+1 picks one of
                    // the nodes Box001 to Box008.
                    boxmat.subsurfaceColor = new Color3((float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)rnd.NextDouble());

                    SceneObject box = model.importNodeToObject("Box00"+(rnd.Next(8)+1), pillar, boxmat);
                    // Scaling comes first, then a random spin about Y, then a lift of j*25, so the
                    // six boxes stack at heights 0 to 125 inside the pillar.
                    box.local = Matrix.Scaling(0.25f, 0.25f, 0.25f) *
                                Matrix.RotationAxis(Vector3.UnitY, (float)(rnd.NextDouble()*Math.PI*2.0f)) *
                                Matrix.Translation(0.0f, (float)(j*25.0f), 0.0f);
                    box.parent = pillar;
                }
                // The starting x is 300 minus 0 to 24 steps of 25, giving -300 to 300. The
                // starting z is -3000 plus 0 to 11 steps of 100, giving -3000 to -1900, where the
                // camera begins.
                pillar.local.TranslationVector = new Vector3(300.0f - rnd.Next(0, 25)*25.0f, 0.0f, -3000.0f + rnd.Next(0, 12) * 100.0f);
                scenePillars[i] = pillar;
            }

            light = new SceneObject("light");
            light.addComponent(new PointLight(new Color3(1.0f,1.0f,1.0f), 150.0f));
            light.local = Matrix.Translation(new Vector3(0.0f, 0.0f, 400.0f));

            camera = new SceneObject("camera");
            camera.addComponent(new Camera()
            {
                projection = Matrix.PerspectiveFovLH((float)Math.PI / 3.0f, 16.0f/9.0f,
                                                     1.0f, 8000.0f),
                DepthOfField = new Vector4(-400.0f, 1200, 400.0f, 0.0f)
            });
            camera.local = Matrix.LookAtLH(new Vector3(0.0f, 100.0f, 0.0f),
                                           new Vector3(0.0f,   0.0f, 1000.0f),
                                           Vector3.UnitY);
            dofFilter = new DOFFilter(device, assetLoader);


        }

        public override void Start(double realTime)
        {
            for (int i = 0; i < scenePillars.Length; i++)
            {
                SceneObject pillar = scenePillars[i];
                scene.add(pillar);
            }
            scene.add(plane);
            scene.add(light);
            scene.add(camera);
            PostProcessSystem.AddFilter(10, dofFilter);

            scene.currentCamera = camera;
        }

        public override void Update(float pos, double realTime)
        {
            // target goes from z -3000 at pos 0 to z 0 at pos 1 and is used as the camera
            // position.
            Vector3 target = new Vector3(0.0f, 0.0f, -3000.0f * (1.0f - pos));
            for (int i = 0; i < scenePillars.Length; i++)
            {
                SceneObject pillar = scenePillars[i];
                // A pillar the camera has passed is moved 1200 ahead with a new x, but only in the
                // first half of the part; after that, passed pillars stay behind.
                if (target.Z > pillar.local.TranslationVector.Z && pos < 0.5f)
                {
                    pillar.local.TranslationVector = new Vector3(300.0f - rnd.Next(0, 25) * 25.0f, 0.0f, target.Z + 1200.0f);
                }
                Vector3 trans = pillar.local.TranslationVector;
                // Height follows the inverse of the distance ahead: at 1200 it is -250+20 = -230,
                // and at 100 it is -250+240 = -10. Pillars therefore rise as the camera nears them
                // and drop below -250 once they are behind it.
                trans.Y = -250 + 24000.0f / (pillar.local.TranslationVector.Z - target.Z);
                pillar.local.TranslationVector = trans;
            }
            // The camera aims at the light's position from the previous call, or z 400 on the
            // first call, because the light is moved only after this line.
            camera.local = Matrix.LookAtLH(target, light.local.TranslationVector,
                                                   Vector3.UnitY);
            light.local = Matrix.Translation(target + new Vector3(0.0f, 0.0f, 400.0f));
        }

        public override void End(double realTime)
        {
            for (int i = 0; i < scenePillars.Length; i++)
            {
                SceneObject pillar = scenePillars[i];
                scene.remove(pillar);
            }
            scene.remove(plane);
            scene.remove(light);
            scene.remove(camera);
            PostProcessSystem.Remove(dofFilter);
        }
    }
}
