/*
 * Runs one channel write as a resumable state machine: it checks and converts the entered text,
 * marks the node busy, awaits the node's raw write delegate, and then turns the outcome into
 * localized status text. PrepareWrite does every check before anything is flagged, and returns
 * null to stop the write. MoveNext resumes at state 0 when the awaited write completes. IsWriting
 * is cleared only once a result has arrived or the write has failed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

public sealed partial class ChannelNode
{
	private enum BitMaskFaultKind
	{
		None,
		NotHexadecimal,
		WrongWidth
	}

	[StructLayout(LayoutKind.Auto)]
	private struct ByteConversionRange
	{
		public GenericNotation from;

		public GenericNotation to;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct WriteStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// 0 while the write is pending and when execution resumes, -1 once resumed, and -2 when
		/// finished; by then the builder holds the result or the exception.
		/// </summary>
		public int state;

		public AsyncTaskMethodBuilder builder;

		public IStringLocalizer text;

		public ChannelNode owner;

		/// <summary>
		/// Keeps the pending write's awaiter across the suspension; it is reset on resume so the
		/// finished task is not kept alive.
		/// </summary>
		private ConfiguredTaskAwaitable<LogicWriteOutcome>.ConfiguredTaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = state;
			ChannelNode channelNode = owner;
			try
			{
				bool nothingToWrite = false;
				object obj = null;
				if (num != 0)
				{
					ArgumentNullException.ThrowIfNull(text, "text");
					obj = PrepareWrite(channelNode, text);
					nothingToWrite = obj == null;
					if (!nothingToWrite)
					{
						// Set only after PrepareWrite has produced a value, so a rejected entry
						// leaves the node idle with its rejection message showing; while true,
						// PrepareWrite refuses any further write.
						channelNode.IsWriting = true;
						channelNode.WriteStatus = (string)text["Tag_Writing"];
					}
				}
				if (!nothingToWrite)
				{
					try
					{
						ConfiguredTaskAwaitable<LogicWriteOutcome>.ConfiguredTaskAwaiter awaiter;
						if (num != 0)
						{
							awaiter = channelNode.WriteRaw(channelNode.TagKey, obj).ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								// Records state 0 before handing itself to the builder, so the
								// next MoveNext skips validation and reads the saved awaiter
								// instead.
								num = state = 0;
								this.awaiter = awaiter;
								builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = this.awaiter;
							this.awaiter = default(ConfiguredTaskAwaitable<LogicWriteOutcome>.ConfiguredTaskAwaiter);
							num = state = -1;
						}
						LogicWriteOutcome result = awaiter.GetResult();
						channelNode.WriteStatus = ChannelNode.WriteResultText(result, text);
					}
					finally
					{
						// Skipped while suspended (num is 0), so IsWriting stays true until the
						// write ends; after resume num is -1, so it is cleared even when GetResult
						// throws.
						if (num < 0)
						{
							channelNode.IsWriting = false;
						}
					}
				}
			}
			catch (Exception exception)
			{
				state = -2;
				builder.SetException(exception);
				return;
			}
			state = -2;
			builder.SetResult();
		}

		/// <summary>
		/// Returns the value to send, or null to cancel. Each rejection sets its own status, except
		/// a missing write delegate or a write already in progress, which stop silently. The entry
		/// is run backwards through the preview tag's pipeline to a raw value, which is then
		/// range-checked and coerced.
		/// </summary>
		private static object PrepareWrite(ChannelNode channelNode, IStringLocalizer text)
		{
			if (channelNode.WriteRaw == null || channelNode.IsWriting)
			{
				return null;
			}
			object obj2 = channelNode.BuildWriteInput();
			if (obj2 == null)
			{
				channelNode.WriteStatus = (string)text["Tag_WriteNeedsValue"];
				return null;
			}
			Tag tag = channelNode.CreatePipelinePreviewTag();
			object obj3 = tag.ReverseToRaw(obj2);
			// Range rejection needs both an out-of-range value and known integer bounds for the
			// type; without bounds, the value goes on to coercion.
			if (ValueConversion.IsOutsideIntegerRange(obj3, tag.OpcUaType) && ValueConversion.TryGetIntegerRange(tag.OpcUaType, out Int128 min, out Int128 max))
			{
				channelNode.WriteStatus = (string)text["Tag_WriteOutsideTypeRange", channelNode.WriteText?.Trim() ?? string.Empty, tag.OpcUaType, min.ToString(CultureInfo.InvariantCulture), max.ToString(CultureInfo.InvariantCulture)];
				return null;
			}
			// A null raw value skips coercion and is reported as not converted.
			object obj = ((obj3 != null) ? tag.CoerceForWrite(obj3) : null);
			if (obj == null)
			{
				channelNode.WriteStatus = (string)text["Tag_WriteNotConverted"];
			}
			return obj;
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			builder.SetStateMachine(stateMachine);
		}
	}
}
