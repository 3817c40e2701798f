// Stand-in for the host's API (Brarovo.Front.Api.Data.Orders): the POS front program is not here.
namespace Brarovo.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }
}
