// Stand-in for the host's API (Brarovo.Front.Api.Data.Brd): the POS front program is not here.
namespace Brarovo.Front.Api.Data.Brd
{
    public enum ReserveStatus
    {
        New
    }
}
