// Host example: does the host's part for the plug-in with the host API stand-in (the POS front
// program is not here). It points the configs folder at its first argument, creates the plug-in,
// then reads commands from the file named by its second argument, or from standard input:
//   add <kind> <json>       adds an entity (kind: order, kitchen, reserve, delivery, client)
//   update <kind> <json>    changes the entity whose "Id" the JSON names, with the JSON's values
//   remove <kind> <id>      removes an entity
//   module arrivals [<settings json>]
//                           registers a stand-in Arrivals module (PlaySound, and PlaySoundSettings
//                           answering the given JSON); it prints each call that reaches it
//   module webkds           registers a stand-in WebKDS module (PlaySound), printing each call
//   wait <seconds>          waits, so that the plug-in's loops can finish their work
// Lines starting with '#' are skipped. Every change raises the host's change notification.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.MelraVik;
using MelraVik.Play.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var configs = Path.GetFullPath(args.Length > 0 ? args[0] : "configs");
Directory.CreateDirectory(configs);
FrontHost.ConfigsDirectoryPath = configs;

var json = new JsonSerializerSettings
{
    Converters =
    {
        new As<IOrder, Order>(), new As<IOrderItem, OrderLine>(), new As<IKitchenOrderItem, KitchenOrderLine>(), new As<IOrderType, OrderType>(),
        new As<ITable, Table>(), new As<IClient, Client>(), new As<IUser, User>(),
    },
};
var kinds = new Dictionary<string, Action<string, string>>
{
    ["order"] = (verb, text) => Apply<IOrder, Order>(FrontHost.Orders, verb, text, json),
    ["kitchen"] = (verb, text) => Apply<IKitchenOrder, KitchenOrder>(FrontHost.KitchenOrders, verb, text, json),
    ["reserve"] = (verb, text) => Apply<IReserve, Reserve>(FrontHost.Reserves, verb, text, json),
    ["delivery"] = (verb, text) => Apply<IDeliveryOrder, DeliveryOrder>(FrontHost.DeliveryOrders, verb, text, json),
    ["client"] = (verb, text) => Apply<IClient, Client>(FrontHost.Clients, verb, text, json),
};

using (new MelraVikPlugin())
using (var input = args.Length > 1 ? new StreamReader(args[1]) : Console.In)
{
    string line;
    while ((line = input.ReadLine()) != null)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts[0].StartsWith('#')) continue;
        Console.WriteLine($"> {line.Trim()}");
        try
        {
            if (parts[0] == "module")
                RegisterModule(parts[1], parts.Length > 2 ? parts[2] : "{\"displays\":[]}");
            else if (parts[0] == "wait")
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)));
            else if (parts.Length == 3 && kinds.TryGetValue(parts[1], out var apply))
                apply(parts[0], parts[2]);
            else
                Console.WriteLine("unknown command");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"command failed: {ex.Message}");
        }
    }
}

static void RegisterModule(string kind, string settings)
{
    var (id, service, operations) = kind == "arrivals"
        ? (ArrivalsService.ArrivalsModuleId, ArrivalsService.ServiceName, new[] { "PlaySound", ArrivalsService.SoundSettingsOperationName })
        : (WebKdsService.ModuleId, WebKdsService.ServiceName, new[] { "PlaySound" });
    FrontHost.RegisterModule(new ExternalModule(id, service, operations, (operation, request) =>
    {
        Console.WriteLine($"[{kind} module {id}] {operation} {request}");
        return operation == "PlaySound" ? "{\"Accepted\":true}" : settings;
    }));
}

static void Apply<TInterface, TEntity>(HostEntities<TInterface> entities, string verb, string text, JsonSerializerSettings json)
    where TInterface : class
    where TEntity : class, TInterface
{
    switch (verb)
    {
        case "add":
            entities.Add(JsonConvert.DeserializeObject<TEntity>(text, json));
            break;
        case "update":
            // The front hands out a new object for each change, so the changed entity is a copy.
            var existing = entities.Find(Guid.Parse((string)JObject.Parse(text)["Id"])) ?? throw new ArgumentException("no entity with that Id");
            var changed = JsonConvert.DeserializeObject<TEntity>(JsonConvert.SerializeObject(existing), json);
            JsonConvert.PopulateObject(text, changed, json);
            entities.Update(changed);
            break;
        case "remove":
            entities.Remove(Guid.Parse(text));
            break;
        default:
            throw new ArgumentException($"unknown verb {verb}");
    }
}

/// <summary>
/// Reads an interface-typed value of the JSON input as the stand-in's class for it.
/// </summary>
sealed class As<TInterface, TClass> : JsonConverter where TClass : TInterface
{
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) => objectType == typeof(TInterface);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => serializer.Deserialize<TClass>(reader);

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
}
