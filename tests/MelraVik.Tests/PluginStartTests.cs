using System;
using System.IO;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.MelraVik;
using Xunit;

namespace MelraVik.Tests
{
    [Collection("Host")]
    public class PluginStartTests
    {
        [Fact]
        public void Start_WritesDefaultSettings_AndAChangedOrderReachesOrderHandler()
        {
            var configs = Directory.CreateTempSubdirectory().FullName;
            FrontHost.ConfigsDirectoryPath = configs;
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (new MelraVikPlugin())
                {
                    Assert.True(File.Exists(Path.Combine(configs, "AppSettings.json")));
                    var order = new Order { Number = 7 };
                    FrontHost.Orders.Add(order);
                    order.Status = OrderStatus.Closed;
                    FrontHost.Orders.Update(order);

                    Assert.True(SpinWait.SpinUntil(() => output.ToString().Contains($"Closed order {order.Id}"), TimeSpan.FromSeconds(10)));
                }
            }
            finally
            {
                Console.SetOut(console);
                FrontHost.Reset();
            }
        }
    }
}
