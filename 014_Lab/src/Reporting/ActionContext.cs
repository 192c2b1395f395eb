/*
 * Holds the writer, time budget and localizer for one action evaluation, and collects the write
 * failures recorded while that evaluation runs.
 */
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;

namespace Reporting
{
    /*
     * 單次動作求值上下文
     *
     * 保存本次求值使用的寫入端、時間預算與在地化文字，並累積求值期間失敗的寫入。
     */
    internal sealed class ActionContext
    {
        private readonly List<ActionWriteFailure> failedWrites;
        private readonly ILogicWriter sink;
        private readonly TimeBudgetConstraint timeLimit;
        private readonly IStringLocalizer text;

        public ActionContext(ILogicWriter sink, TimeBudgetConstraint timeLimit, IStringLocalizer text)
        {
            failedWrites = new List<ActionWriteFailure>();
            this.sink = sink;
            this.timeLimit = timeLimit;
            this.text = text;
        }

        public ILogicWriter Sink => sink;

        public TimeBudgetConstraint TimeLimit => timeLimit;

        public IStringLocalizer Text => text;

        public IReadOnlyList<ActionWriteFailure> FailedWrites => failedWrites;

        /// <summary>
        /// Appends one entry per call with no deduplication, so failing twice on the same target
        /// yields two entries in FailedWrites, kept in call order.
        /// </summary>
        public void AddFailure(string target, string error)
        {
            failedWrites.Add(new ActionWriteFailure(target, error));
        }
    }
}
