// Stand-in for the host's API (Brarovo.Front.Api.Data.Security): the POS front program is not here.
using System;

namespace Brarovo.Front.Api.Data.Security
{
    /// <summary>
    /// An employee of the restaurant, e.g. the courier of a delivery order.
    /// </summary>
    public interface IUser
    {
        Guid Id { get; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }
}
