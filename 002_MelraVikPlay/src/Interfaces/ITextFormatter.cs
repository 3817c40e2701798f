/*
 * Splits text into clauses for a given voice or into a linked list of clause nodes, and turns a
 * digit string into phrases in fixed-size groups.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface ITextFormatter
    {
        Task<List<Models.Clause>> GetClausesFromText(string text, Guid voiceId);

        /// <summary>
        /// Разбивает последовательность цифр на группы фиксированной длины
        /// и переводит каждую группу в фразу.
        /// </summary>
        List<string> SplitNumber(string digits, int digitsCount);

        /// <summary>
        /// Разбивает строку на двухсвязный список узлов клауз.
        /// </summary>
        LinkedList<Models.ClauseNode> SplitIntoClausesNodes(string text);
    }
}
