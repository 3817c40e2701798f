/*
 * Checks that a plug-in config keeps its version object's concrete type and values through a JSON
 * round trip, and that reading an unknown version tag throws NotSupportedException.
 */
using System;
using MelraVik.Common.Models.Configs;
using Newtonsoft.Json;
using Xunit;

namespace MelraVik.Tests
{
    public class CommonConfigTests
    {
        [Fact]
        public void PluginConfig_KeepsItsVersionThroughJson()
        {
            var config = new PluginConfig { IsEnabled = true, Versions = new V2() };
            ((V2)config.Versions).KitchenOrderConfig.IsEnable = true;

            var read = JsonConvert.DeserializeObject<PluginConfig>(JsonConvert.SerializeObject(config));

            // IsType requires exactly V2, so a round trip that loses the version's type fails here
            // before the flag is read.
            var v2 = Assert.IsType<V2>(read.Versions);
            Assert.True(v2.KitchenOrderConfig.IsEnable);
        }

        [Fact]
        public void PluginConfig_RejectsAnUnknownVersion()
        {
            var json = "{\"IsEnabled\":true,\"Versions\":{\"VersionType\":\"V3\"}}";

            Assert.Throws<NotSupportedException>(() => JsonConvert.DeserializeObject<PluginConfig>(json));
        }
    }
}
