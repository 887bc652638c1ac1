/*
 * Tests the plugin's lifecycle on a test host. The lock sprite loads at 64 by 64, and destroying
 * the plugin leaves a click without effect on the lobby lock. Reloading it with a written config
 * turns client locking off, and a click then locks level 3.
 */
using System.IO;
using StandIn;
using Xunit;

namespace KarmaLocking.Tests
{
    public class PluginTests : HostTests
    {
        public PluginTests(HostFixture host) : base(host)
        {
        }

        [Fact]
        public void LoadsItsSpriteAndConfigAndUnloadsItsHooks()
        {
            Assert.Equal(64, LockSprite.Sprite.texture.width);
            Assert.Equal(64, LockSprite.Sprite.texture.height);

            UnityEngine.Object.Destroy(Host.Plugin);
            HostVotes(3);
            Game.Click(3);
            Assert.Equal(KarmaLock.Unlocked, KarmaLock.LobbyLevel);

            string path = Path.Combine("BepInEx", "config", KarmaLockingPlugin.PluginGUID + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[General]\nAllowClientLocking = false\n");
            try
            {
                Host.Load();
            }
            finally
            {
                // The config is removed in finally so a throwing load cannot leave it behind for
                // later tests.
                File.Delete(path);
            }
            Assert.False(KarmaLockingPlugin.AllowClientLocking.Value);
            Game.Click(3);
            Assert.Equal(3, KarmaLock.LobbyLevel);
        }
    }
}
