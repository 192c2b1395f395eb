/*
 * Finds member accesses of the form Channels.Name in condition expression text and renames
 * channels by splicing replacement text in at recorded character offsets. The public helpers all
 * start from Analyze. When Analyze reports a syntax error, ReplaceChannelReferences falls back to
 * a character scanner, and on any other error it replaces nothing. The scanner walks the text
 * once, skipping strings, comments and regular expression literals. It also tracks the last
 * significant token so it can tell a division slash from the start of a regular expression.
 */
using System.Text;
using Acornima;
using Acornima.Ast;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Lab.Desktop.Application.Services.Process;

#nullable enable

namespace Admission
{
   /// <summary>
   /// Finds and rewrites references to communication channels (<c>Channels.Name</c>)
   /// in condition expressions.
   /// </summary>
   internal static partial class ChannelExpressions
   {
      /// <summary>
      /// Matched ordinally, so the match is case-sensitive. The scanner ignores this word when it
      /// follows a dot, so a.Channels.X is not a reference.
      /// </summary>
      private const string ChannelsIdentifier = "Channels";

      private static readonly HashSet<string> AmbientGlobals = new(StringComparer.Ordinal)
      {
         "globalThis", "eval", "Function"
      };

      /// <summary>
      /// The scanner records a just-read keyword as '!', which EndsOperand does not accept, so in
      /// "typeof /x/" the slash opens a regular expression.
      /// </summary>
      private static readonly HashSet<string> JavaScriptKeywords = new(StringComparer.Ordinal)
      {
         "await", "break", "case", "catch", "class", "const", "continue",
         "debugger", "default", "delete", "do", "else", "export", "extends",
         "finally", "for", "function", "if", "import", "in", "instanceof",
         "let", "new", "return", "switch", "throw", "typeof", "try",
         "var", "void", "while", "with", "yield"
      };

      /// <summary>
      /// Start and End are character offsets into the source, with End exclusive. The scanner's
      /// references span only the name after the dot.
      /// </summary>
      internal readonly record struct ChannelReference(string Name, int Start, int End);

      internal sealed record AnalysisResult(
         IReadOnlyList<ChannelReference> References,
         OccurrenceConditionError? Error,
         bool SyntaxError = false)
      {
         /// <summary>
         /// Carries no references, so a failed analysis makes ContainsChannelReference false and
         /// GetChannelNames empty.
         /// </summary>
         public static AnalysisResult Create(OccurrenceConditionError error, bool syntaxError = false) =>
            new([], error, syntaxError);
      }

      public static bool ContainsChannelReference(string source, string channelName) =>
         Analyze(source).References.Any(reference => string.Equals(reference.Name, channelName, StringComparison.Ordinal));

      public static IReadOnlyList<string> GetChannelNames(string source) =>
         [.. Analyze(source).References.Select(reference => reference.Name).Distinct(StringComparer.Ordinal)];

      public static string ReplaceChannelReferences(string source, IReadOnlyDictionary<string, string> replacements)
      {
         ArgumentNullException.ThrowIfNull(source);
         ArgumentNullException.ThrowIfNull(replacements);

         // Drops pairs whose key or value is blank, and pairs that map a name to itself, since
         // replacing a name with itself changes nothing.
         var effectiveReplacements = replacements
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) &&
               !string.IsNullOrWhiteSpace(pair.Value) &&
               !string.Equals(pair.Key, pair.Value, StringComparison.Ordinal))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

         if (effectiveReplacements.Count == 0 || source.Length == 0)
         {
            return source;
         }

         var analysis = Analyze(source);

         // On a syntax error the scanner still finds references in text that does not parse. Any
         // other error leaves no candidates, so the source comes back unchanged.
         IReadOnlyList<ChannelReference> candidates = analysis.Error is null
            ? analysis.References
            : analysis.SyntaxError ? ScanChannelReferences(source) : [];

