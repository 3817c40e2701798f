// Stand-in for the host's API (Brarovo.Front.Api.Data.Common): the POS front program is not here.
namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Create,
        Update,
        Remove
    }
}
