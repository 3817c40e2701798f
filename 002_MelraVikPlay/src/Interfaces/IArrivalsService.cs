/*
 * Defines how the plugin works with the display-board service: device discovery, settings
 * exchange, target resolution and sound playback on boards. Settings flow both ways: they are
 * requested from the service, received through a change notification or external operation events,
 * and updated from the terminal's output devices. Targets are resolved for a handler, for a
 * handler narrowed by order context, or by device code. The play methods send a sound file to the
 * resolved displays or to a single device, and a visibility check lets callers ask whether an
 * order is shown on a device first. Stop ends the service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using Brarovo.Front.Api.Data.Common;
using MelraVik.Play.Models;

namespace MelraVik.Play.Interfaces
{
  /// <summary>
  /// Asynchronous members accept an optional cancellation token, the play methods report through
  /// ArrivalsPlayResult rather than a plain flag, and GetLastKnownDisplay returns the schema
  /// version through an out parameter alongside the cached display state.
  /// </summary>
  public interface IArrivalsService
  {
    /// <summary>
    /// Discovery devices in the arrivals
    /// </summary>
    void Discover();

    /// <summary>
    /// Starts discovery on startup.
    /// </summary>
    /// <returns>true if discovery was triggered, false if not needed.</returns>
    bool DiscoverOnStartup();

    /// <summary>
    /// Handles changed settings from Arrivals (ARRIVALS_SETTINGS_CHANGED).
    /// </summary>
    System.Threading.Tasks.Task OnArrivalsSettingsChangedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether the event belongs to the Arrivals plugin and processes it.
    /// </summary>
    void OnExternalOperationChanged(global::Brarovo.Front.Api.Data.Common.ExternalOperationChangedEventArgs args);

    /// <summary>
    /// Updates local settings from the terminal's output devices.
    /// </summary>
    void UpdateFromTerminalSettings(System.Collections.Generic.IEnumerable<MelraVik.Common.Models.OutputDevice> outputDevices);

    /// <summary>
    /// Returns all displays that should receive audio for this handler.
    /// </summary>
    IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId);

    /// <summary>
    /// Returns displays that should receive audio for this handler, filtered by order context.
    /// </summary>
    IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId, ArrivalsOrderContext context);

    /// <summary>
    /// Returns all enabled displays on which a given device code is active.
    /// </summary>
    IReadOnlyList<ArrivalsTarget> ResolveTargetsByDisplayCode(string displayCode);

    /// <summary>
    /// Sends a sound to all displays resolved for the handler.
    /// </summary>
    Task<ArrivalsPlayResult> PlayOnDisplaysAsync(string soundFilePath, Guid handlerId, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a sound to the device on a specific display (for cook notifications).
    /// </summary>
    Task<ArrivalsPlayResult> PlayOnDeviceAsync(string soundFilePath, string deviceCode, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether the order is visible on the device's display.
    /// </summary>
    Task<bool> IsOrderVisibleOnDeviceAsync(string deviceCode, ArrivalsOrderContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Requests settings from Arrivals.
    /// </summary>
    System.Threading.Tasks.Task RequestSettingsFromArrivalsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sound settings from arrivals.
    /// </summary>
    ArrivalsSoundSettings GetSoundSettings();

    /// <summary>
    /// Флаг состояния: настройки Arrivals выгружены.
    /// </summary>
    bool IsArrivalsUnloaded { get; }

    /// <summary>
    /// Последнее известное состояние экрана устройства и версия его схемы.
    /// </summary>
    ArrivalsDisplaySettings GetLastKnownDisplay(string displayCode, out int schemaVersion);

    /// <summary>
    /// Останавливает сервис.
    /// </summary>
    void Stop();
  }
}