         // The sort by Start is required because the splice loop only moves forward. Removing
         // duplicate spans stops the same name from being written twice.
         var ordered = candidates
            .Where(reference => effectiveReplacements.ContainsKey(reference.Name))
            .DistinctBy(reference => (reference.Start, reference.End))
            .OrderBy(reference => reference.Start)
            .ToArray();

         if (ordered.Length == 0)
         {
            return source;
         }

         var builder = new StringBuilder(source.Length);
         var position = 0;

         // Example: source "Channels.A && Channels.B" with A mapped to X. Reference A spans 9 to
         // 10, so the builder gets "Channels.", then "X", and position becomes 10. The tail " &&
         // Channels.B" is then appended, giving "Channels.X && Channels.B".
         foreach (var reference in ordered)
         {
            builder.Append(source, position, reference.Start - position);
            builder.Append(effectiveReplacements[reference.Name]);
            position = reference.End;
         }

         builder.Append(source, position, source.Length - position);
         return builder.ToString();
      }

      private static IReadOnlyList<ChannelReference> ScanChannelReferences(string expression)
      {
         var references = new List<ChannelReference>();
         var index = 0;
         // Starts as null, which EndsOperand treats as not ending an operand, so a '/' at the very
         // start is read as a regular expression.
         char? previousToken = null;

         while (index < expression.Length)
         {
            var current = expression[index];

            if (char.IsWhiteSpace(current))
            {
               index++;
            }
            else if (current is '"' or '\'' or '`')
            {
               // A backtick literal is skipped whole, including any ${...} part, so references
               // inside a template substitution are not found. The literal counts as a value, so a
               // '/' after it is division.
               index = SkipQuotedText(expression, index, current);
               previousToken = 'v';
            }
            else if (current == '/' && index + 1 < expression.Length)
            {
               if (expression[index + 1] == '/')
               {
                  // Stops on the line break, which the next pass consumes as whitespace. Comments
                  // leave previousToken unchanged.
                  index = SkipLineComment(expression, index + 2);
               }
               else if (expression[index + 1] == '*')
               {
                  index = SkipBlockComment(expression, index + 2);
               }
               else if (EndsOperand(previousToken))
               {
                  previousToken = '/';
                  index++;
               }
               else
               {
                  index = SkipRegularExpression(expression, index + 1);
                  previousToken = 'v';
               }
            }
            else if (!IsIdentifierStart(current))
            {
               // Digits land here because they cannot start an identifier. EndsOperand accepts
               // them through IsLetterOrDigit, so "2 / x" is division.
               previousToken = current;
               index++;
            }
            else
            {
               var start = index++;
               while (index < expression.Length && IsIdentifierPart(expression[index]))
               {
                  index++;
               }

               var followsDot = previousToken == '.';
               var followsOperand = EndsOperand(previousToken);
               var word = expression.Substring(start, index - start);
               // "of" counts as a keyword only after an operand, as in "x of /re/". Elsewhere it
               // is an ordinary identifier.
               previousToken = JavaScriptKeywords.Contains(word) || word == "of" && followsOperand ? '!' : 'i';

               if (word == ChannelsIdentifier && !followsDot)
               {
                  var dot = SkipInsignificantText(expression, index);
                  if (dot < expression.Length && expression[dot] == '.')
                  {
                     var nameStart = SkipInsignificantText(expression, dot + 1);
                     if (nameStart < expression.Length && IsIdentifierStart(expression[nameStart]))
                     {
                        var nameEnd = nameStart + 1;
                        while (nameEnd < expression.Length && IsIdentifierPart(expression[nameEnd]))
                        {
                           nameEnd++;
                        }

                        // The main loop resumes right after "Channels", so the dot and the name
                        // are lexed again on later passes. This sets previousToken correctly and
                        // keeps "Channels.Channels.X" from yielding a second reference.
                        references.Add(new ChannelReference(expression.Substring(nameStart, nameEnd - nameStart), nameStart, nameEnd));
                     }
                  }
               }
            }
         }

         return references;
      }

      /// <summary>
      /// Returns the index of the first character that is neither whitespace nor part of a block
      /// comment. This may equal the length of the expression.
      /// </summary>
      private static int SkipInsignificantText(string expression, int index)
      {
         while (index < expression.Length)
         {
            if (char.IsWhiteSpace(expression[index]))
            {
               index++;
               continue;
            }

            if (index + 1 < expression.Length && expression[index] == '/' && expression[index + 1] == '*')
            {
               index = SkipBlockComment(expression, index + 2);
               continue;
            }

            break;
         }

         return index;
      }

      /// <summary>
      /// Expects index on the opening quote. A backslash consumes the next character, so \" does
      /// not close the literal. Returns the index just past the closing quote, or the length if the
      /// literal is unterminated.
      /// </summary>
      private static int SkipQuotedText(string expression, int index, char quote)
      {
         index++;
         while (index < expression.Length)
         {
            if (expression[index] == '\\')
            {
               index = Math.Min(expression.Length, index + 2);
            }
            else if (expression[index++] == quote)
            {
               break;
            }
         }

         return index;
      }

      private static int SkipLineComment(string expression, int index)
      {
         while (index < expression.Length && expression[index] is not ('\r' or '\n'))
         {
            index++;
         }

         return index;
      }

      /// <summary>
      /// An unterminated comment runs to the end of the text.
      /// </summary>
      private static int SkipBlockComment(string expression, int index)
      {
         while (index + 1 < expression.Length)
         {
            if (expression[index] == '*' && expression[index + 1] == '/')
            {
               return index + 2;
            }

            index++;
         }

         return expression.Length;
      }

      /// <summary>
      /// Expects index just past the opening slash. A '/' inside [...] does not close the literal,
      /// and the letters after the closing slash are consumed as flags. Returns the length if the
      /// literal never closes.
      /// </summary>
      private static int SkipRegularExpression(string expression, int index)
      {
         var inCharacterClass = false;
         while (index < expression.Length)
         {
            if (expression[index] == '\\')
            {
               index = Math.Min(expression.Length, index + 2);
            }
            else if (expression[index] == '[')
            {
               inCharacterClass = true;
               index++;
            }
            else if (expression[index] == ']' && inCharacterClass)
            {
               inCharacterClass = false;
               index++;
            }
            else if (expression[index++] == '/' && !inCharacterClass)
            {
               while (index < expression.Length && char.IsLetter(expression[index]))
               {
                  index++;
               }

               return index;
            }
         }

         return expression.Length;
      }

      /// <summary>
      /// Only letters, '$' and '_' qualify, so a digit never starts a word.
      /// </summary>
      private static bool IsIdentifierStart(char c) => char.IsLetter(c) || c is '$' or '_';

      private static bool IsIdentifierPart(char c) => char.IsLetterOrDigit(c) || c is '$' or '_';

      /// <summary>
      /// Decides whether the last significant token ends an operand, so that a following
      /// '/' character is the division operator (true) rather than the start of a regular
      /// expression literal (false).
      /// </summary>
      /// <param name="previousToken">
      /// The last significant token emitted so far: 'v' for a value (literal, regular expression),
      /// 'i' for an identifier, '!' for a keyword, otherwise the punctuator character itself.
      /// </param>
      private static bool EndsOperand(char? previousToken)
      {
         return previousToken is ')' or ']' or '}' or 'i' or 'v' ||
            previousToken.HasValue && char.IsLetterOrDigit(previousToken.Value);
      }

      /// <summary>
      /// Returns the first non-empty line, or the fixed text when the message holds nothing but
      /// line breaks or is empty.
      /// </summary>
      private static string FirstMessageLine(string message) =>
         message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Invalid expression.";
   }
}
