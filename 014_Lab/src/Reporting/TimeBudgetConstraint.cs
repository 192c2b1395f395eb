/*
 * Limits a Jint script's run time by measuring it with a Stopwatch and throwing TimeoutException
 * from Check once the elapsed time exceeds the budget. Pause and Resume leave out time spent
 * outside the script.
 */
using System;
using System.Diagnostics;
using Jint;

namespace Reporting
{
    /*
     * 腳本執行時間預算
     *
     * 以 Stopwatch 累計腳本執行時間，超過預算時拋出 TimeoutException 交給 Jint 中止執行。
     * 呼叫外部讀寫期間可暫停計時，返回腳本後再繼續。
     */
    internal sealed class TimeBudgetConstraint : Constraint
    {
        private readonly TimeSpan budget;
        private readonly Stopwatch stopwatch = new Stopwatch();

        public TimeBudgetConstraint(TimeSpan budget)
        {
            this.budget = budget;
        }

        public override bool IsAmortizable => true;

        public override void Reset()
        {
            stopwatch.Restart();
        }

        public override void Check()
        {
            if (stopwatch.Elapsed > budget)
            {
                throw new TimeoutException();
            }
        }

        /// <summary>
        /// With a 2 s budget, 1.5 s of script time and 3 s paused, Check sees 1.5 s and passes.
        /// </summary>
        public void Pause()
        {
            stopwatch.Stop();
        }

        public void Resume()
        {
            stopwatch.Start();
        }
    }
}
