// Stand-in for the host's API (Brarovo.Front.Api.UI): the POS front program is not here.
namespace Brarovo.Front.Api.UI
{
    /// <summary>
    /// Messages shown to the cashier on the front screen.
    /// </summary>
    public interface ICashierMessages
    {
        void ShowWarning(string message);
    }
}
