/*
 * Destroys the plug-in's object, then checks that after one frame every method in
 * StartTests.Patched has lost this plug-in's Harmony patches. The plug-in cannot come back
 * afterwards, so this collection runs last.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EternalMeteor.Tests
{
    [Collection("Unload")]
    public sealed class UnloadTests : IClassFixture<PluginFixture>
    {
        [Fact]
        public void DestroyingThePluginRemovesItsPatches()
        {
            Assert.All(StartTests.Patched, method => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners));
            Object.Destroy(Plugin.GameObject);
            Engine.Frame(0.02f);
            // The ?. and != true also accept methods left with no patch info at all.
            Assert.All(StartTests.Patched, method => Assert.True(Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Guid) != true));
        }
    }
}
