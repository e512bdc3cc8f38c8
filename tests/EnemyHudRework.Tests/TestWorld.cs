using System;
using System.IO;
using EnemyHudRework.Example;

namespace EnemyHudRework.Tests
{
    // Each test builds its own world in a fresh folder and unloads the plugin at the end.
    public abstract class TestWorld : IDisposable
    {
        protected readonly string Root;
        protected readonly HostWorld World;

        protected TestWorld()
        {
            Root = Path.Combine(Path.GetTempPath(), "enemyhud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            World = new HostWorld(Root);
        }

        public void Dispose()
        {
            World.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
