/*
 * Calls the plugin's internal AssetLoader methods Sprite, Clip and Mesh through reflection. It
 * checks that bundled files load with the expected shape, that a second load returns the same
 * object, and that a missing file comes back as null.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace EternalMeteor.Tests.Logic
{
    [Collection("Game")]
    public sealed class AssetLoaderTests
    {
        [Fact]
        public void ThePlugInsFilesLoadOnceAndAMissingOneIsNullWithOneWarning()
        {
            Type loader = typeof(EternalMeteorPlugin).Assembly.GetType("EternalMeteor.AssetLoader");
            object Load(string kind, string path) => loader.GetMethod(kind, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { path });

            var icon = (Sprite)Load("Sprite", "Icons/mapicon_meteor.png");
            Assert.Equal((1, 1, 1f, 1f), (icon.texture.width, icon.texture.height, icon.rect.width, icon.rect.height));
            var clip = (AudioClip)Load("Clip", "Sounds/impact.wav");
            Assert.True(clip.samples > 0);
            var mesh = (Mesh)Load("Mesh", "Stone/crystal.obj");
            Assert.Equal(3, mesh.triangles.Length);
            Assert.Same(icon, Load("Sprite", "Icons/mapicon_meteor.png"));
            Assert.Same(clip, Load("Clip", "Sounds/impact.wav"));
            Assert.Same(mesh, Load("Mesh", "Stone/crystal.obj"));

            // A fresh GUID keeps this path clear of earlier loads. Both loads return null, yet
            // splitting the log on the warning gives two pieces, so it was written once.
            string missing = "Sounds/missing-" + Guid.NewGuid().ToString("N") + ".wav";
            Assert.Null(Load("Clip", missing));
            Assert.Null(Load("Clip", missing));
            string warning = "[Warning:EternalMeteor] [Assets] " + missing + " could not be loaded";
            Assert.Equal(2, Output.Text.Split(warning).Length);
        }
    }
}
