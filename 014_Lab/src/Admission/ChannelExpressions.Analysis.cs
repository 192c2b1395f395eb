/*
 * Checks an occurrence condition written as a script expression and lists the channel names it
 * reads. Analyze first rejects blank input, parse failures and anything other than one expression
 * statement. It then walks the syntax tree with the local Visit function. Visit shares three
 * things with Analyze: the reference list, the set of channel-object nodes already consumed, and
 * the first error. Once a branch sets that error, every later Visit call returns at once.
 */
using Acornima;
using Acornima.Ast;
using Lab.Desktop.Application.Services.Process;

#nullable enable

namespace Admission
{
   internal static partial class ChannelExpressions
   {
      /// <summary>
      /// Parses a condition and collects its <c>Channels.Name</c> references, in source order. A
      /// condition must be one expression; <c>Channels</c> may only be used as
      /// <c>Channels.&lt;name&gt;</c>, and the dynamic globals (<c>globalThis</c>, <c>eval</c>,
      /// <c>Function</c>) are refused. The first problem found is the result's error.
      /// </summary>
      internal static AnalysisResult Analyze(string source)
      {
         if (string.IsNullOrWhiteSpace(source))
         {
            return AnalysisResult.Create(new OccurrenceConditionError(OccurrenceConditionErrorReason.Required));
         }

         Script script;
         try
         {
            // Any parser exception becomes a syntax error that carries only the first line of its
            // message.
            script = new Parser().ParseScript(source);
         }
         catch (Exception exception)
         {
            return AnalysisResult.Create(
               new OccurrenceConditionError(OccurrenceConditionErrorReason.SyntaxError, FirstMessageLine(exception.Message)),
               syntaxError: true);
         }

         // A program such as "a; b", or a declaration, fails here even when each part would pass
         // alone.
         if (script.Body.Count != 1 || script.Body[0] is not ExpressionStatement)
         {
            return AnalysisResult.Create(new OccurrenceConditionError(OccurrenceConditionErrorReason.NotSingleExpression));
         }

         var references = new List<ChannelReference>();
         var channelObjects = new HashSet<Node>();
         OccurrenceConditionError? error = null;
         Visit(script);
         return error is null ? new AnalysisResult(references, null) : AnalysisResult.Create(error);

         void Visit(Node node)
         {
            if (error is not null)
            {
               return;
            }

            switch (node)
            {
               // Matches a non-computed member read on an identifier named ChannelsIdentifier,
               // such as "Channels.a". A computed form like Channels["a"] is refused. The branch
               // returns without visiting children, so this object identifier never reaches the
               // bare-name case below.
               case MemberExpression { Object: Identifier { Name: ChannelsIdentifier } channels } member:
                  channelObjects.Add(channels);
                  if (member.Computed)
                  {
                     error = new OccurrenceConditionError(OccurrenceConditionErrorReason.ComputedChannelReference);
                     return;
                  }

                  if (member.Property is not Identifier property)
                  {
                     error = new OccurrenceConditionError(OccurrenceConditionErrorReason.ChannelPropertyMissing);
                     return;
                  }

                  // Start and End are the property name's source offsets. For example, "Channels.a
                  // > Channels.b" yields a, then b, each with its own span.
                  references.Add(new ChannelReference(property.Name, property.Start, property.End));
                  return;
               // Any other use of the name, such as passing it as a function argument, is refused.
               // A node already recorded as a member's object is exempt.
               case Identifier { Name: ChannelsIdentifier } bare when !channelObjects.Contains(bare):
                  error = new OccurrenceConditionError(OccurrenceConditionErrorReason.ChannelsNamespaceMisused);
                  return;
               // Names in AmbientGlobals are refused wherever they appear as identifiers, except
               // as a non-computed member's property.
               case Identifier identifier when AmbientGlobals.Contains(identifier.Name):
                  error = new OccurrenceConditionError(OccurrenceConditionErrorReason.DynamicGlobalScope);
                  return;
               // A chain such as Channels.a.b lands here first, then reaches Channels.a through
               // its object.
               case MemberExpression { Computed: false } other:
                  // Only the object side can name a global; a property such as x.eval is a member.
                  Visit(other.Object);
                  return;
            }

            // Every other node, including a computed member such as x[eval], has all its children
            // checked.
            foreach (var child in node.ChildNodes)
            {
               Visit(child);
            }
         }
      }
   }
}
