// Stand-in for the host's API (Brarovo.Front.Api.Data.Kitchen): the POS front program is not here.
namespace Brarovo.Front.Api.Data.Kitchen
{
    public enum KitchenOrderProcessingStatus
    {
        None
    }

    public enum KitchenOrderItemProcessingStatus
    {
        Waiting
    }
}
