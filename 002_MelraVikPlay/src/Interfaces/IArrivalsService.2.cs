/*
 * Contract for a service that finds arrival displays, keeps their settings and plays sound files
 * on them. Targets are resolved by handler id, optionally narrowed by an order context, or by
 * display code. Sounds go to all targets of a handler or to one device code, and a separate check
 * asks whether an order shows on a device. Settings arrive from terminal output devices, external
 * operation events and explicit requests.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using MelraVik.Play.Models;
using Brarovo.Front.Api.Data.Common;

namespace MelraVik.Play.Interfaces
{
    public interface IArrivalsService
    {
        void Discover();
        bool DiscoverOnStartup();
        Task OnArrivalsSettingsChangedAsync(CancellationToken cancellationToken = default(CancellationToken));
        void OnExternalOperationChanged(ExternalOperationChangedEventArgs args);
        void UpdateFromTerminalSettings(IEnumerable<OutputDevice> outputDevices);
        IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId);
        IReadOnlyList<ArrivalsTarget> ResolveTargets(Guid handlerId, ArrivalsOrderContext context);
        IReadOnlyList<ArrivalsTarget> ResolveTargetsByDisplayCode(string displayCode);
        Task<ArrivalsPlayResult> PlayOnDisplaysAsync(string soundFilePath, Guid handlerId, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default(CancellationToken));
        Task<ArrivalsPlayResult> PlayOnDeviceAsync(string soundFilePath, string deviceCode, ArrivalsOrderContext context = null, CancellationToken cancellationToken = default(CancellationToken));
        Task<bool> IsOrderVisibleOnDeviceAsync(string deviceCode, ArrivalsOrderContext context, CancellationToken cancellationToken = default(CancellationToken));
        Task RequestSettingsFromArrivalsAsync(CancellationToken cancellationToken = default(CancellationToken));
        ArrivalsSoundSettings GetSoundSettings();
        bool IsArrivalsUnloaded { get; }
        /// <summary>
        /// Returns the last cached settings for a display code and its schema version through the
        /// out parameter.
        /// </summary>
        ArrivalsDisplaySettings GetLastKnownDisplay(string displayCode, out int schemaVersion);
        void Stop();
    }
}
