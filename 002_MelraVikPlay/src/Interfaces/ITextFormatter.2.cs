using System.Collections.Generic;
using System.Threading.Tasks;
using MelraVik.Play.Models;

namespace MelraVik.Play.Interfaces
{
    /// <summary>
    /// Сервис форматирования текста звукового уведомления
    /// </summary>
    public interface ITextFormatter
    {
        /// <summary>
        /// The async form takes a voice id and returns Clause objects. SplitIntoClausesNodes is
        /// synchronous and returns ClauseNode items in a LinkedList.
        /// </summary>
        Task<List<Clause>> GetClausesFromText(string text, System.Guid voiceId);
        /// <summary>
        /// Разделить число на отдельные разряды, удобные для произноошения 
        /// </summary>
        List<string> SplitNumber(string digits, int digitsCount);
        
        LinkedList<Models.ClauseNode> SplitIntoClausesNodes(string text);
    }
}
