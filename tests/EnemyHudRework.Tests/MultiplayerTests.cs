using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EnemyHudRework.Tests
{
    // J16: "Sync info" shares what only the owner knows through the ZDO, or keeps it local.
    public class MultiplayerTests : TestWorld
    {
        private static readonly int StatusKey = "wire.enemyhud.status".GetStableHashCode();

        [Fact]
        public void SyncInfoSharesStatusThroughTheZdoOrKeepsItLocal()
        {
            World.LoadPlugin();
            World.StartGame();
            Character boar = World.SpawnCreature("Boar", new Vector3(0f, 0f, 4f), 120f);
            World.Step(3);
            ZDO zdo = boar.GetComponent<ZNetView>().GetZDO();
            boar.GetSEMan().AddStatusEffect(new StatusEffect { name = "Burning", m_name = "Burning", m_ttl = 60f });
            World.Step(2);
            Assert.NotEqual(0, zdo.GetInt(StatusKey));
            Assert.Single(StatusIcons());

            // Another peer runs the boar now and writes that it no longer burns: this peer's
            // nameplate shows what that peer wrote, not its own copy of the effect.
            zdo.SetOwner(2L);
            zdo.Set(StatusKey, 0, true);
            World.Step(2);
            Assert.Empty(StatusIcons());

            // Sync off, and the boar back with this peer: its new frost stays out of the ZDO, and
            // this peer's nameplate still shows it.
            World.Plugin.Config.Bind("10 - Multiplayer", "Sync info", true, (ConfigDescription)null).Value = false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            boar.GetSEMan().RemoveStatusEffect("Burning".GetStableHashCode());
            boar.GetSEMan().AddStatusEffect(new StatusEffect { name = "Frost", m_name = "Frost", m_ttl = 60f });
            World.Step(2);
            Assert.Equal(0, zdo.GetInt(StatusKey));
            Assert.Single(StatusIcons());
        }

        private Image[] StatusIcons()
        {
            Transform row = World.EnemyHud.m_hudRoot.transform.Find("BaseHud(Clone)/WireStatusEffects");
            if (row == null || !row.gameObject.activeInHierarchy)
                return new Image[0];
            return row.gameObject.GetComponentsInChildren<Image>(false).Where(i => i.name == "Status").ToArray();
        }
    }
}
