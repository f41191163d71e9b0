// Stand-in of the game's API for building and running the plug-in without the game; stores state, draws nothing.
// Renderer, HUD and GUI calls accept their arguments and draw nothing. The renderer members that the
// camera feed finds by reflection and patches exist here, kept out of line so patches install.
using System.Reflection;
using System.Runtime.CompilerServices;
using SharpDX.DXGI;
using VRage.Render.Scene;
using VRage.Render11.Resources;
using VRage.Utils;
using VRageMath;
using VRageRender.Messages;

namespace VRage.Utils
{
    public enum MyGuiDrawAlignEnum { HORISONTAL_LEFT_AND_VERTICAL_TOP, HORISONTAL_CENTER_AND_VERTICAL_BOTTOM, TOP_LEFT = HORISONTAL_LEFT_AND_VERTICAL_TOP }
}

namespace VRageRender
{
    /// <summary>HUD calls are kept for the current frame (MySandboxGame.Step starts a new one), so a host can see what would be drawn.</summary>
    public static class MyRenderProxy
    {
        public readonly record struct Drawn(string Kind, Vector2 Position, string Text, Color Color);
        public static List<Drawn> Frame { get; } = new();
        public static void DebugDrawLine2D(Vector2 pointFrom, Vector2 pointTo, Color colorFrom, Color colorTo, Matrix? projection = null, bool depthRead = false) =>
            Frame.Add(new("line", pointFrom, "", colorFrom));
        public static void DebugDrawText2D(Vector2 screenCoord, string text, Color color, float scale, MyGuiDrawAlignEnum align = MyGuiDrawAlignEnum.HORISONTAL_LEFT_AND_VERTICAL_TOP, bool persistent = false) =>
            Frame.Add(new("text", screenCoord, text, color));
        public static void DrawSprite(string texture, ref RectangleF destination, RectangleF? sourceRectangle, Color color, float rotation,
            bool ignoreBounds = false, bool waitTillLoaded = true, string? targetTexture = null, Vector2? rightVector = null, float depth = 0) =>
            Frame.Add(new("sprite", new Vector2(destination.X, destination.Y), texture, color));
    }

    public class MyBillboard
    {
        public Vector4 Color;
        public float ColorIntensity = 1;
    }

    public static class MyRender11
    {
        static MyRenderMessageSetCameraViewMatrix? camera;
        static long frames;
        /// <summary>
        /// Fixed at 1280x720, whereas the game reports the current render resolution.
        /// </summary>
        public static Vector2I ResolutionI { get; } = new(1280, 720);
        /// <summary>
        /// Always null here, since the game's value is the Direct3D device and none exists in this
        /// stub.
        /// </summary>
        public static object? DeviceInstance => null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupCameraMatrices(MyRenderMessageSetCameraViewMatrix message) => camera = message;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawScene() => frames++;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawGameScene(IRtvBindable renderTarget, out IBorrowedRtvTexture? debugAmbientOcclusion) { debugAmbientOcclusion = null; }
        static readonly Sandbox.Game.Gui.MyGuiScreenHudSpace hud = new();
        // The render thread's frame: takes the main camera, draws the scene, then the HUD screen over it.
        internal static void Frame()
        {
            MyRenderProxy.Frame.Clear();
            var camera = Sandbox.Game.World.MySector.MainCamera;
            if (camera == null) return;
            SetupCameraMatrices(new MyRenderMessageSetCameraViewMatrix { ViewMatrix = camera.ViewMatrix, ProjectionMatrix = Matrix.CreatePerspectiveFieldOfView(camera.FieldOfView, ResolutionI.X / (float)ResolutionI.Y, 0.05f, 1e6f),
                FOV = camera.FieldOfView, FOVForSkybox = camera.FieldOfView, NearPlane = 0.05f, FarPlane = 1e6f, FarFarPlane = 1e7f, CameraPosition = camera.WorldMatrix.Translation });
            DrawScene();
            hud.Draw();
        }
    }

    public static class MyBillboardRenderer
    {
        static readonly List<MyBillboard> frame = new();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnFrameStart() => frame.Clear();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MyBillboard AddBillboardOnce() { var b = new MyBillboard(); frame.Add(b); return b; }
    }

