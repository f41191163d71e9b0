/*
 * Harmony patches on the thrust flame animator, the billboard renderer and the flare renderer
 * record, for each frame, which engine actor produced each billboard and flame light. Hide uses
 * those records to blank the matching billboards and to publish a set of light ids whose flares
 * ShowFlare suppresses; disposing the scope restores both. Verify must resolve every reflected
 * member, and Install calls it before patching. Both maps are cleared at every frame start, so
 * Hide only sees effects recorded since then.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using VRage.Render.Scene;
using VRageMath;
using VRageRender;

namespace TorpedoControl
{
    /// <summary>
    /// Временно скрывает эффекты двигателей явно выбранных кораблей: вспышки подсветки
    /// и полоски пламени. Нужные члены рендера проверяются при установке патчей.
    /// </summary>
    internal static class CameraEngineEffects
    {
        /// <summary>
        /// Billboard to engine actor id, filled during the current frame.
        /// </summary>
        private static readonly ConcurrentDictionary<MyBillboard, uint> billboards = new ConcurrentDictionary<MyBillboard, uint>();
        /// <summary>
        /// Light actor id to engine actor id.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, uint> lights = new ConcurrentDictionary<uint, uint>();
        // Camera worker reads, main thread replaces the whole snapshot.
        private static HashSet<uint> hiddenLights = new HashSet<uint>();
        /// <summary>
        /// Engine actor whose update is running on this thread. Billboards allocated while it is
        /// set are attributed to that engine.
        /// </summary>
        [ThreadStatic] private static uint? engine;
        private static PropertyInfo owner;
        private static FieldInfo light;
        private static MethodInfo update;
        private static MethodInfo allocate;
        private static MethodInfo frameStart;
        private static MethodInfo flareDraw;

        /// <summary>
        /// Throws if a type is missing (GetType with true), if there is not exactly one matching
        /// flare Draw, or if any member lookup returned null. Returns the resolved signatures.
        /// </summary>
        public static Dictionary<string, string> Verify()
        {
            var flame = Assembly.Load("Sandbox.RenderDirect")
                .GetType("Sandbox.RenderDirect.ActorComponents.MyThrustFlameAnimator", true);
            owner = AccessTools.Property(flame, "Owner");
            light = AccessTools.Field(flame, "m_light");
            update = AccessTools.Method(flame, "OnUpdateBeforeDraw", Type.EmptyTypes);
            var render = Assembly.Load("VRage.Render11");
            var type = render.GetType("VRageRender.MyBillboardRenderer", true);
            allocate = AccessTools.Method(type, "AddBillboardOnce", Type.EmptyTypes);
            frameStart = AccessTools.Method(type, "OnFrameStart", Type.EmptyTypes);
            flareDraw = render.GetType("VRageRender.MyFlareRenderer", true).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .Single(m => m.Name == "Draw" && m.GetParameters().Length == 3);
            if (owner == null || light == null || update == null || allocate == null || frameStart == null || flareDraw == null)
                throw new MissingMemberException("API эффектов двигателей изменился");
            return new Dictionary<string, string> { ["EngineAnimator"] = update.ToString(), ["BillboardAllocation"] = allocate.ToString(), ["FlareDraw"] = flareDraw.ToString() };
        }

        public static void Install(Harmony harmony)
        {
            // Fills the static member fields that the patches below depend on.
            Verify();
            harmony.Patch(update,
                prefix: new HarmonyMethod(typeof(CameraEngineEffects), nameof(BeforeEngine)),
                finalizer: new HarmonyMethod(typeof(CameraEngineEffects), nameof(AfterEngine)));
            harmony.Patch(allocate, postfix: new HarmonyMethod(typeof(CameraEngineEffects), nameof(Allocated)));
            harmony.Patch(frameStart, prefix: new HarmonyMethod(typeof(CameraEngineEffects), nameof(NewFrame)));
            harmony.Patch(flareDraw, prefix: new HarmonyMethod(typeof(CameraEngineEffects), nameof(ShowFlare)));
        }

        /// <summary>
        /// Clearing each frame keeps entries tied to this frame's billboards only.
        /// </summary>
        private static void NewFrame()
        {
            billboards.Clear();
            lights.Clear();
        }

        /// <summary>
        /// The previous engine goes into __state and is restored by the finalizer even if the
        /// update throws, so nested updates hand back the outer value.
        /// </summary>
        private static void BeforeEngine(object __instance, out uint? __state)
        {
            __state = engine;
            engine = (owner.GetValue(__instance) as IMyActor)?.ID;
            var raw = light.GetValue(__instance);
            // The light's owner actor is reached by reflection and mapped to the current engine.
            var actor = raw?.GetType().GetProperty("Owner")?.GetValue(raw) as IMyActor;
            if (actor != null && engine.HasValue) lights[actor.ID] = engine.Value;
        }

        private static void AfterEngine(uint? __state) { engine = __state; }

        private static void Allocated(MyBillboard __result)
        {
            if (__result == null) return;
            // A billboard allocated outside any engine update loses any earlier mapping for the
            // same object.
            if (engine.HasValue) billboards[__result] = engine.Value; else billboards.TryRemove(__result, out _);
        }

        // Single atomic read of the hidden engine snapshot.
        private static bool ShowFlare(object __0)
        {
            var snapshot = Volatile.Read(ref hiddenLights);
            if (snapshot.Count == 0) return true;
            var actor = __0.GetType().GetProperty("Owner")?.GetValue(__0) as IMyActor;
            return actor == null || !snapshot.Contains(actor.ID);
        }

        /// <summary>
        /// Hiding lasts until the returned scope is disposed.
        /// </summary>
        public static IDisposable Hide(uint[] ownerIds)
        {
            return new Scope(ownerIds);
        }

        private sealed class Scope : IDisposable
        {
            private readonly HashSet<uint> previous;
            private readonly List<(MyBillboard, Vector4, float)> saved = new List<(MyBillboard, Vector4, float)>();
            public Scope(uint[] ownerIds)
            {
                var ids = ownerIds.ToHashSet();
                // The previous set is kept so that disposing restores the outer scope's hidden
                // lights.
                previous = Volatile.Read(ref hiddenLights);
                var lightSet = lights.Where(p => ids.Contains(p.Value)).Select(p => p.Key).ToHashSet();
                Volatile.Write(ref hiddenLights, lightSet);
                foreach (var pair in billboards)
                {
                    if (!ids.Contains(pair.Value)) continue;
                    var item = pair.Key;
                    // The original color and intensity are saved before zeroing so Dispose can put
                    // them back.
                    saved.Add((item, item.Color, item.ColorIntensity));
                    item.Color = Vector4.Zero;
                    item.ColorIntensity = 0;
                }
            }

            public void Dispose()
            {
                foreach (var item in saved)
                {
                    item.Item1.Color = item.Item2;
                    item.Item1.ColorIntensity = item.Item3;
                }
                // Clearing means a repeated Dispose restores no colors again.
                saved.Clear();
                Volatile.Write(ref hiddenLights, previous);
            }
        }
    }
}
