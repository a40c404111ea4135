using Calmedor.ComLib;
using Calmedor.VpnLib;
using Calmedor.VpnLib.Settings;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    public class ServiceContextTests
    {
        private sealed class MemoryStore : IConfigurationStore
        {
            public string Value;

            public void Save(string value) => Value = value;

            public string Load() => Value;
        }

        [Fact]
        public void SettingsKeptInTheStoreApplyAtTheNextStart()
        {
            var store = new MemoryStore();
            var before = new ServiceContext();
            before.Configuration.ConfigurationStore = store;
            before.Configuration.SetSettings(new ServiceSettings { ReconnectIfConnectionDrops = true, VpnAdapterMtu = 1400 });

            var after = new ServiceContext();
            after.Configuration.ConfigurationStore = store;
            after.RunOnInit();

            Assert.True(after.Configuration.ReconnectIfConnectionDrops);
            Assert.Equal(1400, after.Configuration.VpnAdapaterMtu);
        }

        [Fact]
        public void AdapterChangeNoClientTookIsReported()
        {
            var handler = new ServiceContext().ExternAdapterChangeHandler;
            int notHandled = 0;
            handler.ExternAdapterChangeNotHandled += (s, e) => notHandled++;

            handler.OnExternAdapterChanged(new NetworkChangeInfo());
            Assert.Equal(1, notHandled);
            Assert.False(handler.LastChange.Handled);

            handler.ExternAdapterChanged += (s, e) => e.Handled = true;
            handler.OnExternAdapterChanged(new NetworkChangeInfo());
            Assert.Equal(1, notHandled);
            Assert.True(handler.LastChange.Handled);
        }
    }
}
