/*
 * Plugin settings contracts: an on/off flag, and a version object tagged by VersionType.
 */
namespace MelraVik.Common.Models.Configs
{
    interface IPluginConfig
    {
        bool IsEnabled { get; set; }

        IVersion Versions { get; set; }
    }
    public interface IVersion
    {
        string VersionType { get; set; }
    }

}
