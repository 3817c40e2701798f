/*
 * Turns terminal settings received from the web into EventDescription objects, then sorts them
 * into balanser, kitchen, delivery and reserve sound configs bundled in a PluginConfig.
 * SaveSettings flattens each event's JSON properties with GetPropertiesAsDictionary and
 * GetStringOrArray and attaches the settings of the first handler that lists the event's id.
 * MappingSettingsToPluginConfig routes each event by category to one of four FillConfigFromType
 * overloads. Those overloads split the event's comma-separated status filters and match them
 * against PropertyTypeKeyAttribute names on the config type, writing a SoundConfig from
 * CreateSoundConfig into the matching property.
 */
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MelraVik.Play.Helpers
{
	using MelraVik.Common.Attributes;
	using MelraVik.Common.Models;
	using MelraVik.Common.Models.Configs;
	using MelraVik.Play.Services;

	/// <summary>
	/// Stateless apart from filePath, so one instance can map several settings payloads in turn.
	/// </summary>
	public class MappingSettingsHelper
	{
		/// <summary>
		/// Base folder passed to ResourceNameHelper.ResolveUriToFileName when a handler's FileUrl
		/// becomes a local sound file name.
		/// </summary>
		private readonly string filePath;

		public MappingSettingsHelper(string filePath)
		{
			this.filePath = filePath;
		}

		/// <summary>
		/// Builds one EventDescription per incoming event in the same order, then runs the config
		/// mapping over them.
		/// </summary>
		public List<EventDescription> SaveSettings(TerminalSettingFromWeb settingsData)
		{
			try
			{
				// Each string field is read with GetStringOrArray, so a JSON array such as
				// ["New","Cooking"] becomes "New,Cooking" and a missing key gives null.
				// ShouldRemind and CourierAssigned compare case-insensitively with "true", so a
				// boolean true rendered as "True" also counts. ServiceTypeFilter is a one-element
				// list only when the key exists with a non-empty value, otherwise null. Settings
				// comes from the first handler whose EventIds contains the event id, or from a
				// null handler when none does.
				var events = settingsData.Events.ConvertAll(evt => new EventDescription
				{
					Id = evt.Id.ToString(),
					Name = evt.Name,
					Category = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "category"),
					ObjectType = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "objectType"),
					ShouldRemind = string.Equals(GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "shouldRemind"), "true", StringComparison.OrdinalIgnoreCase),
					CourierAssigned = string.Equals(GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "courierAssigned"), "true", StringComparison.OrdinalIgnoreCase),
					CourierAssignedValue = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "courierAssigned"),
					Source = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "source"),
					ServiceTypeFilter = GetPropertiesAsDictionary(evt.Properties).ContainsKey("serviceType") &&
												   !string.IsNullOrEmpty(GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "serviceType"))
						? new List<string> { GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "serviceType") }
						: null,
					OrderStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "orderStatus"),
					ReserveStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "reserveStatus"),
					ReserveСancelReason = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "cancelReason"),
					KitchenStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "kitchenStatus"),
					DeliveryStageFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "deliveryStage"),
					DeliveryStatusFilter = GetStringOrArray(GetPropertiesAsDictionary(evt.Properties), "deliveryStatus"),
					Properties = GetPropertiesAsDictionary(evt.Properties).ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString()),
					Settings = MappingSettings(settingsData.EventHandlers.Where(x => x.EventIds.Contains(evt.Id)).FirstOrDefault())
				});

				MappingSettingsToPluginConfig(events, settingsData.OutputDevices);

				return events;
			}
			catch (Exception ex)
			{
				// Logs and rethrows with a bare throw, so callers still see the original exception
				// and stack trace.
				PluginContext.Log.Error("SaveSettings: error while saving settings: " + ex.Message, ex);
				throw;
			}
		}

		/// <summary>
		/// Requires every event's Settings to be non-null, because IsSpeechEnabled reads
		/// Settings.VoiceType. Events from SaveSettings meet this, since MappingSettings always
		/// returns an object.
		/// </summary>
		public PluginConfig MappingSettingsToPluginConfig(List<EventDescription> events, List<OutputDevice> devices)
		{
			// These four configs start non-null and are captured by the local function below.
			// Passing them by ref lets an overload replace a null one so that the new instance
			// reaches the returned PluginConfig.
			var balanserConfig = new BalanserConfig();
			var kitchenOrderConfig = new KitchenOrderConfig();
			var deliveryOrderConfig = new DeliveryOrderConfig();
			var reserveOrderConfig = new ReserveOrderConfig();

			void FillConfigFromDeviceAndCategory(EventDescription evt, string firstDeviceName)
			{
				// Routing: orders_and_dishes goes to balanser when Source is "balanser" and to
				// kitchen otherwise, delivery goes to delivery, and booking goes to reserve. Any
				// other category reaches reserve only when ObjectType is "reserve" and is
				// otherwise ignored.
				switch (evt.Category)
				{
					case "orders_and_dishes":
						if (evt.Source == "balanser")
						{
							FillConfigFromType(evt, firstDeviceName, ref balanserConfig);
							break;
						}
						FillConfigFromType(evt, firstDeviceName, ref kitchenOrderConfig);
						break;

					case "delivery":
						FillConfigFromType(evt, firstDeviceName, ref deliveryOrderConfig);
						break;

					case "booking":
						FillConfigFromType(evt, firstDeviceName, ref reserveOrderConfig);
						break;

					default:
						if (evt.ObjectType == "reserve")
						{
							FillConfigFromType(evt, firstDeviceName, ref reserveOrderConfig);
						}
						break;
				}
			}

			// Only the first output device's name is used for every event; with no devices it is
			// null and the sound configs get a null DeviceName.
			var device = devices.FirstOrDefault();
			foreach (var evt in events)
			{
				FillConfigFromDeviceAndCategory(evt, device?.DeviceName);
			}

			return new PluginConfig
			{
				IsEnabled = true,
				IsSpeechEnabled = events.Any(x => x.Settings.VoiceType == "text"),
				Versions = new V1
				{
					VersionType = "V1",
					BalanserConfig = balanserConfig,
					KitchenOrderConfig = kitchenOrderConfig,
					DeliveryOrderConfig = deliveryOrderConfig,
					ReserveOrderConfig = reserveOrderConfig
				}
			};
		}

		/// <summary>
		/// Unlike the other overloads, this one sets IsEnable before the AnyStatus check, so any
		/// routed balanser event enables the balanser config. The order filter is tried before the
		/// kitchen filter.
		/// </summary>
		private void FillConfigFromType(EventDescription evt, string defaultDeviceName, ref BalanserConfig balanserConfig)
		{
			if (balanserConfig == null) balanserConfig = new BalanserConfig();
			balanserConfig.IsEnable = true;

			if (!evt.AnyStatus)
				return;
			var statuses = evt.OrderStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
				?? evt.KitchenStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

			if (statuses == null)
				return;

			PluginContext.Log.Info($"{evt.Name} serviceTypes is {string.Join(",", statuses)} type {evt.ObjectType}");

			// SetConfigSettings returns true when no property matched, which is the case logged
			// here.
			if (SetConfigSettings(evt, balanserConfig, defaultDeviceName, statuses)) PluginContext.Log.Error("Не получилось соотнести");
		}

		/// <summary>
		/// Tries the kitchen filter first and falls back to the order filter, the reverse of the
		/// balanser overload.
		/// </summary>
		private void FillConfigFromType(EventDescription evt, string defaultDeviceName, ref KitchenOrderConfig kitchenOrderConfig)
		{

			if (!evt.AnyStatus)
				return;

			if (kitchenOrderConfig == null) kitchenOrderConfig = new KitchenOrderConfig();
			kitchenOrderConfig.IsEnable = true;

			var statuses = evt?.KitchenStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
				?? evt?.OrderStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

			if (statuses == null)
				return;

			PluginContext.Log.Info($"{evt.Name} kitchenStatuses is {string.Join(",", statuses)} type {evt.ObjectType}");
			if (SetConfigSettings(evt, kitchenOrderConfig, defaultDeviceName, statuses)) PluginContext.Log.Error("Не получилось соотнести");
		}

		private SoundConfig CreateSoundConfig(EventDescription evt, string deviceName)
		{
			// IsEnable is true when either FileUrl or the mask is non-blank. Only a non-blank
			// FileUrl adds a sound entry, resolved to a local file name under filePath.
			var sound = new SoundConfig
			{
				Name = evt.Name,
				DeviceName = deviceName,
				EnableSpeakMode = evt.Settings.VoiceType == "text",
				IsEnable = !string.IsNullOrWhiteSpace(evt.Settings.FileUrl) || !string.IsNullOrWhiteSpace(evt.Settings.GenerationMask),
				SpeechText = evt.Settings.GenerationMask,
				Sounds = !string.IsNullOrWhiteSpace(evt.Settings.FileUrl)
					? new List<Sound>
					{
						new Sound(ResourceNameHelper.ResolveUriToFileName(evt.Settings.FileUrl,filePath), true)
					}
				: new List<Sound>()
			};
			return sound;
		}

		/// <summary>
		/// Tries the delivery status filter first and falls back to the stage filter. Statuses are
		/// only logged at this point, because the courier branch below can still apply without
		/// them.
		/// </summary>
		private void FillConfigFromType(EventDescription evt, string defaultDeviceName, ref DeliveryOrderConfig deliveryOrderConfig)
		{
			if (!evt.AnyStatus)
				return;

			if (deliveryOrderConfig == null) deliveryOrderConfig = new DeliveryOrderConfig();
			deliveryOrderConfig.IsEnable = true;

			var statuses = evt?.DeliveryStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
				?? evt?.DeliveryStageFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

			if (statuses != null)
				PluginContext.Log.Info($"{evt.Name} deliveryStatuses is {string.Join(",", statuses)} type {evt.ObjectType}");

			// A courier-assigned event sets at most one slot and never reaches attribute matching.
			// A status of exactly "OnWay" fills DeliveryStatusOnWay and no status fills
			// DeliveryCourierAssigned. Any other value, including a list such as "OnWay,Ready",
			// returns with nothing set.
			if (evt.CourierAssigned)
			{
				if (evt.DeliveryStatusFilter == "OnWay")
				{
					deliveryOrderConfig.DeliveryStatusOnWay = CreateSoundConfig(evt, defaultDeviceName);
				}
				else if (evt.DeliveryStatusFilter == null)
				{
					deliveryOrderConfig.DeliveryCourierAssigned = CreateSoundConfig(evt, defaultDeviceName);
				}
				return;
			}

			if (statuses == null)
				return;

			if (SetConfigSettings(evt, deliveryOrderConfig, defaultDeviceName, statuses)) PluginContext.Log.Error("Не получилось соотнести");
		}

		private void FillConfigFromType(EventDescription evt, string defaultDeviceName, ref ReserveOrderConfig reserveOrderConfig)
		{
			if (!evt.AnyStatus)
				return;

			if (reserveOrderConfig == null) reserveOrderConfig = new ReserveOrderConfig();
			reserveOrderConfig.IsEnable = true;

			// A reminder event fills only ReservePrepReminder and skips status matching.
			if (evt.ShouldRemind)
			{
				reserveOrderConfig.ReservePrepReminder = CreateSoundConfig(evt, defaultDeviceName);
				return;
			}

			var properties = typeof(ReserveOrderConfig).GetProperties();
			var statuses = evt.ReserveStatusFilter?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
			if (statuses == null)
				return;

			PluginContext.Log.Info($"{evt.Name} reserveStatuses is {string.Join(",", statuses)} type {evt.ObjectType} {evt.ReserveСancelReason}");

			foreach (var property in properties)
			{
				// Matching here is exact and case-sensitive, unlike SetConfigSettings. The first
				// matching property is set and the method returns, and falling out of both loops
				// logs an error.
				if (property.GetCustomAttributes(typeof(PropertyTypeKeyAttribute), false).FirstOrDefault() is PropertyTypeKeyAttribute reserveOrderAttribute)
				{
					string reserveOrderStatus = reserveOrderAttribute.Name;
					foreach (var status in statuses)
					{
						// The key is built from each status of the ReserveStatusFilter, so a
						// multi-value filter such as "a,b" matches an attribute named with
						// either status. Example: ObjectType
						// "reserve", filter "Cancelled", reason "X" gives "reserve_CancelledX".
						if (reserveOrderStatus == $"{evt.ObjectType}_{status}{evt.ReserveСancelReason}")
						{
							var soundConfig = CreateSoundConfig(evt, defaultDeviceName);
							property.SetValue(reserveOrderConfig, soundConfig);
							return;
						}
					}
				}

			}

			PluginContext.Log.Error("Не получилось соотнести");
		}

		/// <summary>
		/// Returns null when the dictionary is null or lacks the key. Otherwise arrays are joined
		/// with commas and other values are turned into text.
		/// </summary>
		private string GetStringOrArray(IDictionary<string, object> properties, string key)
		{
			if (properties != null && properties.ContainsKey(key))
			{
				var value = properties[key];
				if (value is JArray jArray)
				{
					return string.Join(",", jArray.Select(x => x.ToString()));
				}
				else if (value is JValue jValue)
				{
					return jValue.ToString();
				}
				else if (value is string strValue)
				{
					return strValue;
				}
				else if (value != null)
				{
					return value.ToString();
				}
			}
			return null;
		}

		/// <summary>
		/// Accepts a null handler and then returns an EventSettings with all null fields. The mask
		/// is cast directly to string, so a non-string "mask" value would throw here.
		/// </summary>
		private EventSettings MappingSettings(EventHandler eventHandler)
		{
			var properties = GetPropertiesAsDictionary(eventHandler?.Properties);

			var result = new EventSettings
			{
				Name = eventHandler?.Name,
				VoiceType = eventHandler?.VoiceType,
				FileUrl = eventHandler?.FileUrl,
				GenerationMask = properties.ContainsKey("mask") ? (string)properties["mask"] : null
			};

			return result;
		}

		/// <summary>
		/// Never returns null. An object becomes a key/value dictionary, and an array is keyed by
		/// index, so ["a","b"] gives "0"→"a" and "1"→"b". An existing dictionary is returned as is,
		/// and anything else yields an empty dictionary.
		/// </summary>
		private Dictionary<string, object> GetPropertiesAsDictionary(object properties)
		{
			if (properties is JObject jObject)
			{
				return jObject.ToObject<Dictionary<string, object>>();
			}
			else if (properties is JArray jArray)
			{
				var dictionary = new Dictionary<string, object>();
				for (int i = 0; i < jArray.Count; i++)
				{
					dictionary[$"{i}"] = jArray[i];
				}
				return dictionary;
			}
			else if (properties is Dictionary<string, object> dictionary)
			{
				return dictionary;
			}

			return new Dictionary<string, object>();
		}

		/// <summary>
		/// Walks public properties in reflection order and sets only the first one whose attribute
		/// name equals any status, ignoring case. It returns false after that single assignment and
		/// true when nothing matched.
		/// </summary>
		private bool SetConfigSettings<TConfig>(EventDescription evt, TConfig config, string deviceName, IEnumerable<string> statuses) where TConfig : class
		{
			foreach (var property in typeof(TConfig).GetProperties())
			{
				if (property.GetCustomAttributes(typeof(PropertyTypeKeyAttribute), false).FirstOrDefault() is PropertyTypeKeyAttribute customAttr)
				{
					string key = customAttr.Name;
					foreach (var status in statuses)
					{
						if (string.Equals(key, status, StringComparison.OrdinalIgnoreCase))
						{
							var soundConfig = CreateSoundConfig(evt, deviceName);
							property.SetValue(config, soundConfig);
							return false;
						}
					}
				}

			}
			return true;
		}
		/// <summary>
		/// Flattened form of one web event: filters are comma-separated strings and Settings holds
		/// the matching handler's sound data.
		/// </summary>
		public class EventDescription
		{
			public string Id { get; set; }
			public string Name { get; set; }
			public string Category { get; set; }
			public string ObjectType { get; set; }
			public string Source { get; set; }
			public List<string> ServiceTypeFilter { get; set; }
			public string OrderStatusFilter { get; set; }
			public string KitchenStatusFilter { get; set; }
			public Dictionary<string, string> Properties { get; set; }
			public EventSettings Settings { get; set; }
			public string ReserveStatusFilter { get; set; }
			public string DeliveryStatusFilter { get; set; }
			public string DeliveryStageFilter { get; set; }
			public string ReserveСancelReason { get; set; }
			public bool ShouldRemind { get; set; }
			/// <summary>
			/// True when at least one of the reserve, order, kitchen or delivery-stage filters is
			/// blank; DeliveryStatusFilter is not checked. An event with only OrderStatusFilter
			/// "New" is true, while one with all four filled is false and is skipped by every
			/// FillConfigFromType overload.
			/// </summary>
			public bool AnyStatus => string.IsNullOrWhiteSpace(ReserveStatusFilter) || string.IsNullOrWhiteSpace(OrderStatusFilter) || string.IsNullOrWhiteSpace(KitchenStatusFilter) || string.IsNullOrWhiteSpace(DeliveryStageFilter);
			public bool CourierAssigned { get; set; }
			public string CourierAssignedValue { get; internal set; }

			/// <summary>
			/// Outside category "ReserveCancelReason", joins the four non-reserve filters; nulls
			/// become empty segments that the split drops. Example: stage null, status "OnWay",
			/// order null, kitchen "Ready, Served" gives ",OnWay,,Ready, Served" and then
			/// ["OnWay","Ready","Served"]. In that category only ReserveStatusFilter is split, and
			/// null gives an empty list.
			/// </summary>
			public List<string> Statuses()
			{
				return Category != "ReserveCancelReason"
								? string.Join(",", new[] { DeliveryStageFilter, DeliveryStatusFilter, OrderStatusFilter, KitchenStatusFilter })
									.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
									.Select(s => s.Trim()).ToList()
								: (ReserveStatusFilter ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
			}
		}

		/// <summary>
		/// Sound data taken from an event handler, with GenerationMask read from the handler's
		/// "mask" property and used as speech text.
		/// </summary>
		public class EventSettings
		{
			public string Name { get; set; }
			public string VoiceType { get; set; }
			public string FileUrl { get; set; }
			public string GenerationMask { get; set; }
		}
	}
}
