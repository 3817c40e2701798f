/*
 * Forwards each of the cloud client's log calls unchanged to the plugin logger (info, warning,
 * error, and error with exception), so cloud client messages end up in the plugin's own log. The
 * constructor rejects a null logger.
 */
using System;

using MelraVik.Play.Interfaces;

using Brarovo.Front.Api.CloudApi.Client;

namespace MelraVik.Play.Infrastructure
{
    public sealed class CloudApiClientLogAdapter : ICloudApiClientLog
    {
        private readonly IPluginLogger log;

        public CloudApiClientLogAdapter(IPluginLogger log)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public void Info(string message)
        {
            log.Info(message);
        }

        public void Warn(string message)
        {
            log.Warn(message);
        }

        public void Error(string message)
        {
            log.Error(message);
        }

        public void Error(string message, Exception exception)
        {
            log.Error(message, exception);
        }
    }
}
