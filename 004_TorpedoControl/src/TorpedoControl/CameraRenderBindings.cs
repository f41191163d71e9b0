/*
 * Resolves, once per construction and by reflection, the renderer members needed to set camera
 * matrices, draw the scene into a borrowed render target and read the device, resolution and
 * resource handles. Every lookup either succeeds or throws, so a constructed instance never holds
 * a null member. Describe turns the resolved signatures into a label-to-text map for diagnostics.
 */
using System;
using System.Reflection;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using VRage.Render.Scene;
using VRageRender.Messages;

namespace TorpedoControl;

internal sealed class CameraRenderBindings
{
    /// <summary>
    /// Both flag sets include NonPublic, so private and internal members are found as well as
    /// public ones.
    /// </summary>
    const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    public readonly MethodInfo Setup, Draw, Render, Borrow;
    public readonly PropertyInfo Resolution, Device, Resource;
    public readonly FieldInfo Pool;
    public CameraRenderBindings()
    {
        var a = Assembly.Load("VRage.Render11");
        // GetType with true throws if the type is absent instead of returning null, so the ! only
        // silences the nullability warning.
        var t = a.GetType("VRageRender.MyRender11", true)!;
        Setup = t.GetMethod("SetupCameraMatrices", Static, null,
                new[] { typeof(MyRenderMessageSetCameraViewMatrix) }, null) ?? throw new MissingMethodException("SetupCameraMatrices");
        Draw = t.GetMethod("DrawScene", Static, null, Type.EmptyTypes, null) ?? throw new MissingMethodException("DrawScene");
        var rtv = a.GetType("VRage.Render11.Resources.IRtvBindable", true)!;
        var bor = a.GetType("VRage.Render11.Resources.IBorrowedRtvTexture", true)!;
        // MakeByRefType is needed because the second parameter is passed by reference; the plain
        // interface type would not match and the lookup would fail.
        Render = t.GetMethod("DrawGameScene", Static, null, new[] { rtv, bor.MakeByRefType() }, null)
                    ?? throw new MissingMethodException("DrawGameScene");
        Resolution = t.GetProperty("ResolutionI", Static) ?? throw new MissingMemberException("ResolutionI");
        Device = t.GetProperty("DeviceInstance", Static) ?? throw new MissingMemberException("DeviceInstance");
        // Pool is a static field, and Borrow is looked up on that field's declared type, so
        // invoking Borrow needs the value read from Pool as its target.
        Pool = a.GetType("VRage.Render11.Common.MyManagers", true)!
            .GetField("RwTexturesPool", Static) ?? throw new MissingFieldException("RwTexturesPool");
        // The parameter list must match exactly, in this order: a string, two ints, a DXGI Format
        // and two more ints.
        Borrow = Pool.FieldType.GetMethod("BorrowRtv", Instance, null,
            new[] { typeof(string), typeof(int), typeof(int), typeof(Format), typeof(int), typeof(int) }, null)
            ?? throw new MissingMethodException("BorrowRtv");
        Resource = a.GetType("VRage.Render11.Resources.IResource", true)!.GetProperty("Resource")
                    ?? throw new MissingMemberException("Resource");
    }
    /// <summary>
    /// The last two entries are resolved here, on public types, rather than in the constructor, so
    /// a missing member fails with an exception at this call.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> Describe() => new()
    {
        ["SetupCameraMatrices"] = Setup.ToString()!,
        ["DrawScene"] = Draw.ToString()!,
        ["DrawGameScene"] = Render.ToString()!,
        ["BorrowRtv"] = Borrow.ToString()!,
        ["Device"] = Device.PropertyType.FullName!,
        ["Resource"] = Resource.PropertyType.FullName!,
        ["HideOwnGrid"] = typeof(MyActor).GetMethod("SetVisibility", new[] { typeof(bool) })!.ToString()!,
        ["FindRenderActor"] = typeof(MyIDTracker<MyActor>).GetMethod("FindByID")!.ToString()!
    };
}
