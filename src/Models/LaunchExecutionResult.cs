/*
 * Defines what a launch run uses to report progress: a planned step, per-step updates carrying a
 * LaunchStepState, and a final LaunchExecutionResult carrying a LaunchOutcome. LaunchOutcome
 * reuses four of the step-state names but has no Pending, Running or Skipped.
 */
using System.Collections.Generic;

namespace StarLauncher.Models
{
    public enum LaunchStepState
    {
        Pending,
        Running,
        Completed,
        Skipped,
        Canceled,
        Failed,
        NeedsAttention
    }

    public enum LaunchOutcome
    {
        Completed,
        Canceled,
        Failed,
        NeedsAttention
    }

    public sealed class LaunchStepPlan
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int ProgressPercent { get; set; }
        public bool CanRetrySafely { get; set; }
    }

    public sealed class LaunchStepUpdate
    {
        public string StepId { get; set; }
        public string Title { get; set; }
        public LaunchStepState State { get; set; }
        public int ProgressPercent { get; set; }
        public string Message { get; set; }
        public bool CanRetrySafely { get; set; }
    }

    public sealed class LaunchExecutionResult
    {
        public LaunchOutcome Outcome { get; set; }
        public string Message { get; set; }
        public string FailedStepId { get; set; }
        public bool CanRetrySafely { get; set; }
        public IList<string> CompletedStepIds { get; set; }

        /// <summary>
        /// The strings start empty and the id list starts empty, so a result with only Outcome set
        /// can be read without null checks.
        /// </summary>
        public LaunchExecutionResult()
        {
            Message = string.Empty;
            FailedStepId = string.Empty;
            CompletedStepIds = new List<string>();
        }
    }
}