    public static class MyFlareRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Draw(Sandbox.RenderDirect.ActorComponents.MyLightComponent light, Vector3D cameraPosition, float intensity) { if (light.Owner == null) return; }
    }
}

namespace VRageRender.Messages
{
    public class MyRenderMessageSetCameraViewMatrix
    {
        public MatrixD ViewMatrix { get; set; }
        public Matrix ProjectionMatrix { get; set; }
        public Matrix ProjectionFarMatrix { get; set; }
        public float FOV { get; set; }
        public float FOVForSkybox { get; set; }
        public float NearPlane { get; set; }
        public float FarPlane { get; set; }
        public float FarFarPlane { get; set; }
        public Vector3D CameraPosition { get; set; }
        public int LastMomentUpdateIndex { get; set; }
        public bool Smooth { get; set; }
        public float ProjectionOffsetX { get; set; }
        public float ProjectionOffsetY { get; set; }
        public float UpdateTime { get; set; }
    }
}

namespace VRage.Render.Scene
{
    public interface IMyActor
    {
        uint ID { get; }
    }

    public class MyActor : IMyActor
    {
        public uint ID { get; }
        public List<IMyActor> Children { get; } = new();
        public bool IsDestroyed { get; set; }
        public bool IsVisible { get; private set; } = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisibility(bool visible) => IsVisible = visible;
    }

    // The stand-in renders no actors, so no id is found.
    public static class MyIDTracker<T> where T : class
    {
        public static T? FindByID(uint id) => null;
    }
}

namespace VRage.Render11.Resources
{
    public interface IResource
    {
        object? Resource { get; }
    }

    public interface IRtvBindable : IResource { }

    public interface IBorrowedRtvTexture : IRtvBindable { }
}

namespace VRage.Render11.Common
{
    public static class MyManagers
    {
        public static readonly MyBorrowedRwTextureManager RwTexturesPool = new();
    }

    public class MyBorrowedRwTextureManager
    {
        sealed class Texture : IBorrowedRtvTexture
        {
            // There is no GPU here: a frame can't be read back.
            public object? Resource => throw new NotSupportedException("Direct3D 11 is not available: the stand-in renderer has no GPU texture to read back");
            public void Release() { }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IBorrowedRtvTexture BorrowRtv(string debugName, int width, int height, Format format, int samplesCount = 1, int samplesQuality = 0) => new Texture();
    }
}

namespace Sandbox.RenderDirect.ActorComponents
{
    public class MyLightComponent
    {
        public IMyActor? Owner { get; }
    }

    public class MyThrustFlameAnimator
    {
        readonly MyLightComponent? m_light = null;
        public IMyActor? Owner { get; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdateBeforeDraw() { if (m_light?.Owner == null) return; }
    }
}

namespace Sandbox.Graphics
{
    public static class MyGuiManager
    {
        /// <summary>
        /// Divides by a fixed 1920x1080, whereas the game normalizes against the actual screen
        /// size.
        /// </summary>
        public static Vector2 GetNormalizedCoordinateFromScreenCoordinate(Vector2 screenCoordinate) => new(screenCoordinate.X / 1920, screenCoordinate.Y / 1080);
        public static void DrawString(string font, string text, Vector2 normalizedCoord, float scale, Color? colorMask = null,
            MyGuiDrawAlignEnum drawAlign = MyGuiDrawAlignEnum.HORISONTAL_LEFT_AND_VERTICAL_TOP, bool useFullClientArea = false, float maxTextWidth = float.PositiveInfinity, bool hideOnLoad = false) { }
    }
}

namespace Sandbox.Game.Gui
{
    public class MyGuiScreenHudSpace
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Draw() => true;
    }
}

namespace VRage
{
    static class RenderAssemblies
    {
        [ModuleInitializer]
        internal static void Register() => AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            new AssemblyName(e.Name).Name is "VRage.Render11" or "Sandbox.RenderDirect" ? typeof(RenderAssemblies).Assembly : null;
    }
}
