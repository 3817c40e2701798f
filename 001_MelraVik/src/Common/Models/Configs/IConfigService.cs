/*
 * Contract for a service that reports device information as one string.
 */
namespace MelraVik.Common.Models.Configs
{
    public interface IConfigService
    {
        string GetDeviceInfo();
    }
}
