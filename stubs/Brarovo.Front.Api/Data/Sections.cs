// Stand-in for the host's API (Brarovo.Front.Api.Data.Organization.Sections): the POS front program is not here.
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    /// <summary>
    /// A hall of the restaurant with its tables, served by one terminals group.
    /// </summary>
    public interface IRestaurantSection
    {
        IReadOnlyList<ITable> Tables { get; }

        ITerminalsGroup TerminalsGroup { get; }
    }

    public class RestaurantSection : IRestaurantSection
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable>();

        public ITerminalsGroup TerminalsGroup { get; set; }
    }

    public interface ITable
    {
        Guid Id { get; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public IRestaurantSection RestaurantSection { get; set; }
    }
}
