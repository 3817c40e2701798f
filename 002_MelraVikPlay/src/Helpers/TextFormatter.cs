using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelraVik.Common.Enums;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Text is lowercased, template blocks are normalized, the text is split into a linked list of
    /// typed nodes, and the nodes are then joined into clauses with pauses.
    /// </summary>
    public class TextFormatter : ITextFormatter
    {
        // Регулярные выражения для обнаружения чисел, предлогов и пунктуации
        private static readonly Regex _digitsRegex = new Regex(@"\d+", RegexOptions.Compiled);
        private static readonly Regex _splitRegex = new Regex(@"([^.!?;]+)([.!?;]?)", RegexOptions.Compiled);
        /// <summary>
        /// The hyphen is included, so "кто-то" splits into Word "кто", Punctuation "-" and Word
        /// "то". '_', '{' and '}' are not included.
        /// </summary>
        private static readonly Regex _punctuationOnlyRegex = new Regex(@"^[,;.!?:""'()\-]+$", RegexOptions.Compiled);
        private static readonly Regex _punctuationInWordRegex = new Regex(@"[,;.!?:""'()\-]+", RegexOptions.Compiled);
        /// <summary>
        /// Unequal brace counts are accepted, so "{{a}" normalizes to "{a}". Names with any
        /// character outside ASCII letters, digits, '_' and '-' (for example Cyrillic) do not
        /// match. Braces are not in the punctuation set, so such a block stays inside an ordinary
        /// Word node with its braces.
        /// </summary>
        private static readonly Regex _templateRegex = new Regex(@"\{+([a-zA-Z0-9_-]+)\}+", RegexOptions.Compiled);
        /// <summary>
        /// The match is against the whole lowercase word. "в," counts as a preposition only after
        /// AddWordNode gets "в" with the comma split off.
        /// </summary>
        private static readonly HashSet<string> _prepositions = new HashSet<string>
        {
            "в", "на", "к", "с", "по", "о", "об", "от", "до", "за", "из", "у", "для",
            "при", "через", "между", "под", "над", "про", "без", "со", "как", "вместо", 
            "вдоль", "вокруг", "впереди", "внутри", "снаружи", "перед", "после", "не", "и"
        };

        private const string TemplateSplitPattern = @"\{+[a-zA-Z0-9_-]+\}+";
        private const string TemplatePattern = @"\{+([a-zA-Z0-9_-]+)\}+";

        private readonly int _numberSplitDigitsCount;
        private readonly bool _noMergeNumberGeneration;

        public TextFormatter(int numberSplitDigitsCount, bool noMergeNumberGeneration = false)
        {
            _numberSplitDigitsCount = numberSplitDigitsCount;
            _noMergeNumberGeneration = noMergeNumberGeneration;
        }

        // Приведение всех вариантов представления блоков {...} к виду {название}
        private string NormalizeBraces(string text)
        {
            // Пример: {{название}} -> {название}
            return _templateRegex.Replace(text, m => "{" + m.Groups[1].Value + "}");
        }
        
        public async Task<List<Clause>> GetClausesFromText(string text, Guid voiceId)
        {
            var clauseParameters = new ClauseParameters { };
        
            return GetClausesFromTextInternal(text, clauseParameters);
        }

        
        /// <summary>
        /// Получить из текста клаузы для речь движка
        /// </summary>
        /// <param name="text">Текст для обработки.</param>
        /// <param name="clauseParameters">Параметры клауз.</param>
        /// <returns>Список клауз</returns>
        private List<Clause> GetClausesFromTextInternal(string text, ClauseParameters clauseParameters)
        {
            // Null, empty or whitespace-only text gives an empty list.
            if (string.IsNullOrWhiteSpace(text))
                return new List<Clause>();

            // Приводим всё к единому регистру
            text = text.ToLowerInvariant();

            // Приводим все блоки {...} к корректному виду
            text = NormalizeBraces(text);

            // Разделяем текст на отдельные слова
            LinkedList<ClauseNode> words = SplitIntoClausesNodes(text);

            // Поставим паузы между клаузами
            return ApplyPauses(clauseParameters, words);
        }

        /// <summary>
        /// Обрабатывает специальные блоки шаблонов {...} и выполняет разделение текста на слова.
        /// </summary>
        public LinkedList<ClauseNode> SplitIntoClausesNodes(string text)
        {
            var result = new LinkedList<ClauseNode>();
            if (string.IsNullOrWhiteSpace(text))
                return result;

            // Regex.Split keeps captured delimiters, so each template block comes back as its own
            // element. "ул {street} 5" gives "ул ", "{street}", " 5".
            var partsWithBraces = Regex.Split(text, "(" + TemplateSplitPattern + ")");
            foreach (var part in partsWithBraces)
            {
                // Split yields empty strings at the edges, and between blocks that touch each
                // other.
                if (string.IsNullOrWhiteSpace(part))
                    continue;
                // Parts captured by the split are exactly one block each; plain-text parts contain
                // no whole block, so the equality check fails for them.
                var m = _templateRegex.Match(part);
                // Блок-шаблон
                if (m.Success && m.Value == part)
                {
                    result.AddLast(new ClauseNode
                    {
                        Text = "{",
                        Type = ClauseNodeType.BraceOpen
                    });
                    var innerContent = m.Groups[1].Value;
                    // The name goes through the normal splitting. "item_12" gives Word "item_" and
                    // Digits "12", and a '-' in the name becomes a Punctuation node.
                    SplitIntoClausesNodesInternal(ref result, innerContent);
                    result.AddLast(new ClauseNode
                    {
                        Text = "}",
                        Type = ClauseNodeType.BraceClose
                    });
                }
                // Обычный текст
                else
                {
                    SplitIntoClausesNodesInternal(ref result, part);
                }
            }
            return result;
        }
        

        private void SplitIntoClausesNodesInternal(ref LinkedList<ClauseNode> result, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            // Разделяем текст на клаузы (части, разделенные знаками препинания)
            var clauseMatches = _splitRegex.Matches(text);

            // This happens only when the text is made only of . ! ? ; characters, for example
            // "?!". The whole run becomes one ClauseEnd node, and its pause is looked up by that
            // full string.
            if (clauseMatches.Count == 0)
            {
                // Если клауз не найдено - обрабатываем весь текст как конец клаузы
                var trimmedText = text.Trim();
                if (!string.IsNullOrEmpty(trimmedText))
                {
                    result.AddLast(new ClauseNode
                    {
                        Text = trimmedText,
                        Type = ClauseNodeType.ClauseEnd
                    });
                }
                return;
            }

            // Обрабатываем каждую клаузу отдельно
            foreach (Match clauseMatch in clauseMatches)
            {
                // Group 1 needs at least one character other than . ! ? ;, so in a run of
                // terminators only the first one is kept. "да?!" yields "да" with "?", and the "!"
                // matches nothing and is dropped. Commas and colons stay inside group 1 and are
                // split off later as Punctuation nodes.
                var clauseContent = clauseMatch.Groups[1].Value.Trim();
                var punctuation = clauseMatch.Groups[2].Value.Trim();

                // Обрабатываем саму клаузу
                HandleClause(ref result, clauseContent.ToLowerInvariant());

                // Добавляем знак препинания, если он есть
                if (!string.IsNullOrEmpty(punctuation))
                {
                    result.AddLast(new ClauseNode
                    {
                        Text = punctuation,
                        Type = ClauseNodeType.ClauseEnd
                    });
                }
            }
        }

        /// <summary>
        /// Разбирает строку на слова.
        /// </summary>
        private void HandleClause(ref LinkedList<ClauseNode> result, string clauseText)
        {
            if (string.IsNullOrWhiteSpace(clauseText))
                return;

            // Разделяем клаузу на слова
            var words = clauseText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0)
                return;

            // Words are separated only by ' '. A tab or line break stays inside a word and ends up
            // in Word text.
            foreach (var word in words)
            {
                // Проверяем, является ли слово предлогом
                if (_prepositions.Contains(word))
                {
                    result.AddLast(new ClauseNode
                    {
                        Text = word,
                        Type = ClauseNodeType.Preposition
                    });
                    continue;
                }

                // Проверяем, является ли слово только знаком препинания
                if (_punctuationOnlyRegex.IsMatch(word))
                {
                    result.AddLast(new ClauseNode
                    {
                        Text = word,
                        Type = ClauseNodeType.Punctuation
                    });
                    continue;
                }

                // Проверяем, является ли слово только числом
                if (word.All(char.IsDigit))
                {
                    // char.IsDigit accepts any Unicode decimal digit. Such strings fail
                    // long.TryParse in SplitNumber and stay whole.
                    SplitNumberToClauseNodes(ref result, word);
                    continue;
                }

                // Обрабатываем слово, которое может содержать числа и/или знаки препинания
                HandleWordByPunctuation(ref result, word);
            }
        }


        /// <summary>
        /// Обрабатывает слово, разделяя его по знакам препинания
        /// </summary>
        private void HandleWordByPunctuation(ref LinkedList<ClauseNode> result, string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return;

            // Ищем все знаки препинания в слове
            var punctuationMatches = _punctuationInWordRegex.Matches(word);

            if (punctuationMatches.Count > 0)
            {
                // Есть знаки препинания - нужно разделить
                var currentIndex = 0;

                foreach (Match match in punctuationMatches)
                {
                    // Добавляем часть до знака препинания
                    if (match.Index > currentIndex)
                    {
                        var wordPart = word.Substring(currentIndex, match.Index - currentIndex).Trim();
                        if (!string.IsNullOrWhiteSpace(wordPart))
                        {
                            AddWordNode(ref result, wordPart);
                        }
                    }

                    // Добавляем сам знак препинания
                    result.AddLast(new ClauseNode
                    {
                        Text = match.Value,
                        Type = ClauseNodeType.Punctuation
                    });

                    currentIndex = match.Index + match.Length;
                }

                // Добавляем остаток слова после последнего знака препинания
                if (currentIndex < word.Length)
                {
                    var remainingPart = word.Substring(currentIndex).Trim();
                    if (!string.IsNullOrWhiteSpace(remainingPart))
                    {
                        AddWordNode(ref result, remainingPart);
                    }
                }
            }
            else
            {
                // Знаков препинания нет - обрабатываем как обычное слово
                AddWordNode(ref result, word);
            }
        }

        /// <summary>
        /// Добавляет слово в результат, определяя тип (предлог, число или обычное слово)
        /// </summary>
        private void AddWordNode(ref LinkedList<ClauseNode> result, string word)
        {
            // Проверяем предлог
            if (_prepositions.Contains(word))
            {
                // This catches prepositions glued to punctuation. "(в" gives Punctuation "(" and
                // Preposition "в".
                result.AddLast(new ClauseNode
                {
                    Text = word,
                    Type = ClauseNodeType.Preposition
                });
            }
            // Проверяем и обрабатываем числа
            else
            {
                HandleWordByNumbers(ref result, word);
            }
        }

        /// <summary>
        /// Обрабатывает слово, разделяя его по числам (если они есть)
        /// </summary>
        private void HandleWordByNumbers(ref LinkedList<ClauseNode> result, string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return;

            var numberMatches = _digitsRegex.Matches(word);

            if (numberMatches.Count > 0)
            {
                // Есть числа - нужно разделить
                var currentIndex = 0;

                foreach (Match match in numberMatches)
                {
                    // Добавляем часть до числа
                    if (match.Index > currentIndex)
                    {
                        var textPart = word.Substring(currentIndex, match.Index - currentIndex)
                            .Trim();
                        if (!string.IsNullOrWhiteSpace(textPart))
                        {
                            result.AddLast(new ClauseNode
                            {
                                Text = textPart,
                                Type = ClauseNodeType.Word
                            });
                        }
                    }

                    // Добавляем число
                    SplitNumberToClauseNodes(ref result, match.Value);

                    currentIndex = match.Index + match.Length;
                }

                // Добавляем остаток слова после последнего числа
                if (currentIndex < word.Length)
                {
                    var remainingPart = word.Substring(currentIndex).Trim();
                    if (!string.IsNullOrWhiteSpace(remainingPart))
                    {
                        result.AddLast(new ClauseNode
                        {
                            Text = remainingPart,
                            Type = ClauseNodeType.Word
                        });
                    }
                }
            }
            else
            {
                // Чисел нет - обычное слово
                result.AddLast(new ClauseNode
                {
                    Text = word.Trim(),
                    Type = ClauseNodeType.Word
                });
            }
        }


        
        /// <summary>
        /// This joins nodes into spoken clauses. The texts of Punctuation, "{" and "}" nodes are
        /// never added to clause text; they only serve as keys for pause lookup. Pauses are merged
        /// with Math.Max, so a clause keeps the largest pause of the symbols around it.
        /// </summary>
        private List<Clause> ApplyPauses(ClauseParameters clauseParameters, LinkedList<ClauseNode> clauseNodes)
        {
            var result = new List<Clause>();
            if(clauseNodes == null || clauseNodes.Count == 0)
                return result;

            // Итерируем по всем узлам, формируя клаузы и назначая подходящие паузы
            var currentNode = clauseNodes.First;
            Clause currentClause = null;

            while (currentNode != null)
            {
                var prevNode = currentNode.Previous;
                var nextNode = currentNode.Next;
                var text = currentNode.Value?.Text;
                
                if (string.IsNullOrWhiteSpace(text))
                {
                    currentNode = nextNode;
                    continue;
                }

                switch (currentNode.Value.Type)
                {
                    // Prepositions in a row split apart. "не в доме" gives "не" and "в доме",
                    // while "дом на" stays one clause.
                    case ClauseNodeType.Preposition:
                    {
                        // Если перед предлогом число, клауза {...} или другой предлог, то начинаем новую клаузу
                        // Иначе к текущей клаузе добавляем через пробел
                        if (prevNode != null && (
                                prevNode.Value.Type == ClauseNodeType.Digits ||
                                prevNode.Value.Type == ClauseNodeType.BraceClose ||
                                prevNode.Value.Type == ClauseNodeType.Preposition)
                            )
                        {
                            if (currentClause != null)
                                result.Add(currentClause);
                            currentClause = new Clause { Text = text, Pause = 0 };
                        }
                        else
                        {
                            if (currentClause == null)
                                currentClause = new Clause { Text = text, Pause = 0 };
                            else
                                currentClause.Text += $" {text}";
                        }
                        break;
                    }

                    case ClauseNodeType.Punctuation:
                    {
                        // Назначение пауз
                        if (currentClause != null && prevNode != null)
                        {
                            // Punctuation sets a pause only when it touches a number or a template
                            // block. Between plain words it is silent and not spoken, so "да, нет"
                            // becomes one clause, "да нет".
                            if (prevNode.Value.Type == ClauseNodeType.Digits ||
                                prevNode.Value.Type == ClauseNodeType.BraceClose)
                            {
                                // Пауза после числа или клаузы {...}
                                currentClause.Pause = Math.Max(currentClause.Pause,
                                    GetPauseForSymbol(text, clauseParameters) ?? 0);
                            }

                            if (nextNode != null)
                            {
                                if (nextNode.Value.Type == ClauseNodeType.Digits ||
                                    nextNode.Value.Type == ClauseNodeType.BraceOpen)
                                {
                                    // Пауза перед числом или клаузой {...}
                                    currentClause.Pause = Math.Max(currentClause.Pause,
                                        GetPauseForSymbol(text, clauseParameters) ?? 0);
                                }
                            }

                            // Closing here matters: the next Word sees Punctuation as its previous
                            // node, not Digits, and without this it would be appended to the
                            // number clause.
                            if (prevNode.Value.Type == ClauseNodeType.Digits)
                            {
                                // Завершаем клаузу после пунктуации, которая идет за числом
                                result.Add(currentClause);
                                currentClause = null;
                            }
                        }

                        break;
                    }
                    case ClauseNodeType.Digits:
                    {
                        // Число начинает новую клаузу
                        if (currentClause != null)
                        {
                            // Adjacent Digits nodes are treated as one number with no gap, even
                            // when they came from separate words such as "12 34".
                            if (prevNode != null && prevNode.Value.Type == ClauseNodeType.Digits)
                            {
                                // Между частями числа паузы нет
                                currentClause.Pause = 0;
                            }

                            result.Add(currentClause);
                        }

                        // Every digit group is a clause of its own.
                        currentClause = new Clause { Text = text, Pause = 0 };
                        break;
                    }

                    case ClauseNodeType.Word:
                    {
                        // Если перед словом число, то начинаем новую клаузу
                        if (currentClause != null && prevNode != null &&
                            prevNode.Value.Type == ClauseNodeType.Digits)
                        {
                            result.Add(currentClause);
                            currentClause = new Clause { Text = text, Pause = 0 };
                        }
                        else if (currentClause == null)
                            currentClause = new Clause { Text = text, Pause = 0 };
                        else
                            currentClause.Text += $" {text}";
                        break;
                    }
                    case ClauseNodeType.BraceOpen:
                    {
                        // Завершаем клаузу перед блоком {...}
                        if (currentClause != null)
                        {
                            if (prevNode != null)
                            {
                                // A pause for "{" is added only after a block, a number or a
                                // preposition. After a plain word the clause closes with the pause
                                // it already has.
                                if
                                (
                                    prevNode.Value.Type == ClauseNodeType.BraceClose ||
                                    prevNode.Value.Type == ClauseNodeType.Digits ||
                                    prevNode.Value.Type == ClauseNodeType.Preposition
                                )
                                {
                                    // Пауза перед знаком {
                                    currentClause.Pause = Math.Max(currentClause.Pause,
                                        GetPauseForSymbol(text, clauseParameters) ?? 0);
                                }
                            }
                            
                            result.Add(currentClause);
                            currentClause = null;
                        }
                        break;
                    }
                    case ClauseNodeType.BraceClose:
                    {
                        // Пауза после блока {...}
                        if (currentClause != null)
                        {
                            currentClause.Pause = Math.Max(currentClause.Pause,
                                GetPauseForSymbol(text, clauseParameters) ?? 0);

                            // Если дальше идет конец клаузы, то клауза завершится на нем
                            if (nextNode != null && nextNode.Value?.Type == ClauseNodeType.ClauseEnd)
                                break;

                            // This runs only when no terminator follows. Otherwise the ClauseEnd
                            // node appends the terminator and closes the clause.
                            result.Add(currentClause);
                            currentClause = null;
                        }
                        break;
                    }
                    // When no clause is open, for example after punctuation has closed a number
                    // clause, the terminator and its pause are dropped.
                    case ClauseNodeType.ClauseEnd:
                    {
                        // Пауза после знака препинания влияет на значение паузы текущей клаузы
                        if (currentClause != null)
                        {
                            currentClause.Pause = Math.Max(currentClause.Pause,
                                GetPauseForSymbol(text, clauseParameters) ?? 0);
                            // The terminator is appended without a space: "привет" becomes
                            // "привет.".
                            currentClause.Text += text;
                            result.Add(currentClause);
                            currentClause = null;
                        }
                        break;
                    }
                }
                currentNode = nextNode;
            }

            // Сохраняем незавершенную клаузу
            if (!string.IsNullOrWhiteSpace(currentClause?.Text))
                result.Add(currentClause);

            // После последней клаузы пауза не нужна
            if (result.Count > 0)
                result[result.Count - 1].Pause = 0;

            return result;
        }

        
        private int? GetPauseForSymbol(string symbol, ClauseParameters clauseParameters)
        {
            if (clauseParameters == null)
                return null;
            // The lookup uses an exact string match, and the first entry wins on duplicates. It
            // returns null when there are no parameters, no list or no entry, and callers treat
            // null as 0.
            return clauseParameters.Pauses?.FirstOrDefault(p => p.Symbol == symbol)?.Pause;
        }

        private string ExpandTemplatesInText(string text)
        {
            var result = _templateRegex.Replace(text, match =>
            {
                var templateName = match.Groups[1].Value.Trim(new char[] { '{', '}' });
                
                // Шаблоны только находим, но не разворачиваем
                return match.Value;
            });

            return result;
        }

        private void SplitNumberToClauseNodes(ref LinkedList<ClauseNode> clauseNodes, string digits)
        {
            if(string.IsNullOrWhiteSpace(digits))
                return;

            // In this mode the whole digit string becomes one Digits node, with leading zeros kept
            // and no grouping.
            if (_noMergeNumberGeneration)
            {
                clauseNodes.AddLast(
                    new ClauseNode
                    {
                        Text = digits,
                        Type = ClauseNodeType.Digits
                    }
                );
                return;
            }
            var numberClauses = SplitNumber(digits, _numberSplitDigitsCount);
            foreach (var part in numberClauses)
            {
                clauseNodes.AddLast(
                    new ClauseNode
                    {
                        Text = part,
                        Type = ClauseNodeType.Digits
                    }
                );
            }
        }

        private List<Clause> SplitNumberToClauses(string digits)
        {
            var numberClauses = SplitNumber(digits, _numberSplitDigitsCount);
            return numberClauses.Select(p => new Clause
            {
                Text = p,
                Pause = 0
            }).ToList();
        }

        /// <summary>
        /// Разделяет число на части для более механичной озвучки.
        /// </summary>
        /// <param name="digits">Число для разделения</param>
        /// <param name="digitsCount">Количество разрядов для одного слога</param>
        /// <returns>Список строковых представлений частей числа</returns>
        public List<string> SplitNumber(string digits, int digitsCount)
        {
            // Input longer than long allows (more than 19 digits) or made of non-ASCII digits
            // fails to parse and is returned as a single part, with no grouping.
            if (!long.TryParse(digits, out long number))
                return new List<string> { digits };

            // Минимальный размер группы - один разряд
            if(digitsCount < 1)
                digitsCount = 1;

            // Parsing drops leading zeros, so "007" gives "7". A string of only zeros gives no
            // parts and falls back to "0".
            var parts = new List<string>();
            SplitNumberInternal(number, digitsCount, parts);

            // Для нуля частей нет - возвращаем сам ноль
            if (parts.Count == 0)
                parts.Add("0");

            return parts;
        }

        /// <summary>
        /// Алгоритм простого разделения: число делится на группы по digitsCount разрядов.
        ///
        /// 4 000 000 000 - четыре миллиарда
        /// 1 000 000 - один миллион
        /// 
        /// 36 000 - тридцать шесть тысяч
        /// 65 000 - шестьдесят пять тысяч
        /// 00 007 - семь
        /// 02 001 - две тысяч один
        /// 01 005 - одна тысяча пять
        /// 00 078 - семьдесят восемь
        /// 00 741 - семьсот сорок один
        /// 365 000 - триста шестьдесят пять тысяч
        /// 101 101 - сто одна тысяча сто один
        /// </summary>
        /// <param name="number">Обрабатываемое число</param>
        /// <param name="digitsCount">Количество цифр группах по-умолчанию</param>
        /// <param name="parts">Список вывода</param>
        private void SplitNumberInternal(long number, int digitsCount, List<string> parts)
        {
            //Завершаем рекурсию
            if (number == 0)
                return;

            //Вычисляем делитель (1000 для 3 разрядов и т.д.)
            long divisor = (long)Math.Pow(10, digitsCount);

            //Рекурсивно обрабатываем старшие части числа
            var quotient = number / divisor;
            var remainder = number % divisor;

            // Higher groups are split first through recursion, so parts come out from the highest
            // group down. With digitsCount 3, 365600 gives groups 365 and 600, which become "300",
            // "65", "600". A group's scale is never added, and zero groups add nothing, so
            // 4000000000 gives only "4" and 1001 gives "1", "1".
            if (quotient > 0)
                SplitNumberInternal(quotient, digitsCount, parts);

            //Группу делим по разрядам
            SplitByPositions(remainder, parts);
        }

        /// <summary>
        /// Разделение числа по разрядам; числа от 10 до 99 остаются целыми
        /// </summary>
        /// <param name="number"></param>
        /// <param name="parts"></param>
        /// <returns></returns>
        private void SplitByPositions(long number, List<string> parts)
        {
            // A zero group adds nothing, so zeros inside a number are not spoken.
            if (number == 0)
                return;

            if (number >= 10 && number <= 99)
            {
                parts.Add(number.ToString());
                return;
            }

            // Each non-zero digit becomes the digit times its place inside the group, not inside
            // the whole number. 105 gives "100", "5", and with digitsCount 4 the group 1234 gives
            // "1000", "200", "34".
            var splitParts = new List<long>();
            var position = 1;
            var remainingNumber = number;

            while (remainingNumber > 0)
            {
                // На первом шаге последние две цифры от 10 до 99 берем целиком
                if (position == 1)
                {
                    // Only on the first step the last two digits stay whole when they are 10..99,
                    // so 110 gives "100", "10" and 365 gives "300", "65". For 205 the pair is 05,
                    // so the digits go one by one and give "200", "5".
                    long lastTwoDigits = remainingNumber % 100;
                    if (lastTwoDigits >= 10 && lastTwoDigits <= 99)
                    {
                        splitParts.Add(lastTwoDigits);
                        remainingNumber /= 100;
                        position *= 100;
                        continue;
                    }
                }

                // Берем текущую цифру с учетом позиции
                // Разделяем число на отдельные разряды (например, 365600 на 300000, 60000, 5000, 600)
                long digit = remainingNumber % 10;

                // Игнорируем нули
                if (digit != 0)
                    splitParts.Add(digit * position);

                // Переходим к следующему разряду
                remainingNumber /= 10;
                position *= 10;
            }

            // Восстанавливаем правильный порядок (от старших разрядов к младшим)
            splitParts.Reverse();

            // Добавляем результаты
            foreach (var part in splitParts)
                parts.Add(part.ToString());
        }
    }

} 
