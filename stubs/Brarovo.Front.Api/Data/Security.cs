// Stand-in for the host's API (Brarovo.Front.Api.Data.Security): the POS front program is not here.
namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}
